namespace TorveLix.Core.Licensing;

/// <summary>
/// Defaults let a grant be built with only the customer, machine and dates set. Empty strings, not
/// null, mark unset text fields.
/// </summary>
public sealed record LicenseGrant
{
    public int FormatVersion { get; init; } = 1;
    public string KeyId { get; init; } = "spruce-owner-v1";
    public string Product { get; init; } = "Spruce";
    public string CustomerId { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string MachineCode { get; init; } = "";
    public DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset ServiceExpiresAt { get; init; }
}

public sealed record LicenseApplication(string Product, string MachineCode, int FingerprintVersion = 1);

public sealed record LicenseImportRequest(string RegistrationCode);

public sealed record LicenseActivationRequest(string ActivationCode);

public sealed record AuthorityActivationRequest(string ActivationCode, LicenseApplication Application);

public sealed record AuthorityActivationResponse(string RegistrationCode);
