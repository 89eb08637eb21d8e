using System.Text.Json;
using Serilog;

namespace GardaBex.Persistence;

/// <summary>
/// Base class for the concrete stores. Owns the shared atomic-write +
/// opportunistic-quarantine pattern, the per-store save lock, and the
/// <see cref="System.Text.Json.JsonSerializerDefaults.Web"/> serialiser options.
/// Subclasses supply <see cref="CreateDefault"/> and may override
/// <see cref="PostProcess"/> to apply schema-specific validation on load.
/// </summary>
/// <typeparam name="T">The on-disk shape (must be a reference type).</typeparam>
public abstract class JsonStore<T> where T : class
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; indented output keeps the
    /// files readable for hand edits.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _path;
    private readonly IFileSystem _fileSystem;
    private readonly ILogger _logger;
    /// <summary>
    /// Serialises writes within this instance; two instances on the same path do not share this
    /// lock and could race on the same temp file.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(initialCount: 1, maxCount: 1);

    /// <summary>
    /// Constructs a new store bound to <paramref name="path"/>. Subclasses
    /// typically supply the production path via <see cref="PersistencePaths"/>
    /// and let tests inject a temp path.
    /// </summary>
    protected JsonStore(string path, IFileSystem fileSystem, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(logger);
        _path = path;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    /// <summary>The store's diagnostic logger. Exposed for subclass overrides.</summary>
    protected ILogger Logger => _logger;

    /// <summary>
    /// Returns the value used when the on-disk file is missing, empty, or
    /// unreadable. Each concrete store has a different "fresh" shape — for
    /// example <c>Settings.Default</c>, <c>BoardState.Empty</c>, and
    /// <c>RecentDirectories.Empty</c>.
    /// </summary>
    protected abstract T CreateDefault();

    /// <summary>
    /// Override-point invoked on every successful deserialize. Subclasses
    /// use this to clamp values back into their documented ranges (e.g. the
    /// settings store clamping its context-meter thresholds). Defaults to identity.
    /// </summary>
    protected virtual T PostProcess(T value) => value;

    /// <inheritdoc cref="ISettingsStore.LoadAsync" />
    public Task<T> LoadAsync(CancellationToken ct = default) => LoadAsync(rethrowReadErrors: false, ct);

    private async Task<T> LoadAsync(bool rethrowReadErrors, CancellationToken ct)
    {
        // A missing file is the normal first-run case and returns defaults without logging.
        if (!_fileSystem.FileExists(_path))
        {
            return CreateDefault();
        }

        byte[] bytes;
        try
        {
            bytes = await _fileSystem.ReadAllBytesAsync(_path, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed through so it is not mistaken for an unreadable file and
            // swallowed into defaults.
            throw;
        }
        catch (Exception ex) when (!rethrowReadErrors)
        {
            // A read failure such as a locked file returns defaults (or propagates during an
            // update) but leaves the file in place, unlike a parse failure.
            _logger.Error(ex, "Failed to read {Path}; returning defaults.", _path);
            return CreateDefault();
        }

        try
        {
            var value = JsonSerializer.Deserialize<T>(bytes, s_jsonOptions);
            if (value is null)
            {
                // A file containing the literal "null" is treated as corrupt, so it goes through
                // the same quarantine path.
                throw new JsonException("Deserialized value was null.");
            }
            return PostProcess(value);
        }
        catch (JsonException ex)
        {
            // Only parse errors quarantine the file; other exceptions from PostProcess propagate
            // to the caller.
            QuarantineCorruptFile(ex);
            return CreateDefault();
        }
    }

    /// <inheritdoc cref="ISettingsStore.SaveAsync" />
    public async Task SaveAsync(T value, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(value);
        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await WriteToDiskAsync(value, ct).ConfigureAwait(false);
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <inheritdoc cref="ISettingsStore.UpdateAsync" />
    public async Task<T> UpdateAsync(Func<T, T> mutate, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mutate);
        await _saveLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = await LoadAsync(rethrowReadErrors: true, ct).ConfigureAwait(false);
            // PostProcess also runs on the mutated value, so an update cannot save out-of-range
            // values.
            var mutated = PostProcess(mutate(current));
            ArgumentNullException.ThrowIfNull(mutated);
            // An unchanged instance skips the write; this depends on PostProcess returning its
            // input when nothing was clamped.
            if (ReferenceEquals(mutated, current))
            {
                return current;
            }
            await WriteToDiskAsync(mutated, ct).ConfigureAwait(false);
            return mutated;
        }
        finally
        {
            _saveLock.Release();
        }
    }

    /// <summary>
    /// Callers must hold the save lock, because every write shares the same temp path.
    /// </summary>
    private async Task WriteToDiskAsync(T value, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            // Recreated on each write so saving still works if the data folder was deleted while
            // the app ran.
            _fileSystem.CreateDirectory(directory);
        }

        // The temp file sits beside the target, so the move stays on one volume and replaces the
        // target in a single step.
        var tempPath = _path + ".tmp";
        byte[] serialized;

        try
        {
            serialized = JsonSerializer.SerializeToUtf8Bytes(value, s_jsonOptions);
        }
        catch
        {
            // Serialization is sync so a cancelled token can't fire mid-write —
            // the underlying JsonSerializer.SerializeToUtf8Bytes has no
            // CancellationToken overload. Best-effort cleanup only.
            TryDelete(tempPath);
            throw;
        }

        try
        {
            await _fileSystem
                .WriteAllBytesAsync(tempPath, serialized, ct)
                .ConfigureAwait(false);
            // Readers see either the old file or the complete new one, never a partly written
            // target.
            _fileSystem.Move(tempPath, _path, overwrite: true);
        }
        catch
        {
            TryDelete(tempPath);
            throw;
        }
    }

    private void QuarantineCorruptFile(Exception cause)
    {
        // Include DateTime.UtcNow.Ticks so two corrupt loads in the same
        // millisecond don't collide on the destination filename.
        var brokenPath = $"{_path}.broken-{DateTime.UtcNow.Ticks}";
        try
        {
            // If this move fails, the corrupt file stays in place and the next load tries again
            // and logs again.
            _fileSystem.Move(_path, brokenPath, overwrite: false);
            _logger.Error(cause,
                "Corrupt JSON at {Path}; quarantined to {BrokenPath}; using defaults.",
                _path,
                brokenPath);
        }
        catch (Exception moveEx)
        {
            _logger.Error(moveEx, "Failed to quarantine corrupt file at {Path}.", _path);
        }
    }

    /// <summary>
    /// Cleanup must not throw, because an exception here would hide the original write failure
    /// being rethrown.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            _fileSystem.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to delete temp file {Path}.", path);
        }
    }
}
