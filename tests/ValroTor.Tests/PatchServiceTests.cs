/*
 * Drives PatchService end to end against a TestSite: a temporary game root, a signing key that the
 * options trust, and an in-memory transport that records each requested URI. Each test lays out
 * files, a published release or leftover .s4patch state, then runs ExecuteAsync. It then checks
 * the outcome, the game folder and the transport's request log. Every test skips itself unless the
 * host is Windows.
 */
using System.Text.Json;
using LanvaRel.Patching;

namespace ValroTor.Tests;

/// <summary>PatchService takes a named semaphore, which only the Windows host offers.</summary>
[Trait("Host", "Windows")]
public sealed class PatchServiceTests
{
    private const string SkipReason = "PatchService takes a named semaphore; runs in the Windows-host pass.";

    [Fact]
    public async Task AppliesSignedReleaseWithProgressThenReportsNoUpdate()
    {
        // SkipUnless marks the test as skipped, not failed, when the host is not Windows.
        Assert.SkipUnless(OperatingSystem.IsWindows(), SkipReason);
        using var site = new TestSite();
        // The file already on disk matches the published content, so the run must not download it;
        // Requests is checked for this below.
        File.WriteAllText(site.PathOf("current.txt"), "aynı içerik");
        site.PublishPatch(1, ("current.txt", "aynı içerik"), ("data/new.txt", "yeni dosya"));
        var reports = new List<PatchProgress>();
        using var service = site.CreatePatchService();

        // Progress<T> would post reports through the synchronization context or the thread pool,
        // so some could still be arriving after the await. SynchronousProgress records each report
        // inline instead.
        var result = await service.ExecuteAsync(new SynchronousProgress(reports.Add), CancellationToken.None);

        Assert.Equal(PatchOutcome.Updated, result.Outcome);
        Assert.Equal("yeni dosya", File.ReadAllText(site.PathOf("data/new.txt")));
        // CurrentFile carries the path with the host's separator, not the manifest's forward
        // slash.
        Assert.Contains(reports, report => report.Stage == PatchStage.Downloading && report.CurrentFile == Path.Combine("data", "new.txt"));
        Assert.Equal(PatchStage.Completed, reports[^1].Stage);
        Assert.Equal(reports[^1].TotalBytes, reports[^1].DownloadedBytes);
        Assert.DoesNotContain(site.Transport.Requests, uri => uri.AbsolutePath.EndsWith("current.txt"));
        // A second run against the same release sequence must report NoUpdate.
        Assert.Equal(PatchOutcome.NoUpdate, (await service.ExecuteAsync(null, CancellationToken.None)).Outcome);
    }

