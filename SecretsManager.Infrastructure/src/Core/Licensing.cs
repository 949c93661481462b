using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Wolfe1.Licensing.Contracts;

namespace SecretsManager.Core;

/// <summary>
/// The licence operations the About / License window runs; GetEntitlement reflects the latest one.
/// </summary>
public interface ISecretsManagerLicenseService : ILicenseEntitlementProvider
{
    Uri PurchaseUri { get; }
    Task<SecretsManagerLicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<SecretsManagerLicenseOperationResult> ActivateAsync(string licenseKey, string? customerEmail = null, CancellationToken cancellationToken = default);
    Task<SecretsManagerLicenseOperationResult> RefreshAsync(CancellationToken cancellationToken = default);
    Task<SecretsManagerLicenseStatus> DeactivateAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// IsOffline marks a status taken from the cached entitlement while the service was unreachable.
/// CustomerEmail and MaskedLicenseKey are display-only and come from the presentation store.
/// </summary>
public sealed record SecretsManagerLicenseStatus(
    LicenseState State,
    string Message,
    bool HasPaidEntitlement,
    string? Product,
    int? MajorVersion,
    Guid? DeviceId,
    Guid? ActivationId,
    DateTimeOffset? IssuedUtc,
    DateTimeOffset? ExpiresUtc,
    DateTimeOffset? VerifiedUtc,
    bool IsOffline,
    string Environment)
{
    public string? CustomerEmail { get; init; }
    public string? MaskedLicenseKey { get; init; }
}

public sealed record SecretsManagerLicenseOperationResult(bool Succeeded, SecretsManagerLicenseStatus Status, string? Code);

public sealed record CachedSecretsManagerEntitlement(SignedEntitlement Document, DateTimeOffset SavedUtc);

public sealed record LicensePresentationState(string? CustomerEmail, string MaskedLicenseKey);

public static class SecretsManagerEntitlementVerifier
{
    public const string Product = "SecretsManager";
    public const int MajorVersion = 1;

    /// <summary>
    /// The signature must verify under one of the configured Ed25519 public keys (Base64) before any
    /// term is read; then product, major version, state, device, environment and expiry are checked
    /// in that order. Offline marks a status evaluated from the cache while the service is
    /// unreachable; the checks are the same.
    /// </summary>
    public static SecretsManagerLicenseStatus Evaluate(SignedEntitlement document, IReadOnlyList<string> verificationKeys, Guid deviceId, string environment, DateTimeOffset now, bool offline)
    {
        var e = document.Entitlement;
        SecretsManagerLicenseStatus Status(LicenseState state, string message) =>
            new(state, message, state == LicenseState.Active, e.Product, e.MajorVersion, deviceId, e.ActivationId, e.IssuedUtc, e.ExpiresUtc, now, offline, environment);
        if (!verificationKeys.Any(key => Verifies(document, key)))
            return new(LicenseState.InvalidSignature, "The license entitlement signature is not trusted. The free tier remains available.", false, null, null, deviceId, null, null, null, now, offline, environment);
        if (e.Product != Product || e.MajorVersion != MajorVersion) return Status(LicenseState.ProductMismatch, "The license is for another product or version. The free tier remains available.");
        if (e.State != LicenseState.Active) return Status(e.State, $"The license is {e.State}. The free tier remains available.");
        if (e.DeviceId != deviceId) return Status(LicenseState.DeviceMismatch, "The license was activated on another device. The free tier remains available.");
        if (e.Environment != environment) return Status(LicenseState.EnvironmentMismatch, "The license was issued for another licensing environment. The free tier remains available.");
        if (e.ExpiresUtc is DateTimeOffset expires && now >= expires) return Status(LicenseState.Expired, "The license has expired. The free tier remains available.");
        return Status(LicenseState.Active, offline ? "Paid license active from the verified local entitlement; the licensing service is unreachable." : "Paid license active.");
    }

    private static bool Verifies(SignedEntitlement document, string keyBase64)
    {
        try
        {
            var key = Convert.FromBase64String(keyBase64.Trim());
            var signature = Convert.FromBase64String(document.SignatureBase64);
            if (key.Length != Ed25519PublicKeyParameters.KeySize) return false;
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
            var bytes = document.SignedBytes();
            verifier.BlockUpdate(bytes, 0, bytes.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { return false; }
    }
}
