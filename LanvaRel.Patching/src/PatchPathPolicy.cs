/*
 * Checks relative paths taken from a patch before any file operation and turns unusable ones into
 * a PatchSecurityException. ValidateRelativePath rejects Windows naming hazards, reserved device
 * names, the ".s4patch" workspace and root-level launcher or state files, then rejoins the
 * segments. CombineUnderRoot validates a path, resolves it against the root and confirms that the
 * result still lies under that root. EnsureNoReparsePoints walks an already resolved path one
 * segment at a time from the root and fails on any existing reparse point. IsReservedArtifact
 * answers the same reserved-name question without throwing.
 */
namespace LanvaRel.Patching;

public static class PatchPathPolicy
{
    /// <summary>
    /// These names are blocked only as a single segment, so at the game root only, and
    /// case-insensitively: "JOURNAL.json" is refused while "logs\journal.json" passes.
    /// </summary>
    private static readonly HashSet<string> ReservedArtifacts = new(StringComparer.OrdinalIgnoreCase)
    {
        "ValroTor.exe",
        "ValroTor.dll",
        "ValroTor.pdb",
        "ValroTor.deps.json",
        "ValroTor.runtimeconfig.json",
        "ValroTor.config.json",
        "installed-state.json",
        "journal.json",
        "needs-repair"
    };

    private static readonly HashSet<string> ReservedDosNames = CreateReservedDosNames();

