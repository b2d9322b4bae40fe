/*
 * Starts the game client executable from a fixed directory, passing region, language, the auth
 * server address and a login token as command-line arguments. Before any process starts, the token
 * must be exactly 64 lowercase hexadecimal characters and the executable must exist.
 */
using System.Diagnostics;
using System.Net;
using ValroTor.Application;

namespace ValroTor.Infrastructure;

internal sealed class GameProcessLauncher : IGameProcessLauncher
{
    private const string ClientFileName = "S4Client.exe";
    private const string RegionArgument = "-rc:eu";
    private const string LanguageArgument = "-lac:eng";
    private const string AuthServerArgumentPrefix = "-auth_server_ip:";
    private const string LoginTokenArgumentPrefix = "-token:";
    private const int LoginTokenLength = 64;
    private readonly string _clientDirectory;

    public GameProcessLauncher(string clientDirectory)
    {
        if (string.IsNullOrWhiteSpace(clientDirectory))
        {
            throw new ArgumentException("İstemci dizini boş olamaz.", nameof(clientDirectory));
        }

        // The path is made absolute once here, so a relative directory is resolved against the
        // current directory at construction, not at launch.
        _clientDirectory = Path.GetFullPath(clientDirectory);
    }

    public void LaunchGame(IPAddress serverAddress, string loginToken)
    {
        ArgumentNullException.ThrowIfNull(serverAddress);
        if (!IsValidLoginToken(loginToken))
        {
            throw new ArgumentException("Oturum anahtarı geçersiz.", nameof(loginToken));
        }

        var clientPath = Path.Combine(_clientDirectory, ClientFileName);
        if (!File.Exists(clientPath))
        {
            throw new FileNotFoundException("S4Client.exe launcher ile aynı klasörde bulunamadı.", clientPath);
        }

        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = clientPath,
            WorkingDirectory = _clientDirectory,
            UseShellExecute = false,
            ArgumentList =
            {
                RegionArgument,
                LanguageArgument,
                $"{AuthServerArgumentPrefix}{serverAddress}",
                $"{LoginTokenArgumentPrefix}{loginToken}"
            }
        });

        if (process is null)
        {
            throw new InvalidOperationException("S4Client.exe işlemi başlatılamadı.");
        }
    }

    /// <summary>
    /// Uppercase hex fails, so a 64-character token containing 'A' is rejected.
    /// </summary>
    private static bool IsValidLoginToken(string loginToken) =>
        loginToken is not null &&
        loginToken.Length == LoginTokenLength &&
        loginToken.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
