/*
 * Tests the launcher self-update. LauncherUpdateService reads a signed manifest and the executable
 * from the test site's in-memory transport and stages the new file. LauncherUpdateApplier then
 * swaps the file in, records state and restarts, and rolls everything back when the restart fails.
 * The applier tests run only on Windows and use RecordingPlatform, so the file swap is real while
 * waiting and starting are only recorded. PrepareAsync chains publishing and checking to hand the
 * applier a ready preparation.
 */
using System.Text;
using System.Text.Json;
using LanvaRel.Patching;

namespace ValroTor.Tests;

public sealed class LauncherUpdateTests
{
    /// <summary>
    /// Published files live in site.Transport.Files, keyed by absolute URI; the executable sits
    /// beside this manifest.
    /// </summary>
    private static readonly Uri LauncherManifestUri = new("https://dl.test/patch/playtest/launcher/manifest.json");

    [Fact]
    public async Task StagesVerifiedExecutableAtTheAppliersPathOrAnswersNoUpdateOrDisabled()
    {
        using var site = new TestSite();
        File.WriteAllText(site.PathOf("ValroTor.exe"), "eski launcher");
        PublishLauncher(site, "yeni launcher");

        using var service = CreateService(site, isEnabled: true);
        var result = await service.CheckForUpdateAsync();

        Assert.Equal(LauncherUpdateOutcome.UpdatePrepared, result.Outcome);
        var preparation = result.Preparation!;
        // The staging folder name is the release sequence 1, a dash, and the first 16 hex
        // characters of the payload hash.
        string reservation = $"1-{preparation.PayloadSha256[..16]}";
        Assert.Equal(site.PathOf(Path.Combine(".s4patch", "launcher-update", "staging", reservation, "ValroTor.exe")), preparation.StagedExecutablePath);
        Assert.Equal("yeni launcher", File.ReadAllText(preparation.StagedExecutablePath));
        // CurrentSha256 is the hash of the executable installed at check time, not of the staged
        // one.
        Assert.Equal(PatchCryptography.HashBytes("eski launcher"u8), preparation.CurrentSha256);

        // Once the installed file holds the published bytes, the same release is reported as
        // NoUpdate.
        File.WriteAllText(site.PathOf("ValroTor.exe"), "yeni launcher");
        Assert.Equal(LauncherUpdateOutcome.NoUpdate, (await service.CheckForUpdateAsync()).Outcome);

        // Clearing the recorded requests lets the next assertion show that a disabled service
        // makes none.
        site.Transport.Requests.Clear();
        using var disabled = CreateService(site, isEnabled: false);
        Assert.Equal(LauncherUpdateOutcome.Disabled, (await disabled.CheckForUpdateAsync()).Outcome);
        Assert.Empty(site.Transport.Requests);
    }

    [Fact]
    public async Task RefusesManifestWithBadSignature()
    {
        using var site = new TestSite();
        File.WriteAllText(site.PathOf("ValroTor.exe"), "eski launcher");
        PublishLauncher(site, "yeni launcher");
        var envelope = LauncherUpdateManifestCodec.DeserializeEnvelope(site.Transport.Files[LauncherManifestUri]);
        // Keeps the payload and key id but swaps in 64 zero bytes as the signature, so only the
        // signature is wrong.
        site.Transport.Files[LauncherManifestUri] = LauncherUpdateManifestCodec.SerializeEnvelope(new SignedPatchEnvelope
        {
            PayloadBase64 = envelope.PayloadBase64, KeyId = envelope.KeyId, SignatureBase64 = Convert.ToBase64String(new byte[64])
        });
        using var service = CreateService(site, isEnabled: true);

        await Assert.ThrowsAsync<PatchSecurityException>(() => service.CheckForUpdateAsync());
        // No .s4patch folder exists afterwards, so nothing was staged before the signature was
        // refused.
        Assert.False(Directory.Exists(site.PathOf(".s4patch")));
    }

