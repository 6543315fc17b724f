/*
 * Defines the immutable data passed through licensing: the signed grant with its key, product,
 * customer, machine binding and dates, the import, activation and authority request and response
 * payloads, and the status returned to callers. Grant defaults come from SharedLicenseProtocol
 * members.
 */
using System;

namespace TorveLix.Core.Licensing;

public sealed record LicenseGrant {
    /// <summary>授权文件格式版本。</summary>
    public int FormatVersion { get; init; } = 1;

    /// <summary>签名证书编号。</summary>
    public string KeyId { get; init; } = SharedLicenseProtocol.SpruceOwnerV1;

    /// <summary>产品标识；产品无关时可为空字符串。</summary>
    public string Product { get; init; } = SharedLicenseProtocol.Product;

    /// <summary>
    /// Customer fields default to empty strings rather than null.
    /// </summary>
    public string CustomerId { get; init; } = "";
    public string CustomerName { get; init; } = "";

    /// <summary>空字符串表示免费分发，不绑定机器。</summary>
    public string MachineCode { get; init; } = "";

    /// <summary>
    /// IssuedAt and ServiceExpiresAt have no initializer, so an unset value is
    /// default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset IssuedAt { get; init; }

    /// <summary>授权有效；系统在封装窗口内继续使用。</summary>
    public DateTimeOffset ServiceExpiresAt { get; init; }
}

public sealed record LicenseApplication(
    string Product,
    string MachineCode,
    int FingerprintVersion = 1);

public sealed record LicenseImportRequest(string RegistrationCode);

public sealed record LicenseActivationRequest(string ActivationCode);

/// <summary>Spruce 实时申请凭证与当前机器边界。</summary>
public sealed record AuthorityActivationRequest(
    string ActivationCode,
    LicenseApplication Application);

/// <summary>Authority returns the only artifact accepted by the local trust path.</summary>
public sealed record AuthorityActivationResponse(string RegistrationCode);

/// <summary>
/// The optional customer, expiry and detail fields default to null when a status omits them.
/// </summary>
public sealed record LicenseStatus(
    string State,
    string Message,
    bool CanManageLicense,
    string? CustomerName = null,
    DateTimeOffset? ServiceExpiresAt = null,
    string? Detail = null);