    [Fact]
    public async Task RefusesTamperedPayloadAndUnknownKeyWithoutTouchingTheGameFolder()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), SkipReason);
        using var site = new TestSite();
        site.PublishPatch(1, ("a.txt", "yeni"));
        byte[] signed = site.Transport.Files[TestSite.ManifestUri];
        var envelope = JsonSerializer.Deserialize(signed, PatchJsonContext.Default.SignedPatchEnvelope)!;
        byte[] payload = Convert.FromBase64String(envelope.PayloadBase64);
        // Flipping one bit near the end of the payload while keeping the original signature leaves
        // a well-formed envelope whose signature no longer matches its payload.
        payload[^2] ^= 1;
        var tampered = PatchManifestCodec.SerializeEnvelope(new SignedPatchEnvelope
        {
            PayloadBase64 = Convert.ToBase64String(payload), KeyId = envelope.KeyId, SignatureBase64 = envelope.SignatureBase64
        });
        using var service = site.CreatePatchService();

        // The second manifest is the untouched payload, correctly signed by the site's key but
        // labelled with a key id absent from TrustedKeys. The same service instance must refuse
        // both.
        foreach (byte[] manifest in new[] { tampered, site.Envelope(Convert.FromBase64String(envelope.PayloadBase64), "other-key") })
        {
            site.Transport.Files[TestSite.ManifestUri] = manifest;
            await Assert.ThrowsAsync<PatchSecurityException>(() => service.ExecuteAsync(null, CancellationToken.None));
            // Refusal must happen before anything is written into the game root.
            Assert.False(File.Exists(site.PathOf("a.txt")));
        }
    }

    [Fact]
    public async Task RefusesDownloadedFileWhoseHashDiffersFromTheManifest()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), SkipReason);
        using var site = new TestSite();
        site.PublishPatch(1, ("a.txt", "doğru"));
        // The served bytes now differ from the entry recorded in the manifest, in hash and also in
        // UTF-8 length (6 bytes versus 8).
        site.Transport.Files[new Uri(TestSite.ManifestUri, "files/a.txt")] = "yanlış"u8.ToArray();
        using var service = site.CreatePatchService();

        await Assert.ThrowsAsync<PatchSecurityException>(() => service.ExecuteAsync(null, CancellationToken.None));
        Assert.False(File.Exists(site.PathOf("a.txt")));
    }

    [Fact]
    public async Task RefusesAnOlderReleaseSequence()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), SkipReason);
        using var site = new TestSite();
        using var service = site.CreatePatchService();
        site.PublishPatch(2, ("a.txt", "ikinci"));
        // Applying sequence 2 first gives the service an applied release that the later, lower
        // sequence must not replace.
        await service.ExecuteAsync(null, CancellationToken.None);
        // Republishing overwrites the manifest at the same URI with a correctly signed but older
        // release.
        site.PublishPatch(1, ("a.txt", "birinci"));

        await Assert.ThrowsAsync<PatchSecurityException>(() => service.ExecuteAsync(null, CancellationToken.None));
        Assert.Equal("ikinci", File.ReadAllText(site.PathOf("a.txt")));
    }

    [Fact]
    public async Task RollsBackJournalLeftInApplyingPhase()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), SkipReason);
        using var site = new TestSite();
        // The interrupted run had moved the original into backup and the new file into place.
        string backup = Path.Combine("backup", "1-0000000000000000", "a.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(site.PathOf(Path.Combine(".s4patch", backup)))!);
        File.WriteAllText(site.PathOf(Path.Combine(".s4patch", backup)), "özgün");
        File.WriteAllText(site.PathOf("a.txt"), "yarım");
        // The journal's hashes match the files written above: the original content for the backup
        // and the half-applied content now at the target. The staged file it names is never
        // created.
        var journal = new PatchJournal
        {
            SchemaVersion = 1, Phase = "applying", ReleaseSequence = 1, Channel = "playtest",
            PayloadSha256 = new string('0', 64),
            Entries =
            [
                new JournalEntry
                {
                    RelativePath = "a.txt", StagedRelativePath = Path.Combine("staging", "1-0000000000000000", "a.txt"),
                    BackupRelativePath = backup, TargetExisted = true,
                    OriginalSha256 = PatchCryptography.HashBytes("özgün"u8), NewSha256 = PatchCryptography.HashBytes("yarım"u8)
                }
            ]
        };
        File.WriteAllBytes(site.PathOf(Path.Combine(".s4patch", "journal.json")), JsonSerializer.SerializeToUtf8Bytes(journal, PatchJsonContext.Default.PatchJournal));
        // With isEnabled false, this shows that a leftover journal is still recovered when
        // patching is switched off.
        using var service = site.CreatePatchService(isEnabled: false);

        var result = await service.ExecuteAsync(null, CancellationToken.None);

        Assert.Equal(PatchOutcome.Recovered, result.Outcome);
        Assert.Equal("özgün", File.ReadAllText(site.PathOf("a.txt")));
        // A finished rollback must also remove the journal.
        Assert.False(File.Exists(site.PathOf(Path.Combine(".s4patch", "journal.json"))));
    }

    [Fact]
    public async Task RepairMarkerStopsTheRun()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), SkipReason);
        using var site = new TestSite();
        Directory.CreateDirectory(site.PathOf(".s4patch"));
        File.WriteAllText(site.PathOf(Path.Combine(".s4patch", "needs-repair")), "repair-required");
        site.PublishPatch(1, ("a.txt", "yeni"));
        using var service = site.CreatePatchService();

        // The marker must stop the run before any network access, even though a release is
        // published.
        await Assert.ThrowsAsync<PatchRepairRequiredException>(() => service.ExecuteAsync(null, CancellationToken.None));
        Assert.Empty(site.Transport.Requests);
    }

    /// <summary>
    /// Report calls the callback directly, so reports are recorded in order before ExecuteAsync
    /// returns.
    /// </summary>
    private sealed class SynchronousProgress(Action<PatchProgress> report) : IProgress<PatchProgress>
    {
        public void Report(PatchProgress value) => report(value);
    }
}
