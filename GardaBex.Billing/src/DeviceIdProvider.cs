/*
 * Supplies one device id per process. The first call reads the JSON file at the configured path
 * and returns its id if it holds a valid GUID; otherwise it generates a new GUID, writes it to
 * that file and returns it. The outcome, including null when the file can't be read or written, is
 * cached, so later calls don't touch the file system. A semaphore serializes that first resolution
 * so concurrent callers don't each generate and write a different id.
 */
using System.Text.Json;
using GardaBex.Persistence;
using Serilog;

namespace GardaBex.Billing;

/// <summary>
/// The desktop client's persisted device identity, sent to the Worker as <c>X-Device-Id</c>.
/// The id is a client-generated GUID persisted as JSON at the configured path and cached per process.
/// </summary>
public sealed class DeviceIdProvider : IDeviceIdProvider
{
    private readonly IFileSystem _fileSystem;
    private readonly string _filePath;
    private readonly ILogger _logger;

    private bool _resolved;
    private string? _cached;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DeviceIdProvider(IFileSystem fileSystem, string filePath, ILogger? logger = null)
    {
        _fileSystem = fileSystem;
        _filePath = filePath;
        _logger = (logger ?? new LoggerConfiguration().CreateLogger()).ForContext<DeviceIdProvider>();
    }

    private sealed class DeviceFile
    {
        public string? DeviceId { get; set; }
    }

    public async Task<string?> GetDeviceIdAsync(CancellationToken ct = default)
    {
        // Lock-free fast path: once _resolved is set, _cached never changes for the life of the
        // process.
        if (_resolved) return _cached;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again because another caller may have finished resolving while this one
            // waited on the gate.
            if (_resolved) return _cached;

            var resolved = await ResolveAsync(ct).ConfigureAwait(false);
            _cached = resolved;
            // A null result is cached too, so a failed read or write is not retried until the
            // process restarts.
            _resolved = true;
            return _cached;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<string?> ResolveAsync(CancellationToken ct)
    {
        if (_fileSystem.FileExists(_filePath))
        {
            byte[] bytes;
            try
            {
                bytes = await _fileSystem.ReadAllBytesAsync(_filePath, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "device.json could not be read; proceeding without a device id.");
                // A read failure returns null instead of regenerating, so an existing file that
                // may hold a valid id is not overwritten.
                return null;
            }

            if (TryParse(bytes, out var existing))
            {
                return existing;
            }

            // Unparseable file - fall through to regeneration.
            _logger.Warning("device.json was present but unparseable; regenerating a fresh device id.");
        }

        // Generate, persist, and adopt.
        var id = Guid.NewGuid().ToString();
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                _fileSystem.CreateDirectory(directory);
            }

            var file = new DeviceFile { DeviceId = id };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(file);
            await _fileSystem.WriteAllBytesAsync(_filePath, bytes, ct).ConfigureAwait(false);
            return id;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "device.json could not be created; proceeding without a device id.");
            return null;
        }
    }

    private static bool TryParse(byte[] bytes, out string id)
    {
        id = string.Empty;
        try
        {
            var json = System.Text.Encoding.UTF8.GetString(bytes);
            var file = JsonSerializer.Deserialize<DeviceFile>(json);
            var raw = file?.DeviceId;
            if (raw is not null && Guid.TryParse(raw, out var parsed))
            {
                // Guid.ToString gives the lowercase hyphenated form, so an id stored in uppercase
                // comes back in lowercase.
                id = parsed.ToString();
                return true;
            }
        }
        catch (JsonException)
        {
            // Fall through to regeneration.
        }

        // Valid JSON whose DeviceId is missing or not a GUID also ends here and leads to a new id.
        return false;
    }
}
