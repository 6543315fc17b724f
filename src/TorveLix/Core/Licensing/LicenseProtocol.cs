/*
 * Issues and checks offline registration codes. Sign serializes a grant to JSON, Base64Url-encodes
 * it, and appends a dot and an RSA-PSS SHA-256 signature over those same bytes. Verify undoes
 * this: it selects the public key by the grant's KeyId, checks the signature, then enforces field
 * and time rules. Fingerprint hashes a stable machine id into an "SP1-" code, and Status maps a
 * grant or error to a display state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;

namespace TorveLix.Core.Licensing;

/// <summary>离线注册码协议：第一段为 Base64Url JSON 规格，第二段为 RSA-SHA256 签名。</summary>
public static class LicenseProtocol
{
    /// <summary>
    /// Standard Base64 made URL-safe with padding dropped, e.g. "ab+/==" becomes "ab-_".
    /// </summary>
    public static string Encode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] Decode(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: a 6-character text is padded to 8 with two '='.
        return Convert.FromBase64String(text.PadRight((text.Length + 3) / 4 * 4, '='));
    }

    public static string Sign(LicenseGrant grant, RSA privateKey)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(grant);
        // The signature covers the exact serialized bytes, so Verify checks it against the decoded
        // first segment rather than a re-serialization.
        return Encode(payload) + "." + Encode(privateKey.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    public static LicenseGrant Verify(string code, IReadOnlyDictionary<string, string> trustedKeys)
    {
        // The length cap applies before any decoding or parsing.
        if (string.IsNullOrWhiteSpace(code) || code.Length > 32768) throw new InvalidDataException("注册码为空或过长");
        var parts = code.Trim().Split('.');
        if (parts.Length != 2) throw new InvalidDataException("注册码格式错误");
        var payload = Decode(parts[0]);
        var grant = JsonSerializer.Deserialize<LicenseGrant>(payload) ?? throw new InvalidDataException("注册码内容为空");
        // KeyId comes from the payload before its signature is checked, so an unknown id is
        // rejected before any key is imported.
        if (!trustedKeys.TryGetValue(grant.KeyId, out var pem)) throw new InvalidDataException("未知签发密钥");
        using var key = RSA.Create();
        key.ImportFromPem(pem);
        if (!key.VerifyData(payload, Decode(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new InvalidDataException("注册码签名无效");
        // IssuedAt may be at most five minutes ahead of UtcNow, and ServiceExpiresAt must be
        // strictly later than IssuedAt.
        if (grant.FormatVersion != 1 || grant.Product != "Spruce" || string.IsNullOrWhiteSpace(grant.CustomerId)
            || string.IsNullOrWhiteSpace(grant.CustomerName) || string.IsNullOrWhiteSpace(grant.MachineCode)
            || grant.IssuedAt > DateTimeOffset.UtcNow.AddMinutes(5) || grant.ServiceExpiresAt <= grant.IssuedAt) throw new InvalidDataException("注册码产品、客户信息或时间无效");
        return grant;
    }

    /// <summary>
    /// Trimming makes surrounding whitespace or newlines irrelevant. The result is "SP1-" followed
    /// by 64 uppercase hex characters.
    /// </summary>
    public static string Fingerprint(string stableMachineId)
        => "SP1-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("Spruce:machine:v1:" + stableMachineId.Trim())));

    public static bool IsAdministrator(string account) => account is "admin" or "license_keeper";

    /// <summary>
    /// An error takes precedence over any grant, and its text appears in Detail only for
    /// administrators. A grant is Expired once now equals or passes ServiceExpiresAt.
    /// </summary>
    public static LicenseStatus Status(LicenseGrant? grant, string? error, bool administrator, DateTimeOffset now)
        => error is not null ? new("Invalid", "系统授权异常，请联系管理员", administrator, Detail: administrator ? error : null)
        : grant is null ? new("Unregistered", "系统尚未授权，请联系管理员", administrator)
        : new(now >= grant.ServiceExpiresAt ? "Expired" : "Valid", now >= grant.ServiceExpiresAt ? "服务授权已到期，请联系管理员" : "", administrator, grant.CustomerName, grant.ServiceExpiresAt);
}
