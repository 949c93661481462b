/*
 * Talks to the licensing service over HTTP and keeps three kinds of local licensing data in files:
 * the cached signed entitlement, the display details (email and masked key), and the device id.
 * The first two share ProtectedJsonFileStore, which serializes a value to JSON and encrypts it
 * through ILocalDataProtector. The device id is stored as plain text. On load, a missing file
 * gives null or a new id, and unreadable content throws InvalidDataException.
 */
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
/// Each call returns the service's parsed reply, whether the service accepted or refused. Failure
/// to reach the service or to parse the reply surfaces as an exception instead.
/// </summary>
public interface ILicensingApiClient
{
    Task<LicenseApiResponse> ActivateAsync(ActivationRequest request, CancellationToken cancellationToken);
    Task<LicenseApiResponse> RefreshAsync(RefreshRequest request, CancellationToken cancellationToken);
    Task<LicenseApiResponse> DeactivateAsync(DeactivationRequest request, CancellationToken cancellationToken);
}

public interface ILicenseCacheStore
{
    Task<CachedSecretsManagerEntitlement?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CachedSecretsManagerEntitlement entitlement, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

public interface IDeviceIdentityStore { Task<Guid> GetOrCreateAsync(CancellationToken cancellationToken = default); }

public interface ILicensePresentationStore
{
    Task<LicensePresentationState?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(LicensePresentationState state, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Posts each request as JSON to the action's path under the configured service address, which
/// ProductionLicenseService calls only when licensing is configured. A refusal comes back
/// with an error status and a LicenseApiResponse body, which is returned like a success; a body that
/// is not one throws JsonException or InvalidDataException, and transport failures stay
/// HttpRequestException or TaskCanceledException.
/// </summary>
public sealed class HttpLicensingApiClient(System.Net.Http.HttpClient http, ProductionLicenseOptions options) : ILicensingApiClient
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, and the same options
    /// serialize requests and parse replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public Task<LicenseApiResponse> ActivateAsync(ActivationRequest request, CancellationToken cancellationToken) => PostAsync("activate", request, cancellationToken);
    public Task<LicenseApiResponse> RefreshAsync(RefreshRequest request, CancellationToken cancellationToken) => PostAsync("refresh", request, cancellationToken);
    public Task<LicenseApiResponse> DeactivateAsync(DeactivationRequest request, CancellationToken cancellationToken) => PostAsync("deactivate", request, cancellationToken);

    private async Task<LicenseApiResponse> PostAsync<T>(string action, T request, CancellationToken cancellationToken)
    {
        // Trimming then appending one slash means a base ending in "/v1/" or "/v1" both give
        // "/v1/activate". ServiceUri must already be set.
        using var response = await http.PostAsJsonAsync(new Uri(options.ServiceUri!.AbsoluteUri.TrimEnd('/') + "/" + action), request, Json, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // A body of the JSON literal null deserializes to null and hits this throw; an empty body
        // throws JsonException from Deserialize instead.
        return JsonSerializer.Deserialize<LicenseApiResponse>(body, Json) ?? throw new InvalidDataException("The licensing service sent an empty response.");
    }
}

/// <summary>
/// A JSON value kept in one file, protected with ILocalDataProtector. A missing file loads as null;
/// an altered or unreadable one throws InvalidDataException.
/// </summary>
public class ProtectedJsonFileStore<T>(string path, ILocalDataProtector protector) where T : class
{
    public async Task<T?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) return null;
        // Unprotect throws InvalidDataException for altered or foreign data before any parsing
        // happens, so no plaintext exists to clear on that path.
        var plaintext = protector.Unprotect(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false));
        // JsonException is rewrapped so callers only need to catch InvalidDataException for any
        // bad file. The finally clears the decrypted bytes whether parsing succeeds or fails,
        // though the returned object still holds the values.
        try { return JsonSerializer.Deserialize<T>(plaintext) ?? throw new InvalidDataException("The local licensing data is empty."); }
        catch (JsonException) { throw new InvalidDataException("The local licensing data is malformed."); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    public Task SaveAsync(T value, CancellationToken cancellationToken = default)
    {
        // GetFullPath gives a bare file name a directory to create; CreateDirectory does nothing
        // if it exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Each save encrypts the whole value with a fresh nonce and replaces the file.
        return File.WriteAllBytesAsync(path, protector.Protect(JsonSerializer.SerializeToUtf8Bytes(value)), cancellationToken);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        // A missing file is not an error for File.Delete, so clearing twice succeeds.
        File.Delete(path);
        return Task.CompletedTask;
    }
}

/// <summary>
/// The base class's public LoadAsync, SaveAsync and ClearAsync satisfy the interface members
/// directly.
/// </summary>
public sealed class FileLicenseCacheStore(string path, ILocalDataProtector protector)
    : ProtectedJsonFileStore<CachedSecretsManagerEntitlement>(path, protector), ILicenseCacheStore;

public sealed class FileLicensePresentationStore(string path, ILocalDataProtector protector)
    : ProtectedJsonFileStore<LicensePresentationState>(path, protector), ILicensePresentationStore;

/// <summary>
/// The device id is a random Guid written once to a plain file.
/// </summary>
public sealed class FileDeviceIdentityStore(string path) : IDeviceIdentityStore
{
    /// <summary>
    /// The first call writes a new id, and later calls read it back. Text that is not a Guid throws
    /// InvalidDataException, which GetStatusAsync reports as TamperDetected.
    /// </summary>
    public async Task<Guid> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        if (File.Exists(path))
            return Guid.TryParse(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), out var id) ? id : throw new InvalidDataException("The device id is malformed.");
        var created = Guid.NewGuid();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllTextAsync(path, created.ToString(), cancellationToken).ConfigureAwait(false);
        return created;
    }
}
