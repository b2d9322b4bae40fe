/*
 * Serves as the IGameProcessProbe check and throws InvalidOperationException when any process
 * named "S4Client" exists. Each Process object returned by the lookup is disposed in the finally
 * block, on both the throwing and the normal path.
 */
using System.Diagnostics;

namespace LanvaRel.Patching;

public sealed class SystemGameProcessProbe : IGameProcessProbe
{
    public void EnsureGameIsNotRunning()
    {
        Process[] processes = Process.GetProcessesByName("S4Client");
        try
        {
            if (processes.Length > 0)
            {
                throw new InvalidOperationException("Patch uygulanırken S4Client çalışıyor olamaz. Oyunu kapatıp tekrar dene.");
            }
        }
        finally
        {
            foreach (Process process in processes)
            {
                process.Dispose();
            }
        }
    }
}
