using System.Threading;
using System.Threading.Tasks;

namespace GardaBex.Persistence;

/// <summary>
/// Production implementation of <see cref="IFileSystem"/> backed by the .NET BCL.
/// Stateless, thread-safe — share a single instance across concurrent callers.
/// </summary>
public sealed class DefaultFileSystem : IFileSystem
{
    /// <summary>The default singleton instance.</summary>
    public static readonly DefaultFileSystem Instance = new();

    /// <inheritdoc />
    public bool FileExists(string path) => File.Exists(path);

    /// <inheritdoc />
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    /// <inheritdoc />
    public Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct) =>
        File.ReadAllBytesAsync(path, ct);

    /// <inheritdoc />
    /// <remarks>
    /// Opens with <see cref="FileOptions.WriteThrough"/> and explicitly flushes
    /// to disk before closing, so the file contents are durable before the
    /// atomic <see cref="Move"/> in <see cref="JsonStore{T}.SaveAsync"/>
    /// publishes them. Without this, a power-loss between Move and a delayed
    /// OS flush could produce a torn or empty destination file.
    /// </remarks>
    public async Task WriteAllBytesAsync(string path, ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        // FileShare.None keeps other readers and writers off the temp file until it is fully
        // written and closed.
        await using var fs = new FileStream(
            path,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        // The whole payload goes in one write; cancellation here leaves a partial temp file, which
        // the caller deletes.
        await fs.WriteAsync(bytes, ct).ConfigureAwait(false);
        // Explicit flush-to-disk before dispose; WriteThrough only bypasses the
        // disk cache, it doesn't on its own call FlushFileBuffers.
        fs.Flush(flushToDisk: true);
    }

    /// <inheritdoc />
    public void Move(string source, string destination, bool overwrite) =>
        File.Move(source, destination, overwrite);

    /// <inheritdoc />
    public void Delete(string path)
    {
        // The existence check makes deleting an absent temp file a no-op, so cleanup after a
        // failed write before the file existed does not throw.
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <inheritdoc />
    public void DeleteDirectory(string path, bool recursive)
    {
        // Same idea: removing a folder that is already gone is a no-op rather than an error.
        if (Directory.Exists(path))
            Directory.Delete(path, recursive);
    }
}
