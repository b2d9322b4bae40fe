using System.Runtime.InteropServices;
using ValroTor.Application;

namespace ValroTor.Infrastructure;

/// <summary>
/// Shows errors before or without a window: a Windows message box, or standard error elsewhere.
/// </summary>
internal sealed class MessageBoxErrorPresenter : IErrorPresenter
{
    private const uint MessageBoxIconError = 0x00000010;

    public void ShowError(string message)
    {
        if (OperatingSystem.IsWindows())
        {
            MessageBoxW(IntPtr.Zero, message, "ValroTor", MessageBoxIconError);
            return;
        }

        Console.Error.WriteLine(message);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
}
