/*
 * Loads the launcher configuration JSON from a given directory and returns it validated, or
 * throws. Load reads the raw bytes, rejects duplicate JSON properties, deserializes through a
 * source-generated context, then passes the result to UpgradeKnownLegacyConfiguration and finally
 * to Validate. A configuration without an authentication section is accepted only when its host,
 * patch and launcher-update fields match the legacy constants below; in that case a copy is built
 * with the fixed login address. Parse errors raised as JsonException are rewrapped as
 * InvalidDataException.
 */
using System.Text.Json;
using LanvaRel.Patching;

namespace ValroTor.Infrastructure;

/// <summary>
/// EXE'nin yanında duran launcher yapılandırma manifestini doğrular.
/// </summary>
internal static class LauncherConfigurationLoader
{
    public const string FileName = "ValroTor.config.json";

    /// <summary>
    /// These constants describe the single legacy configuration that IsKnownLegacyConfiguration
    /// recognizes; comparisons are ordinal, so a difference in letter case makes a file
    /// unrecognized.
    /// </summary>
    private const string LegacyServerHostName = "play.lanvarel.example";
    private const string LegacyPatchManifestUri = "https://dl.lanvarel.example/patch/playtest/manifest.json";
    private const string CurrentPatchManifestUri = "https://dl.lanvarel.example/patch/playtest/manifest-next.json";
    private const string LegacyLauncherUpdateManifestUri = "https://dl.lanvarel.example/patch/playtest/launcher/manifest-next.json";
    private const string LegacyChannel = "playtest";
    /// <summary>
    /// This is the only login address ValidateAuthenticationUri accepts, and it is the one placed
    /// into upgraded legacy configurations.
    /// </summary>
    private const string AuthenticationLoginUri = "https://api.lanvarel.example/v1/auth/login";

