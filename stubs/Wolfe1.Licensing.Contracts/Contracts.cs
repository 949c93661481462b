// Stand-in for the outside Wolfe1.Licensing.Contracts library, which cannot be had here: only the
// members that Secrets Manager and the licence-server stand-in call, written from those callers.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Wolfe1.Licensing.Contracts;

/// <summary>
/// Where a licence stands, as the service and the local verifier report it.
/// </summary>
public enum LicenseState
{
    Free,
    Active,
    Expired,
    Revoked,
    DeviceMismatch,
    ProductMismatch,
    EnvironmentMismatch,
    InvalidSignature,
    TamperDetected,
    ServiceUnavailable,
    ClientNotConfigured
}

public sealed record ActivationRequest(string LicenseKey, string Product, int MajorVersion, Guid DeviceId, string ApplicationVersion, string? CustomerEmail);

public sealed record RefreshRequest(Guid ActivationId, string Product, int MajorVersion, Guid DeviceId, string ApplicationVersion);

public sealed record DeactivationRequest(Guid ActivationId, Guid DeviceId);

/// <summary>
/// The service's answer to every request. A refusal has Succeeded false, a Code and no Entitlement.
/// </summary>
public sealed record LicenseApiResponse(bool Succeeded, string? Code, string? Message, LicenseState State, Guid? ActivationId, SignedEntitlement? Entitlement);

/// <summary>
/// The entitlement terms the service signs. ExpiresUtc null means the licence does not expire.
/// </summary>
public sealed record EntitlementDocument(Guid ActivationId, string Product, int MajorVersion, Guid DeviceId, string Environment, LicenseState State, DateTimeOffset IssuedUtc, DateTimeOffset? ExpiresUtc);

/// <summary>
/// An entitlement with the service's Ed25519 signature, in Base64, over SignedBytes().
/// </summary>
public sealed record SignedEntitlement(EntitlementDocument Entitlement, string SignatureBase64)
{
    /// <summary>
    /// The signed form is the document's JSON in declaration order, so a cached copy that reads back
    /// to the same values gives the same bytes.
    /// </summary>
    public byte[] SignedBytes() => JsonSerializer.SerializeToUtf8Bytes(Entitlement);
}

/// <summary>
/// A licence key such as SMGR-ABCD-EFGH-12345: the product prefix, then three groups of 4 to 8
/// letters or digits, separated by dashes. Parsing trims the text and upper-cases it.
/// </summary>
public sealed class ProductLicenseKey
{
    private ProductLicenseKey(string value) => Value = value;
    public string Value { get; }

    public static bool TryParse(string? text, string prefix, out ProductLicenseKey? key)
    {
        var value = (text ?? "").Trim().ToUpperInvariant();
        key = Regex.IsMatch(value, "^" + Regex.Escape(prefix.ToUpperInvariant()) + "(-[A-Z0-9]{4,8}){3}$") ? new ProductLicenseKey(value) : null;
        return key is not null;
    }
}
