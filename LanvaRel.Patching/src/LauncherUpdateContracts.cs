/*
 * Declares launcher update results, an internal cleanup result, and the platform operations the
 * updater uses.
 */
namespace LanvaRel.Patching;

public enum LauncherUpdateOutcome { Disabled, NoUpdate, UpdatePrepared }
public enum LauncherUpdateApplyOutcome { Applied, AlreadyCurrent }

internal enum LauncherUpdateCleanupOutcome { Cleaned, Failed }

public interface ILauncherUpdatePlatform
{
    Task WaitForProcessExitAsync(int processId, TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>
    /// Replacement takes a backup path so that RestoreExecutable can later put the previous
    /// executable back.
    /// </summary>
    void ReplaceExecutable(string stagedPath, string targetPath, string backupPath);
    void RestoreExecutable(string backupPath, string targetPath);
    void StartExecutable(string executablePath, string workingDirectory, IReadOnlyList<string> arguments);
}
