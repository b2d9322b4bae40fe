using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using LanvaRel.Patching;

namespace ValroTor.Infrastructure;

/// <summary>
/// Hands a prepared launcher update to a helper copy of the new executable, and in that helper
/// reads the request back and applies it once the launcher that started it has exited.
/// </summary>
internal static class LauncherSelfUpdateHelper
{
    private const string HelperArgument = "--apply-launcher-update";

    public static bool ShouldHandleAsHelper(string[] arguments) =>
        arguments.Length > 0 && string.Equals(arguments[0], HelperArgument, StringComparison.Ordinal);

    /// <summary>
    /// Accepts only "--apply-launcher-update &lt;requestPath&gt; &lt;requestSha256&gt; &lt;parentProcessId&gt;".
    /// </summary>
    public static LauncherUpdateHelperInvocation ParseHelperInvocation(string[] arguments)
    {
        if (arguments.Length != 4
            || !ShouldHandleAsHelper(arguments)
            || !Path.IsPathFullyQualified(arguments[1])
            || arguments[2].Length != 64
            || !arguments[2].All(char.IsAsciiHexDigitLower)
            || !int.TryParse(arguments[3], NumberStyles.None, CultureInfo.InvariantCulture, out int parentProcessId)
            || parentProcessId <= 0)
        {
            throw new ArgumentException("Launcher güncelleme yardımcısı argümanları geçersiz.", nameof(arguments));
        }

        return new LauncherUpdateHelperInvocation(arguments[1], arguments[2], parentProcessId);
    }

    public static LauncherUpdateHelperRequest ReadVerifiedRequest(LauncherUpdateHelperInvocation invocation)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        byte[] bytes = File.ReadAllBytes(invocation.RequestPath);
        // The hash came on the command line from the launcher that wrote the file, so a file
        // changed in between is refused.
        if (!PatchCryptography.HashBytes(bytes).Equals(invocation.RequestSha256, StringComparison.Ordinal))
            throw new InvalidDataException("Launcher güncelleme isteğinin özeti doğrulanamadı.");

        LauncherUpdateHelperRequest request;
        try
        {
            StrictJsonValidator.RejectDuplicateProperties(bytes);
            request = JsonSerializer.Deserialize(bytes, LauncherJsonContext.Default.LauncherUpdateHelperRequest)
                ?? throw new InvalidDataException("Launcher güncelleme isteği boş.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Launcher güncelleme isteği strict JSON doğrulamasından geçemedi.", exception);
        }

        if (request.Preparation is null || request.ParentProcessId != invocation.ParentProcessId)
            throw new InvalidDataException("Launcher güncelleme isteği çağrıyla eşleşmiyor.");

        File.Delete(invocation.RequestPath);
        return request;
    }

    public static void ApplyAndRestart(LauncherUpdateHelperRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        new LauncherUpdateApplier()
            .ApplyAsync(new LauncherUpdateApplyRequest
            {
                Preparation = request.Preparation,
                ParentProcessId = request.ParentProcessId
            })
            .GetAwaiter()
            .GetResult();
    }

    /// <summary>
    /// True only on Windows for the single-file ValroTor.exe itself, so a development build never
    /// replaces its own output.
    /// </summary>
    public static bool IsPackagedLauncherProcess() =>
        OperatingSystem.IsWindows()
        && Environment.ProcessPath is { } processPath
        && string.Equals(
            Path.GetFullPath(processPath),
            Path.Combine(Path.GetFullPath(AppContext.BaseDirectory), LauncherUpdateOptions.RequiredLauncherExecutableName),
            StringComparison.OrdinalIgnoreCase)
        // Inside a single-file bundle an assembly has no location of its own.
        && string.IsNullOrEmpty(typeof(LauncherSelfUpdateHelper).Assembly.Location);

    public static void StartTrustedHelper(LauncherUpdatePreparation preparation)
    {
        ArgumentNullException.ThrowIfNull(preparation);
        // The helper runs from a copy, so the staged file is never locked by a running process
        // when the applier moves it into place.
        string helperPath = Path.Combine(Path.GetTempPath(), $"ValroTor-update-{Guid.NewGuid():N}.exe");
        File.Copy(preparation.StagedExecutablePath, helperPath);
        if (!PatchCryptography.HashFileAsync(helperPath, CancellationToken.None).GetAwaiter().GetResult()
                .Equals(preparation.NewSha256, StringComparison.Ordinal))
        {
            File.Delete(helperPath);
            throw new InvalidDataException("Launcher güncelleme yardımcısının özeti doğrulanamadı.");
        }

        byte[] requestBytes = JsonSerializer.SerializeToUtf8Bytes(
            new LauncherUpdateHelperRequest { Preparation = preparation, ParentProcessId = Environment.ProcessId },
            LauncherJsonContext.Default.LauncherUpdateHelperRequest);
        string requestPath = Path.Combine(Path.GetTempPath(), $"ValroTor-update-{Guid.NewGuid():N}.json");
        File.WriteAllBytes(requestPath, requestBytes);

        using Process process = Process.Start(new ProcessStartInfo
        {
            FileName = helperPath,
            WorkingDirectory = preparation.InstallRoot,
            UseShellExecute = false,
            ArgumentList =
            {
                HelperArgument,
                requestPath,
                PatchCryptography.HashBytes(requestBytes),
                Environment.ProcessId.ToString(CultureInfo.InvariantCulture)
            }
        }) ?? throw new InvalidOperationException("Launcher güncelleme yardımcısı başlatılamadı.");
    }
}
