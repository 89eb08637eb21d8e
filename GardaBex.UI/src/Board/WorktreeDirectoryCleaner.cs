namespace GardaBex.UI.Board;

/// <summary>
/// Garbage-collects a linked-worktree directory after <c>git worktree remove</c>
/// when git reports success but the directory survives on disk (NTFS file
/// handles etc.). Refuses to delete a directory that still contains a
/// <c>.git</c> directory — that would be a top-level checkout, not a linked
/// worktree, and deleting it would obliterate the user's main repo.
/// </summary>
public static class WorktreeDirectoryCleaner
{
    public static async Task<bool> EnsureGoneAsync(string worktreePath, Serilog.ILogger logger)
    {
        if (!Directory.Exists(worktreePath))
            return true;

        var gitMarker = Path.Combine(worktreePath, ".git");
        // Only a .git directory blocks deletion; a linked worktree keeps a .git file, which does
        // not match Directory.Exists.
        if (Directory.Exists(gitMarker))
        {
            logger.Warning(
                "WorktreeDirectoryCleaner: refusing to delete {Path} — it contains a .git directory and appears to be a repository root, not a linked worktree",
                worktreePath);
            return false;
        }

        logger.Information(
            "WorktreeDirectoryCleaner: git reported success but {Path} still exists; attempting filesystem delete",
            worktreePath);

        // Retries cover handles released shortly after git returns; the waits grow 200, 400, 600
        // then 800 ms.
        const int attempts = 5;
        Exception? lastEx = null;
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            try
            {
                Directory.Delete(worktreePath, recursive: true);
            }
            catch (DirectoryNotFoundException)
            {
                // Already gone, for example removed by another process between the check and the
                // delete.
                return true;
            }
            catch (IOException ex)
            {
                lastEx = ex;
            }
            catch (UnauthorizedAccessException ex)
            {
                lastEx = ex;
            }

            // Checked even after an exception, because a partial failure can still leave the
            // directory removed.
            if (!Directory.Exists(worktreePath))
            {
                logger.Information(
                    "WorktreeDirectoryCleaner: filesystem delete succeeded on attempt {Attempt} for {Path}",
                    attempt, worktreePath);
                return true;
            }

            // No delay after the final attempt, so the failure is reported at once.
            if (attempt < attempts)
                await Task.Delay(TimeSpan.FromMilliseconds(200 * attempt)).ConfigureAwait(false);
        }

        logger.Warning(lastEx,
            "WorktreeDirectoryCleaner: failed to delete {Path} after {Attempts} attempts",
            worktreePath, attempts);
        return false;
    }
}
