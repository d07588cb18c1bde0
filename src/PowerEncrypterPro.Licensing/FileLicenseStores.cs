using System.Text.Json;

namespace PowerEncrypterPro.Licensing;

/// <summary>
/// One value kept as a JSON file. A file that can't be read as its type gives
/// <see cref="InvalidDataException"/>; writes go through a temporary file and a move.
/// </summary>
public class JsonFileStore<T>(string path) where T : class
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true
    };

    public async Task<T?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) return null;
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("The licensing file is empty: " + path);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The licensing file could not be read: " + path, exception);
        }
    }

    public async Task SaveAsync(T value, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporaryPath = path + ".tmp";
        await using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
        {
            await JsonSerializer.SerializeAsync(stream, value, JsonOptions, cancellationToken).ConfigureAwait(false);
        }
        File.Move(temporaryPath, path, overwrite: true);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        File.Delete(path);
        return Task.CompletedTask;
    }
}

/// <summary>The cached signed entitlement, in entitlement.json.</summary>
public sealed class FileLicenseCacheStore(string path) : JsonFileStore<CachedProductEntitlement>(path), ILicenseCacheStore;

/// <summary>The display-only licence details, in presentation.json.</summary>
public sealed class FileLicensePresentationStore(string path) : JsonFileStore<LicensePresentationState>(path), ILicensePresentationStore;

/// <summary>The device id, in device.json: made once and kept.</summary>
public sealed class FileDeviceIdentityStore(string path) : IDeviceIdentityStore
{
    private readonly JsonFileStore<DeviceIdentity> _file = new(path);

    public async Task<Guid> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        var stored = await _file.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (stored is not null)
            return stored.DeviceId != Guid.Empty ? stored.DeviceId : throw new InvalidDataException("The device identity is empty: " + path);
        var created = new DeviceIdentity(Guid.NewGuid());
        await _file.SaveAsync(created, cancellationToken).ConfigureAwait(false);
        return created.DeviceId;
    }

    private sealed record DeviceIdentity(Guid DeviceId);
}

/// <summary>Builds the licence service as the program uses it: the service client and file stores for its environment.</summary>
public static class ProductionLicensing
{
    public static ProductionLicenseService Create(ProductionLicenseOptions options, string? applicationDataRoot = null)
    {
        var paths = LicensingPathSet.ForEnvironment(options.Environment, applicationDataRoot);
        var httpClient = new HttpClient { BaseAddress = options.ServiceUri, Timeout = TimeSpan.FromSeconds(30) };
        return new ProductionLicenseService(
            options,
            new LicensingApiClient(httpClient),
            new FileDeviceIdentityStore(paths.DeviceIdentity),
            new FileLicenseCacheStore(paths.LicenseCache),
            new FileLicensePresentationStore(paths.Presentation));
    }
}
