using System;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SecretsManager.Core;
using SecretsManager.Infrastructure.Security;
using Wolfe1.Licensing.Contracts;

namespace SecretsManager.Infrastructure.Licensing;

/// <summary>
/// Remote licensing operations. Each returns a LicenseApiResponse whose Succeeded, Code and
/// Entitlement the service inspects, and may throw the transport errors IsServiceFailure
/// recognises.
/// </summary>
public interface ILicensingApiClient
{
    Task<LicenseApiResponse> ActivateAsync(ActivationRequest request, CancellationToken cancellationToken);
    Task<LicenseApiResponse> RefreshAsync(RefreshRequest request, CancellationToken cancellationToken);
    Task<LicenseApiResponse> DeactivateAsync(DeactivationRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Local store of the signed entitlement and the time it was saved. LoadAsync returns null when
/// nothing is stored.
/// </summary>
public interface ILicenseCacheStore
{
    Task<CachedSecretsManagerEntitlement?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CachedSecretsManagerEntitlement entitlement, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Returns the same device id across calls; it is sent with every request and checked against the
/// entitlement.
/// </summary>
public interface IDeviceIdentityStore { Task<Guid> GetOrCreateAsync(CancellationToken cancellationToken = default); }

/// <summary>
/// Holds display-only data (email, masked key), kept apart from the signed entitlement.
/// </summary>
public interface ILicensePresentationStore
{
    Task<LicensePresentationState?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LicensePresentationState state, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