    public static LauncherConfiguration Load(string baseDirectory)
    {
        var path = Path.Combine(baseDirectory, FileName);

        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                "Zorunlu launcher yapılandırması bulunamadı: ValroTor.config.json", path);
        }

        LauncherConfiguration? value;

        try
        {
            var bytes = File.ReadAllBytes(path);
            // Duplicate properties are checked on the raw bytes before deserialization, so no
            // object is built from an ambiguous document.
            StrictJsonValidator.RejectDuplicateProperties(bytes);

            value = JsonSerializer.Deserialize(
                bytes, LauncherJsonContext.Default.LauncherConfiguration);

            // A JSON literal null deserializes to null instead of throwing, so it needs its own
            // check; this exception is not caught by the JsonException handler below.
            if (value == null)
            {
                throw new InvalidDataException("Launcher yapılandırması boş.");
            }
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(
                "Launcher yapılandırması strict JSON doğrulamasından geçemedi: " + ex.Message, ex);
        }

        // The upgrade has to run before Validate, because Validate rejects a missing
        // authentication section.
        value = UpgradeKnownLegacyConfiguration(value);
        Validate(value);
        return value;
    }

    private static LauncherConfiguration UpgradeKnownLegacyConfiguration(
        LauncherConfiguration configuration)
    {
        // A configuration that already has an authentication section is returned unchanged, and
        // Validate still checks its login address afterwards.
        if (configuration.Authentication is not null)
        {
            return configuration;
        }

        if (!IsKnownLegacyConfiguration(configuration))
        {
            throw new InvalidDataException("authentication yapılandırması zorunludur.");
        }

        System.Diagnostics.Trace.TraceWarning(
            "Bilinen eski playtest launcher yapılandırması güvenli authentication " +
            "endpoint'i ile uyumlu hale getirildi.");

        // A new object is built instead of changing the deserialized one; the host, Patch and
        // LauncherUpdate values are carried over as they are.
        return new LauncherConfiguration
        {
            ServerHostName = configuration.ServerHostName,
            Authentication = new AuthenticationConfiguration
            {
                LoginUri = AuthenticationLoginUri
            },
            Patch = configuration.Patch,
            LauncherUpdate = configuration.LauncherUpdate
        };
    }

    /// <summary>
    /// This matches only when both update sections exist and are enabled, the host and both
    /// channels equal the legacy values, the patch manifest is either the legacy or the current
    /// address, and the launcher-update manifest is its single legacy address.
    /// </summary>
    private static bool IsKnownLegacyConfiguration(LauncherConfiguration configuration) =>
        configuration.Patch is not null
        && configuration.LauncherUpdate is not null
        && string.Equals(configuration.ServerHostName, LegacyServerHostName, StringComparison.Ordinal)
        && configuration.Patch.IsEnabled
        && (string.Equals(
                configuration.Patch.ManifestUri, LegacyPatchManifestUri, StringComparison.Ordinal)
            || string.Equals(
                configuration.Patch.ManifestUri, CurrentPatchManifestUri, StringComparison.Ordinal))
        && string.Equals(configuration.Patch.Channel, LegacyChannel, StringComparison.Ordinal)
        && configuration.LauncherUpdate.IsEnabled
        && string.Equals(
            configuration.LauncherUpdate.ManifestUri,
            LegacyLauncherUpdateManifestUri,
            StringComparison.Ordinal)
        && string.Equals(configuration.LauncherUpdate.Channel, LegacyChannel, StringComparison.Ordinal);

    private static void Validate(LauncherConfiguration configuration)
    {
        if (string.IsNullOrWhiteSpace(configuration.ServerHostName) ||
            Uri.CheckHostName(configuration.ServerHostName) != UriHostNameType.Dns)
        {
            throw new InvalidDataException("serverHostName geçerli bir DNS sunucu adı olmalıdır.");
        }

        if (configuration.Authentication is null)
        {
            throw new InvalidDataException("authentication yapılandırması zorunludur.");
        }

        ValidateAuthenticationUri(configuration.Authentication.LoginUri);

        if (configuration.Patch is null)
        {
            throw new InvalidDataException("patch yapılandırması zorunludur.");
        }

        ValidateUpdateSource(
            configuration.Patch.ManifestUri,
            configuration.Patch.Channel,
            "Patch",
            rejectQuery: false);

        // LauncherUpdate is optional, unlike Patch, and only its manifest URI is checked with
        // rejectQuery set.
        if (configuration.LauncherUpdate is not null)
        {
            ValidateUpdateSource(
                configuration.LauncherUpdate.ManifestUri,
                configuration.LauncherUpdate.Channel,
                "Launcher update",
                rejectQuery: true);
        }
    }

    private static void ValidateAuthenticationUri(string loginUriText)
    {
        var expected = new Uri(AuthenticationLoginUri, UriKind.Absolute);

        // The URI must be absolute HTTPS with no user info, query or fragment, and it must also
        // equal the expected address; the explicit checks matter because Uri.Equals ignores user
        // info and fragment.
        if (!Uri.TryCreate(loginUriText, UriKind.Absolute, out var loginUri) ||
            !loginUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(loginUri.UserInfo) ||
            !string.IsNullOrEmpty(loginUri.Query) ||
            !string.IsNullOrEmpty(loginUri.Fragment) ||
            !loginUri.Equals(expected))
        {
            throw new InvalidDataException(
                "authentication loginUri değeri güvenilen LanvaRel HTTPS giriş adresi olmalıdır.");
        }
    }

    private static void ValidateUpdateSource
        (
            string manifestUriText,
            string channel,
            string sectionName,
            bool rejectQuery)
    {
        // The channel must be 1 to 64 characters drawn from ASCII letters, digits, '-', '.' or
        // '_'. For example "playtest" passes, "play test" fails on the space, and a
        // whitespace-only value fails the first check.
        if (string.IsNullOrWhiteSpace(channel) ||
            channel.Length > 64 ||
            channel.Any(character =>
                !char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '.' and not '_'))
        {
            throw new InvalidDataException(sectionName + " channel değeri geçersiz.");
        }

        // User info and fragments are refused for both sources, while a query string is refused
        // only when rejectQuery is true.
        if (!Uri.TryCreate(manifestUriText, UriKind.Absolute, out var uri) ||
            !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            (rejectQuery && !string.IsNullOrEmpty(uri.Query)))
        {
            throw new InvalidDataException(
                sectionName + " manifestUri değeri kimlik bilgisiz mutlak HTTPS adresi olmalıdır.");
        }
    }
}