    [Fact]
    [Trait("Host", "Windows")]
    public async Task AppliesPreparedUpdateRecordsStateAndRestarts()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "The applier takes a named semaphore; runs in the Windows-host pass.");
        using var site = new TestSite();
        var preparation = await PrepareAsync(site);
        var platform = new RecordingPlatform();

        var result = await new LauncherUpdateApplier(platform).ApplyAsync(Request(preparation));

        Assert.Equal(LauncherUpdateApplyOutcome.Applied, result.Outcome);
        Assert.Equal("yeni launcher", File.ReadAllText(preparation.TargetExecutablePath));
        // Exactly one start, of the replaced executable at the target path.
        Assert.Equal([preparation.TargetExecutablePath], platform.Started);
        // The state file pairs the manifest's payload hash with the hash of the executable now
        // installed.
        var state = JsonDocument.Parse(File.ReadAllBytes(preparation.StatePath)).RootElement;
        Assert.Equal(preparation.PayloadSha256, state.GetProperty("payloadSha256").GetString());
        Assert.Equal(preparation.NewSha256, state.GetProperty("executableSha256").GetString());
    }

    [Fact]
    [Trait("Host", "Windows")]
    public async Task FailedRestartRollsBackExecutableAndState()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "The applier takes a named semaphore; runs in the Windows-host pass.");
        using var site = new TestSite();
        var preparation = await PrepareAsync(site);
        var platform = new RecordingPlatform { FailFirstStart = true };

        // A failed restart surfaces as PatchRepairRequiredException.
        await Assert.ThrowsAsync<PatchRepairRequiredException>(() => new LauncherUpdateApplier(platform).ApplyAsync(Request(preparation)));

        // The rollback restores the old bytes and removes the state file written for the new ones.
        Assert.Equal("eski launcher", File.ReadAllText(preparation.TargetExecutablePath));
        Assert.False(File.Exists(preparation.StatePath));
        // Two starts are recorded: the one that throws and one more after the rollback.
        Assert.Equal(2, platform.Started.Count);
    }

    private static async Task<LauncherUpdatePreparation> PrepareAsync(TestSite site)
    {
        File.WriteAllText(site.PathOf("ValroTor.exe"), "eski launcher");
        PublishLauncher(site, "yeni launcher");
        using var service = CreateService(site, isEnabled: true);
        return (await service.CheckForUpdateAsync()).Preparation!;
    }

    private static LauncherUpdateApplyRequest Request(LauncherUpdatePreparation preparation) =>
        new() { Preparation = preparation, ParentProcessId = Environment.ProcessId + 1 };

    private static void PublishLauncher(TestSite site, string executable)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(executable);
        // new Uri(manifest, name) replaces the last path segment, giving
        // …/launcher/ValroTor-1.exe, the address that the payload's relative Uri resolves to
        // against the manifest.
        site.Transport.Files[new Uri(LauncherManifestUri, "ValroTor-1.exe")] = bytes;
        byte[] payload = LauncherUpdateManifestCodec.SerializePayload(new LauncherUpdatePayload
        {
            SchemaVersion = 1, ReleaseSequence = 1, Channel = "playtest", VersionLabel = "1.0.1",
            PublishedAtUtc = new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero), Uri = "ValroTor-1.exe",
            Size = bytes.Length, Sha256 = PatchCryptography.HashBytes(bytes)
        });
        // The first test shows that the service accepts this envelope with site.TrustedKeys.
        site.Transport.Files[LauncherManifestUri] = site.Envelope(payload);
    }

    /// <summary>
    /// With isEnabled false, the service answers Disabled without making any request.
    /// </summary>
    private static LauncherUpdateService CreateService(TestSite site, bool isEnabled) => new(
        new LauncherUpdateOptions
        {
            InstallRoot = site.Root, Channel = "playtest", ManifestUri = LauncherManifestUri, IsEnabled = isEnabled,
            TrustedSubjectPublicKeys = site.TrustedKeys
        },
        site.Transport);

    /// <summary>The real swap and restore; waiting and restarting are only recorded.</summary>
    private sealed class RecordingPlatform : ILauncherUpdatePlatform
    {
        private readonly SystemLauncherUpdatePlatform _system = new();
        public bool FailFirstStart { get; init; }
        public List<string> Started { get; } = [];

        /// <summary>
        /// Returns at once, so the applier never waits for a parent process here.
        /// </summary>
        public Task WaitForProcessExitAsync(int processId, TimeSpan timeout, CancellationToken cancellationToken) => Task.CompletedTask;
        /// <summary>
        /// Delegates to the system platform, so the swap and its rollback change real files under
        /// the test site.
        /// </summary>
        public void ReplaceExecutable(string stagedPath, string targetPath, string backupPath) => _system.ReplaceExecutable(stagedPath, targetPath, backupPath);
        public void RestoreExecutable(string backupPath, string targetPath) => _system.RestoreExecutable(backupPath, targetPath);

        public void StartExecutable(string executablePath, string workingDirectory, IReadOnlyList<string> arguments)
        {
            Started.Add(executablePath);
            // With FailFirstStart set, only the first start throws; later starts, such as the one
            // after a rollback, succeed.
            if (FailFirstStart && Started.Count == 1)
                throw new InvalidOperationException("başlatılamadı");
        }
    }
}
