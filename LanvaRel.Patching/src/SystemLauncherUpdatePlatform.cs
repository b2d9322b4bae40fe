/*
 * Implements ILauncherUpdatePlatform with real processes and the file system.
 * WaitForProcessExitAsync turns an expired timeout into TimeoutException and lets caller
 * cancellation through as OperationCanceledException. ReplaceExecutable and RestoreExecutable use
 * File.Replace, so the old executable moves to the backup path and can be moved back.
 */
using System.Diagnostics;

namespace LanvaRel.Patching;

/// <summary>Gerçek sistemde launcher kapanmasını bekler ve dosyayı seçilen backup üzerinden atomik değiştirir.</summary>
public sealed class SystemLauncherUpdatePlatform : ILauncherUpdatePlatform
{
    public async Task WaitForProcessExitAsync(int processId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        Process process;
        try
        {
            // An id with no running process throws ArgumentException, which is treated as the
            // process having already exited.
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            return;
        }

        using (process)
        using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            timeoutSource.CancelAfter(timeout);

            try
            {
                await process.WaitForExitAsync(timeoutSource.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter separates the timer from the caller: when the caller's own token
                // fired, the OperationCanceledException propagates unchanged.
                throw new TimeoutException("Launcher işleminin kapanması zaman aşımına uğradı.");
            }
        }
    }

    public void ReplaceExecutable(string stagedPath, string targetPath, string backupPath)
    {
        // Moves the staged file onto the target and the old target to backupPath, ignoring
        // metadata merge errors, and the staged file no longer exists afterwards.
        File.Replace(stagedPath, targetPath, backupPath, true);
    }

    public void RestoreExecutable(string backupPath, string targetPath)
    {
        if (File.Exists(targetPath))
        {
            File.Replace(backupPath, targetPath, destinationBackupFileName: null, ignoreMetadataErrors: true);
            return;
        }

        // With no target left, a plain move restores the backup.
        File.Move(backupPath, targetPath);
    }

    public void StartExecutable(string executablePath, string workingDirectory, IReadOnlyList<string> arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false
        };
        // ArgumentList passes each entry as a single argument and leaves the quoting to the
        // runtime.
        foreach (string argument in arguments)
            startInfo.ArgumentList.Add(argument);

        // Process.Start returning null is treated as a failure so the applier can roll back; the
        // handle is released at once, which leaves the started launcher running.
        using Process? process = Process.Start(startInfo);
        if (process is null)
            throw new InvalidOperationException("Güncellenmiş launcher işlemi başlatılamadı.");
    }
}
