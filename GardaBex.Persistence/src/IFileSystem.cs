/*
 * Abstracts file access for persistence code: existence checks, directory work, moves and deletes
 * run synchronously, while whole-file byte reads and writes are asynchronous and cancellable.
 */
namespace GardaBex.Persistence;

public interface IFileSystem
{
    bool FileExists(string path);
    void CreateDirectory(string path);
    Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct);
    Task WriteAllBytesAsync(string path, ReadOnlyMemory<byte> bytes, CancellationToken ct);
    void Move(string source, string destination, bool overwrite);
    void Delete(string path);
    void DeleteDirectory(string path, bool recursive);
}
