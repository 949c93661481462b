namespace SecretsManager.Infrastructure.Licensing;

/// <summary>
/// Licensing is configured only with a service address and at least one Base64 Ed25519 public key
/// to verify its entitlements; otherwise the program stays on the free tier.
/// </summary>
public sealed record ProductionLicenseOptions(Uri? ServiceUri, Uri PurchaseUri, string Environment, string ApplicationVersion, IReadOnlyList<string> VerificationKeys)
{
    public bool IsConfigured => ServiceUri is not null && VerificationKeys.Count > 0;
}
