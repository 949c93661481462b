using System.Net;
using System.Net.Sockets;
using LicenseServerStandIn;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using SecretsManager.Core;
using SecretsManager.Infrastructure.Licensing;
using SecretsManager.Infrastructure.Security;
using Wolfe1.Licensing.Contracts;
using Xunit;

namespace SecretsManager.Tests;

/// <summary>
/// ProductionLicenseService joined to the real HTTP client, protector and file stores, as
/// LicenseServiceFactory joins them, with its files in a temporary folder.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "sm-licensing-" + Guid.NewGuid().ToString("N"));
    private readonly LocalDataProtector _protector = new();
    private string CachePath => Path.Combine(_folder, "license.cache");
    private string DevicePath => Path.Combine(_folder, "device.id");
    public void Dispose() { if (Directory.Exists(_folder)) Directory.Delete(_folder, true); }

    private ProductionLicenseService Service(string? serviceUri, params string[] keys)
    {
        var options = new ProductionLicenseOptions(serviceUri is null ? null : new Uri(serviceUri), new Uri("https://example.com/buy"), "Production", "1.0.0", keys);
        return new ProductionLicenseService(options, new HttpLicensingApiClient(new System.Net.Http.HttpClient(), options), new FileDeviceIdentityStore(DevicePath),
            new FileLicenseCacheStore(CachePath, _protector), new FileLicensePresentationStore(Path.Combine(_folder, "license.presentation"), _protector));
    }

    private static string PublicKey(out Ed25519PrivateKeyParameters privateKey)
    {
        var generator = new Ed25519KeyPairGenerator();
        generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        privateKey = (Ed25519PrivateKeyParameters)pair.Private;
        // Returns the raw public key in Base64, the form passed as a verification key, and hands
        // out the private half for signing.
        return Convert.ToBase64String(((Ed25519PublicKeyParameters)pair.Public).GetEncoded());
    }

    private static string FreeLoopbackUri()
    {
        // Port 0 makes the system pick a free port. The probe stops at once so the test can reuse
        // the port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}/";
    }

    [Fact]
    public async Task UnconfiguredLicensingStaysOnTheFreeTier()
    {
        var service = Service(null);
        Assert.Equal(LicenseState.ClientNotConfigured, (await service.GetStatusAsync()).State);
        // A well-formed key is still refused, with CLIENT_NOT_CONFIGURED, when no service address
        // is set.
        Assert.Equal("CLIENT_NOT_CONFIGURED", (await service.ActivateAsync("SMGR-ABCD-EFGH-12345")).Code);
        Assert.False(service.GetEntitlement().IsPaid);
    }

    [Fact]
    public async Task AMalformedKeyIsRefusedBeforeAnyRequest()
    {
        var result = await Service(FreeLoopbackUri(), PublicKey(out _)).ActivateAsync("SMGR-12");
        Assert.Equal("MALFORMED_KEY", result.Code);
        // No device identity file exists afterwards, so the key was rejected before any device id
        // was made.
        Assert.False(File.Exists(DevicePath));
    }

    [Fact]
    public async Task TheStandInRefusesActivationAndNothingIsCached()
    {
        var uri = FreeLoopbackUri();
        using var listener = StandInLicenseServer.Start(uri);
        var serving = Task.Run(() => StandInLicenseServer.Serve(listener));
        var service = Service(uri, PublicKey(out _));

        var result = await service.ActivateAsync("smgr-abcd-efgh-12345", "ada@example.com");
        Assert.False(result.Succeeded);
        Assert.Equal("KEY_NOT_RECOGNIZED", result.Code);
        Assert.Contains("SecretsManager", result.Status.Message);
        Assert.False(File.Exists(CachePath));
        Assert.False(service.GetEntitlement().IsPaid);
        // Stopping the listener ends the blocking wait in Serve, which returns and lets the
        // background task complete.
        listener.Stop();
        await serving;
    }

    [Fact]
    public async Task WithNoServiceListeningActivationReportsServiceUnavailable()
    {
        var result = await Service(FreeLoopbackUri(), PublicKey(out _)).ActivateAsync("SMGR-ABCD-EFGH-12345");
        Assert.Equal("SERVICE_UNAVAILABLE", result.Code);
        Assert.Equal(LicenseState.ServiceUnavailable, result.Status.State);
    }

    [Fact]
    public async Task StoredEntitlementsThatAreAlteredOrUntrustedGiveNoPaidTier()
    {
        var trusted = PublicKey(out _);
        // Only the first public key is trusted. The second pair's public half is discarded, so
        // signatures from its private key cannot verify.
        PublicKey(out var untrustedSigner);
        var service = Service(FreeLoopbackUri(), trusted);
        // The device id comes from the file the service reads, so the document names this device
        // and only the signer is wrong.
        var deviceId = await new FileDeviceIdentityStore(DevicePath).GetOrCreateAsync();
        var document = new EntitlementDocument(Guid.NewGuid(), "SecretsManager", 1, deviceId, "Production", LicenseState.Active, DateTimeOffset.UtcNow, null);
        var signer = new Ed25519Signer();
        signer.Init(true, untrustedSigner);
        // The signed bytes depend on the document alone, so an empty signature is enough to
        // compute them.
        var bytes = new SignedEntitlement(document, "").SignedBytes();
        signer.BlockUpdate(bytes, 0, bytes.Length);
        await new FileLicenseCacheStore(CachePath, _protector).SaveAsync(new CachedSecretsManagerEntitlement(new SignedEntitlement(document, Convert.ToBase64String(signer.GenerateSignature())), DateTimeOffset.UtcNow));

        Assert.Equal(LicenseState.InvalidSignature, (await service.GetStatusAsync()).State);
        Assert.False(service.GetEntitlement().IsPaid);

        var cache = File.ReadAllBytes(CachePath);
        // Flips the lowest bit of the middle byte, which is byte 500 of a 1000-byte file, and the
        // service must then report TamperDetected rather than InvalidSignature.
        cache[cache.Length / 2] ^= 1;
        File.WriteAllBytes(CachePath, cache);
        Assert.Equal(LicenseState.TamperDetected, (await service.GetStatusAsync()).State);
    }
}
