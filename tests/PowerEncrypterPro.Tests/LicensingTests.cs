/*
 * Tests the production licensing client against a loopback server that refuses every licensing
 * route, against an address with no listener, and with no service configured. It also checks the
 * local access policy and signed-entitlement evaluation. Each ProductionLicenseService comes from
 * Service, which roots its data in the licensing directory of a TestFolder. Two services built
 * over the same folder therefore share the device id and cached entitlement stored there. The
 * tests check that refusals, failures and bad local data never grant the encryption entitlement.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Bralavo.Licensing.Contracts;
using LicensingServer;
using PowerEncrypterPro.Core;
using PowerEncrypterPro.Licensing;

namespace PowerEncrypterPro.Tests;

public sealed class LicensingTests
{
    private static Uri UnusedLoopbackAddress()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    /// <summary>
    /// A null ServiceUri gives the unconfigured case. Every service shares the folder's licensing
    /// directory, so later services see state left by earlier ones.
    /// </summary>
    private static ProductionLicenseService Service(TestFolder folder, Uri? serviceUri) =>
        ProductionLicensing.Create(new ProductionLicenseOptions { ServiceUri = serviceUri }, folder.Combine("licensing"));

    [Fact]
    public async Task TheStandInRefusesActivationAndLocalChecksNeedNoRequest()
    {
        using var folder = new TestFolder();
        // The refusing server runs on the chosen port and the service talks to its BaseAddress, so
        // RequestCount shows how many calls reached a licensing route.
        using var server = new LicensingServerStub(UnusedLoopbackAddress().Port);
        var service = Service(folder, server.BaseAddress);

        // A newly created key with the product prefix passes local checks, so this call reaches
        // the server, which answers activate with LICENSE_NOT_FOUND and a forbidden status.
        var refused = await service.ActivateAsync(ProductLicenseKey.Create(PowerEncrypterLicenseProduct.LicenseKeyPrefix).Value, "buyer@example.com");
        // This key is rejected locally as MALFORMED_KEY and never reaches the server.
        var malformed = await service.ActivateAsync("PENC-2345-6789");
        // With no activation stored, refresh and deactivate are answered locally with
        // NO_ACTIVATION and a not-activated message. That is why only one of the four calls is
        // counted by the server.
        var refresh = await service.RefreshAsync();
        var deactivated = await service.DeactivateAsync();

        Assert.Equal((false, "LICENSE_NOT_FOUND", LicenseState.LicenseMissing, false), (refused.Succeeded, refused.ErrorCode, refused.Status.State, refused.Status.HasEncryptionEntitlement));
        Assert.Equal("This license is not active. Decryption and recovery remain available.", refused.Status.Message);
        // A refused activation must not leave an entitlement file in the Production folder.
        Assert.False(File.Exists(folder.Combine("licensing/Production/entitlement.json")));
        Assert.Equal("MALFORMED_KEY", malformed.ErrorCode);
        Assert.Equal("NO_ACTIVATION", refresh.ErrorCode);
        Assert.Equal("This device is not activated.", deactivated.Message);
        Assert.Equal(1, server.RequestCount);
        // The device id persists on disk: a second service over the same folder must report the
        // same id.
        var deviceId = (await service.GetStatusAsync()).DeviceId;
        Assert.NotNull(deviceId);
        Assert.Equal(deviceId, (await Service(folder, server.BaseAddress).GetStatusAsync()).DeviceId);
    }

    [Fact]
    public async Task AnUnreachableOrUnconfiguredServiceRefusesActivation()
    {
        using var folder = new TestFolder();
        var key = ProductLicenseKey.Create(PowerEncrypterLicenseProduct.LicenseKeyPrefix).Value;

        // The unused port yields a connection failure, mapped to SERVICE_UNAVAILABLE. A null
        // ServiceUri fails before any request, with CLIENT_NOT_CONFIGURED.
        var unreachable = await Service(folder, UnusedLoopbackAddress()).ActivateAsync(key);
        var unconfigured = await Service(folder, null).ActivateAsync(key);

        Assert.Equal(("SERVICE_UNAVAILABLE", LicenseState.ServiceUnavailable), (unreachable.ErrorCode, unreachable.Status.State));
        Assert.Equal("CLIENT_NOT_CONFIGURED", unconfigured.ErrorCode);
        Assert.False(unreachable.Status.HasEncryptionEntitlement || unconfigured.Status.HasEncryptionEntitlement);
    }

    [Fact]
    public void WithoutAnEntitlementOnlyDecryptionIsAllowed()
    {
        // State None carries no entitlement. A null status is likewise refused for encryption,
        // while decryption and decrypt startup stay allowed.
        var status = new ProductLicenseStatus(LicenseState.None, "Not activated.");

        Assert.True(LicenseAccessPolicy.IsOperationAllowed(OperationMode.Decrypt, status));
        Assert.True(LicenseAccessPolicy.IsStartupAllowed(new StartupLaunchRequest(OperationMode.Decrypt, []), status));
        Assert.False(LicenseAccessPolicy.IsOperationAllowed(OperationMode.Encrypt, status));
        Assert.False(LicenseAccessPolicy.IsOperationAllowed(OperationMode.Encrypt, null));
        Assert.False(LicenseAccessPolicy.IsStartupAllowed(new StartupLaunchRequest(OperationMode.Encrypt, []), status));
    }

    [Fact]
    public async Task UnverifiedEntitlementsAndUnreadableCachesGrantNothing()
    {
        var deviceId = Guid.NewGuid();
        // The entitlement names the same deviceId later passed to Evaluate and the Production
        // kind, so the signature check decides the outcome.
        var entitlement = new Entitlement(Guid.NewGuid(), "LIC-0123456789", PowerEncrypterLicenseProduct.ProductId, 1,
            EntitlementType.PerpetualMajorVersion, LicenseKind.Production, "Customer", DateTimeOffset.UtcNow, null,
            deviceId, Guid.NewGuid(), "device", null, null, false);
        byte[] publicKey;
        // A freshly generated P-256 public key that did not sign this document.
        using (var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256)) publicKey = ecdsa.ExportSubjectPublicKeyInfo();
        var keys = new Dictionary<string, byte[]> { ["known"] = publicKey };
        // The 64-byte signature was not made by the generated key. The document is tried first
        // with a key id absent from keys, then with the known key.
        var unknownKey = new SignedEntitlement(SignedEntitlementVerifier.CurrentFormatVersion, "unknown", SignedEntitlementVerifier.SignatureAlgorithm,
            entitlement, Convert.ToBase64String(new byte[64]));

        foreach (var document in new[] { unknownKey, unknownKey with { KeyId = "known" } })
        {
            var status = ProductEntitlementVerifier.Evaluate(document, keys, deviceId, "Production", DateTimeOffset.UtcNow, false);
            // Both attempts must end as InvalidSignature with no entitlement and no customer name
            // exposed.
            Assert.Equal((LicenseState.InvalidSignature, false, null), (status.State, status.HasEncryptionEntitlement, status.CustomerDisplayName));
        }

        using var folder = new TestFolder();
        Directory.CreateDirectory(folder.Combine("licensing/Production"));
        // An unparsable entitlement cache must produce the validation-failure message and grant
        // nothing, rather than throwing.
        File.WriteAllText(folder.Combine("licensing/Production/entitlement.json"), "{ not json");
        var cached = await Service(folder, UnusedLoopbackAddress()).GetStatusAsync();
        Assert.Equal("Local licensing data could not be validated. Decryption and recovery remain available.", cached.Message);
        Assert.False(cached.HasEncryptionEntitlement);
    }
}
