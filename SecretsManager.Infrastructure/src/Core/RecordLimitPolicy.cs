/*
 * Decides whether another record may be created under the current licence, throwing
 * FreeTierLimitException when the free-tier cap is reached. It depends only on the record count
 * passed in and the entitlement's IsPaid flag.
 */
namespace SecretsManager.Core;

/// <summary>
/// What the current licence grants. Only IsPaid lifts the free-tier record limit.
/// </summary>
public sealed record LicenseEntitlement(bool IsPaid, string Product, int MajorVersion, string Environment);

public interface ILicenseEntitlementProvider
{
    LicenseEntitlement GetEntitlement();
}

public sealed class FreeTierLimitException(string message) : Exception(message);

public static class RecordLimitPolicy
{
    public const int FreeTierRecordLimit = 10;

    public static void EnsureCanCreate(int existingRecordCount, LicenseEntitlement entitlement)
    {
        // With 9 existing records a free vault may add the tenth, and with 10 it cannot add an
        // eleventh; a paid entitlement skips the count entirely.
        if (!entitlement.IsPaid && existingRecordCount >= FreeTierRecordLimit)
            throw new FreeTierLimitException($"The free edition holds up to {FreeTierRecordLimit} records.");
    }
}
