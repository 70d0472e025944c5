namespace Valnetec.Infrastructure.Services;

/// <summary>
/// Holds a directory in place while a caller reads from it. The lease keeps an open, unshared
/// file inside the directory: Windows refuses to delete or rename a directory while a file in it
/// is open, so the directory cannot be removed or swapped for another one until Dispose. The file
/// is deleted when the lease is released.
/// </summary>
public sealed class TelemetryDirectoryLease : IDisposable
{
    private readonly FileStream handle;

    /// <param name="create">Creates the directory when missing; otherwise a missing directory
    /// throws DirectoryNotFoundException.</param>
    public TelemetryDirectoryLease(string path, bool create)
    {
        string directory = Path.GetFullPath(path);
        if (create)
            Directory.CreateDirectory(directory);
        else if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException("Каталог не найден: " + directory);
        // A unique name lets several leases on one directory coexist (an installer still running
        // holds one while another install is checked).
        handle = new FileStream(
            Path.Combine(directory, ".lease-" + Guid.NewGuid().ToString("N")),
            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
    }

    public void Dispose() => handle.Dispose();
}