    public static string ValidateRelativePath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new PatchSecurityException("Patch dosya yolu boş olamaz.");
        }

        // The 240-character limit applies to the raw string before it is split or normalized.
        if (value.Length > 240)
        {
            throw new PatchSecurityException("Patch dosya yolu izin verilen uzunluğu aşıyor.");
        }

        // A colon would allow drive-relative paths such as "C:x" or NTFS alternate data streams
        // such as "a.dll:s".
        if (value.Contains(':', StringComparison.Ordinal))
        {
            throw new PatchSecurityException("Patch dosya yolunda iki nokta kullanılamaz.");
        }

        if (value.StartsWith('\\') || value.StartsWith('/') || Path.IsPathRooted(value))
        {
            throw new PatchSecurityException("Mutlak, UNC veya aygıt yolu kullanılamaz.");
        }

        // Doubled separators are refused up front. A trailing separator, as in "a/", still fails
        // below because it leaves an empty last segment.
        if (value.Contains("\\\\", StringComparison.Ordinal) || value.Contains("//", StringComparison.Ordinal))
        {
            throw new PatchSecurityException("Patch dosya yolunda boş bölüm olamaz.");
        }

        // Both separators are accepted, so "data/ui\icons.pak" splits into three segments.
        string[] segments = value.Replace('/', '\\').Split('\\');
        foreach (string segment in segments)
        {
            if (segment.Length == 0 || segment == "." || segment == "..")
            {
                throw new PatchSecurityException("Patch dosya yolu geçersiz bölüm içeriyor.");
            }

            // Windows drops trailing spaces and dots, so "game.dll." could reach the same file as
            // "game.dll".
            if (segment.EndsWith(' ') || segment.EndsWith('.'))
            {
                throw new PatchSecurityException("Patch dosya yolu boşluk veya noktayla bitemez.");
            }

            if (segment.IndexOfAny(['<', '>', '"', '|', '?', '*']) >= 0 || segment.Any(char.IsControl))
            {
                throw new PatchSecurityException("Patch dosya yolu Windows için geçersiz karakter içeriyor.");
            }

            // A name such as "PROGRA~1" could be a second name for a different long-named file or
            // directory.
            if (IsLikelyShortNameAlias(segment))
            {
                throw new PatchSecurityException("Patch dosya yolu NTFS kısa ad takma adı içeremez.");
            }

            // Only the part before the first dot is compared, so "nul.txt" and "com1.log" are
            // refused like "NUL" and "COM1".
            string deviceName = segment.Split('.', 2)[0];
            if (ReservedDosNames.Contains(deviceName))
            {
                throw new PatchSecurityException("Patch dosya yolu ayrılmış bir Windows aygıt adı içeriyor.");
            }

            // Unlike the artifact names, the workspace name is refused at any depth.
            if (segment.Equals(".s4patch", StringComparison.OrdinalIgnoreCase))
            {
                throw new PatchSecurityException("Patch çalışma alanı güncellenemez.");
            }
        }

        if (segments.Length == 1 && ReservedArtifacts.Contains(segments[0]))
        {
            throw new PatchSecurityException("Launcher veya patch durum dosyaları güncellenemez.");
        }

        return string.Join(Path.DirectorySeparatorChar, segments);
    }

    /// <summary>
    /// RemoveEmptyEntries makes this more lenient than validation: "/journal.json" becomes one
    /// segment and still counts as reserved.
    /// </summary>
    public static bool IsReservedArtifact(string value)
    {
        string[] segments = value.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return segments.Any(segment => segment.Equals(".s4patch", StringComparison.OrdinalIgnoreCase))
            || (segments.Length == 1 && ReservedArtifacts.Contains(segments[0]));
    }

    public static string CombineUnderRoot(string root, string relativePath)
    {
        // The trailing separator keeps a sibling such as "C:\Game2\x" from passing the prefix test
        // for the root "C:\Game".
        string rootPath = EnsureTrailingSeparator(Path.GetFullPath(root));
        string combinedPath = Path.GetFullPath(Path.Combine(rootPath, ValidateRelativePath(relativePath)));
        if (!combinedPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new PatchSecurityException("Patch dosya yolu oyun dizininin dışına çıkıyor.");
        }

        return combinedPath;
    }

    internal static void EnsureNoReparsePoints(string root, string target, bool allowMissing)
    {
        string rootPath = Path.GetFullPath(root);
        string targetPath = Path.GetFullPath(target);
        string rootWithSeparator = EnsureTrailingSeparator(rootPath);
        if (!targetPath.Equals(rootPath, StringComparison.OrdinalIgnoreCase)
            && !targetPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new PatchSecurityException("Dosya işlemi izin verilen kökün dışına çıkıyor.");
        }

        CheckExistingPath(rootPath);
        // When the target is the root itself, the result is "." and only the root has been
        // checked.
        string relative = Path.GetRelativePath(rootPath, targetPath);
        if (relative == ".")
        {
            return;
        }

        string[] segments = relative.Split([
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar
        ]);
        // For "a\b\c.dll" the root, "a" and "a\b" are checked, and "a\b\c.dll" is checked as well
        // when allowMissing is true.
        string current = rootPath;
        // With allowMissing true the target itself is checked too and may be missing, since a
        // missing path passes; with false only its parents are checked.
        int checkCount = allowMissing ? segments.Length : Math.Max(0, segments.Length - 1);
        for (int index = 0; index < checkCount; index++)
        {
            current = Path.Combine(current, segments[index]);
            CheckExistingPath(current);
        }
    }

    /// <summary>
    /// Missing paths pass. Existing ones fail if they carry the ReparsePoint attribute, which
    /// symbolic links and junctions have.
    /// </summary>
    private static void CheckExistingPath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return;
        }

        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new PatchSecurityException("Patch hedefinde yeniden ayrıştırma noktası bulundu.");
        }
    }

    private static string EnsureTrailingSeparator(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar) ? path : path + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// The check looks only at the text before the first dot, and the tilde must be neither first
    /// nor last, with only ASCII digits after it. "PROGRA~1.TXT" matches, while "~1" and "a~b1" do
    /// not.
    /// </summary>
    private static bool IsLikelyShortNameAlias(string segment)
    {
        string name = segment.Split('.', 2)[0];
        int tilde = name.LastIndexOf('~');
        return tilde > 0 && tilde < name.Length - 1 && name[(tilde + 1)..].All(char.IsAsciiDigit);
    }

    private static HashSet<string> CreateReservedDosNames()
    {
        // The superscript digit forms are listed here, and the loop below adds COM1 to COM9 and
        // LPT1 to LPT9.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CON", "PRN", "AUX", "NUL", "CLOCK$", "CONIN$", "CONOUT$", "COM¹", "COM²", "COM³", "LPT¹", "LPT²", "LPT³"
        };
        for (int i = 1; i <= 9; i++)
        {
            names.Add("COM" + i);
            names.Add("LPT" + i);
        }

        return names;
    }
}
