/*
 * Tracks the application's license status by combining the device id, the cached signed
 * entitlement and the licensing service. Every document from the cache or the service is checked
 * by SecretsManagerEntitlementVerifier before it counts. Each status these methods return passes
 * through Set, so _current holds the last reported status, and GetEntitlement reads only that.
 * Activation saves a verified document and the display details. Refresh replaces the cached
 * document, and deactivation clears both stores only after the service confirms. Unreadable local
 * data becomes TamperDetected, and service failures either become ServiceUnavailable or keep the
 * cached document, evaluated with the verifier's final flag set to true.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SecretsManager.Core;
using Wolfe1.Licensing.Contracts;

namespace SecretsManager.Infrastructure.Licensing;

public sealed class ProductionLicenseService(
    ProductionLicenseOptions options,
    ILicensingApiClient apiClient,
    IDeviceIdentityStore deviceIdentity,
    ILicenseCacheStore cache,
    ILicensePresentationStore presentationStore,
    TimeProvider? timeProvider = null) : ISecretsManagerLicenseService, ILicenseEntitlementProvider
{
    /// <summary>
    /// All verification times and cache timestamps read this clock, so a supplied TimeProvider
    /// controls expiry evaluation.
    /// </summary>
    private readonly TimeProvider _clock = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// Until a method runs, the status is unpaid Free, so GetEntitlement reports no paid
    /// entitlement after startup until GetStatusAsync or another operation sets it.
    /// </summary>
    private SecretsManagerLicenseStatus _current = new(LicenseState.Free, "Free tier active. Activate a paid license to remove the 10-record limit.", false, "SecretsManager", 1, null, null, null, null, null, false, "Production");
    public Uri PurchaseUri => options.PurchaseUri;
    /// <summary>
    /// Does no I/O and only reflects the most recent status set by the other methods.
    /// </summary>
    public LicenseEntitlement GetEntitlement() => new(_current.HasPaidEntitlement, "SecretsManager", 1, options.Environment);
    public async Task<SecretsManagerLicenseStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // Returns without touching disk or network.
        if (!options.IsConfigured) return Set(new(LicenseState.ClientNotConfigured, "Licensing is not configured in this build. The free tier remains available.", false, null, null, null, null, null, null, null, false, options.Environment));
        try
        {
            var deviceId = await deviceIdentity.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
            var cached = await cache.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (cached is null) return Set(Free("Free tier active. Enter an SMGR license key to activate this device.", deviceId));
            // The cached document is re-verified against the current time and device on every call
            // rather than trusted from when it was saved.
            var value = await WithPresentationAsync(Verify(cached.Document, deviceId), cancellationToken).ConfigureAwait(false);
            return Set(value);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return Set(new(LicenseState.TamperDetected, "Local licensing data could not be validated. The free tier remains available.", false, null, null, null, null, null, null, null, false, options.Environment));
        }
    }
    public async Task<SecretsManagerLicenseOperationResult> ActivateAsync(string licenseKey, string? customerEmail = null, CancellationToken cancellationToken = default)
    {
        if (!options.IsConfigured) return Result(false, Set(await GetStatusAsync(cancellationToken).ConfigureAwait(false)), "CLIENT_NOT_CONFIGURED");
        // The key is checked before any I/O, and a malformed key reports TamperDetected with
        // MALFORMED_KEY.
        if (!ProductLicenseKey.TryParse(licenseKey, "SMGR", out var key)) return Result(false, Set(new(LicenseState.TamperDetected, "Enter a valid SMGR license key.", false, null, null, null, null, null, null, null, false, options.Environment)), "MALFORMED_KEY");
        try
        {
            var deviceId = await deviceIdentity.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
            // A successful TryParse makes key non-null. Email normalizing turns blank into null
            // and otherwise trims, e.g. " a@b " becomes "a@b".
            var response = await apiClient.ActivateAsync(new(key!.Value, "SecretsManager", 1, deviceId, options.ApplicationVersion, NormalizeEmail(customerEmail)), cancellationToken).ConfigureAwait(false);
            // A refusal keeps the service's state, message and code, but is always unpaid.
            if (!response.Succeeded || response.Entitlement is null) return Result(false, Set(FromResponse(response)), response.Code);
            var status = Verify(response.Entitlement, deviceId);
            // A document the local verifier does not grant as paid is never cached, even if the
            // service reported success.
            if (!status.HasPaidEntitlement) return Result(false, Set(status), "UNTRUSTED_SERVER_RESPONSE");
            // The cache is written first; if the presentation save then throws IOException, the
            // catch below reports ServiceUnavailable while the cached entitlement stays on disk.
            await cache.SaveAsync(new(response.Entitlement, _clock.GetUtcNow()), cancellationToken).ConfigureAwait(false);
            var presentation = new LicensePresentationState(NormalizeEmail(customerEmail), Mask(key!.Value));
            await presentationStore.SaveAsync(presentation, cancellationToken).ConfigureAwait(false);
            return Result(true, Set(AddPresentation(status, presentation)), null);
        }
        catch (Exception ex) when (IsServiceFailure(ex))
        {
            return Result(false, Set(new(LicenseState.ServiceUnavailable, "The licensing service is unavailable. The vault remains usable under the current entitlement.", false, null, null, null, null, null, null, null, false, options.Environment)), "SERVICE_UNAVAILABLE");
        }
    }
    public async Task<SecretsManagerLicenseOperationResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (!options.IsConfigured) return Result(false, Set(await GetStatusAsync(cancellationToken).ConfigureAwait(false)), "CLIENT_NOT_CONFIGURED");
        // Declared outside the try so the later steps and the service-failure catch can use them.
        Guid deviceId; CachedSecretsManagerEntitlement? cached;
        try
        {
            deviceId = await deviceIdentity.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
            cached = await cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return Result(false, Set(new(LicenseState.TamperDetected, "Local licensing data could not be validated. The free tier remains available.", false, null, null, null, null, null, null, null, false, options.Environment)), "INVALID_CACHE");
        }
        if (cached is null) return Result(false, Set(Free("Activate this device first.", deviceId)), "NO_ACTIVATION");
        var current = Verify(cached.Document, deviceId);
        // The service is contacted only when the cached document currently verifies as paid.
        if (!current.HasPaidEntitlement) return Result(false, Set(current), "INVALID_CACHE");
        try
        {
            var entitlement = cached.Document.Entitlement;
            var response = await apiClient.RefreshAsync(new(entitlement.ActivationId, "SecretsManager", 1, deviceId, options.ApplicationVersion), cancellationToken).ConfigureAwait(false);
            // Unlike activation, a non-success reply that carries a document goes on to be
            // verified and cached, and Succeeded only sets the result flag and code.
            if (response.Entitlement is null) return Result(false, Set(FromResponse(response)), response.Code);
            var refreshed = Verify(response.Entitlement, deviceId);
            // Only an invalid signature blocks caching; any other state from the verifier is
            // cached so the local status follows the service.
            if (refreshed.State == LicenseState.InvalidSignature) return Result(false, Set(refreshed), "UNTRUSTED_SERVER_RESPONSE");
            await cache.SaveAsync(new(response.Entitlement, _clock.GetUtcNow()), cancellationToken).ConfigureAwait(false);
            refreshed = await WithPresentationAsync(refreshed, cancellationToken).ConfigureAwait(false);
            return Result(response.Succeeded, Set(refreshed), response.Succeeded ? null : response.Code);
        }
        catch (Exception ex) when (IsServiceFailure(ex))
        {
            // Offline, the cached document is evaluated with the final flag true, unlike Verify,
            // and the result still reports SERVICE_UNAVAILABLE.
            var status = SecretsManagerEntitlementVerifier.Evaluate(cached.Document, options.VerificationKeys, deviceId, options.Environment, _clock.GetUtcNow(), true);
            return Result(false, Set(await WithPresentationAsync(status, cancellationToken).ConfigureAwait(false)), "SERVICE_UNAVAILABLE");
        }
    }
    public async Task<SecretsManagerLicenseStatus> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        if (!options.IsConfigured) return await GetStatusAsync(cancellationToken).ConfigureAwait(false);
        // Unlike GetStatusAsync, failures reading the device id or cache are not caught here and
        // propagate.
        var deviceId = await deviceIdentity.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
        var cached = await cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (cached is null) return Set(Free("This device is not activated.", deviceId));
        try
        {
            var response = await apiClient.DeactivateAsync(new(cached.Document.Entitlement.ActivationId, deviceId), cancellationToken).ConfigureAwait(false);
            // A refusal leaves the cache and display details in place.
            if (!response.Succeeded) return Set(FromResponse(response));
            // Local data is cleared only after the service confirms, cache before display details.
            await cache.ClearAsync(cancellationToken).ConfigureAwait(false);
            await presentationStore.ClearAsync(cancellationToken).ConfigureAwait(false);
            return Set(Free("This device was deactivated. The free tier remains available.", deviceId));
        }
        catch (Exception ex) when (IsServiceFailure(ex))
        {
            var status = SecretsManagerEntitlementVerifier.Evaluate(cached.Document, options.VerificationKeys, deviceId, options.Environment, _clock.GetUtcNow(), true);
            // The paid entitlement is kept offline, and only the message changes.
            return Set(await WithPresentationAsync(status with { Message = "Deactivation requires a connection. The existing local paid entitlement was retained." }, cancellationToken).ConfigureAwait(false));
        }
    }
    /// <summary>
    /// The final argument false is the online mode; the service-failure paths pass true.
    /// </summary>
    private SecretsManagerLicenseStatus Verify(SignedEntitlement document, Guid deviceId) => SecretsManagerEntitlementVerifier.Evaluate(document, options.VerificationKeys, deviceId, options.Environment, _clock.GetUtcNow(), false);
    private SecretsManagerLicenseStatus Set(SecretsManagerLicenseStatus status)
    {
        // This is the single place _current is written.
        _current = status; return status;
    }
    private static SecretsManagerLicenseOperationResult Result(bool success, SecretsManagerLicenseStatus status, string? code) => new(success, status, code);
    private SecretsManagerLicenseStatus Free(string message, Guid? deviceId = null) => new(LicenseState.Free, message, false, "SecretsManager", 1, deviceId, null, null, null, null, false, options.Environment);
    /// <summary>
    /// Always unpaid; a blank service message falls back to the default text, and the reply's
    /// ActivationId is carried over.
    /// </summary>
    private SecretsManagerLicenseStatus FromResponse(LicenseApiResponse response) => new(response.State, string.IsNullOrWhiteSpace(response.Message) ? "The licensing operation was not completed. The free tier remains available." : response.Message, false, "SecretsManager", 1, null, response.ActivationId, null, null, null, false, options.Environment);
    private async Task<SecretsManagerLicenseStatus> WithPresentationAsync(SecretsManagerLicenseStatus status, CancellationToken cancellationToken)
    {
        try
        {
            var value = await presentationStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            return value is null ? status : AddPresentation(status, value);
        }
        catch (InvalidDataException) { return status; }
    }
    private static SecretsManagerLicenseStatus AddPresentation(SecretsManagerLicenseStatus status, LicensePresentationState value) => status with { CustomerEmail = value.CustomerEmail, MaskedLicenseKey = value.MaskedLicenseKey };
    private static string? NormalizeEmail(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Keeps the first segment and the last four characters, e.g. "SMGR-ABCD-EFGH-1234WXYZ" splits
    /// into four parts, masks the two middle ones, then masks the last part's first four
    /// characters, giving "SMGR-****-****-****WXYZ". A key without dashes is returned unchanged,
    /// and a final segment of four or fewer characters shows in full.
    /// </summary>
    private static string Mask(string key)
    {
        var parts = key.Split('-');
        for (var i = 1; i < parts.Length - 1; i++) parts[i] = new string('*', parts[i].Length);
        if (parts.Length > 1) parts[^1] = new string('*', Math.Max(0, parts[^1].Length - 4)) + parts[^1][Math.Max(0, parts[^1].Length - 4)..];
        return string.Join('-', parts);
    }
    /// <summary>
    /// TaskCanceledException covers HttpClient timeouts and cancellation raised as that type; a
    /// plain OperationCanceledException is not matched and propagates.
    /// </summary>
    private static bool IsServiceFailure(Exception ex) => ex is HttpRequestException or TaskCanceledException or InvalidDataException or JsonException or IOException;
}
