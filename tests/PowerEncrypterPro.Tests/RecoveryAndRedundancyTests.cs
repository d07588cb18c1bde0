/*
 * Tests the recovery journal and the cleanup of redundant plaintext, using files in a throwaway
 * TestFolder. Interrupt fakes a crashed run: it begins a journal record, creates the temporary
 * file, marks it, and writes 100 zero bytes. Find then picks that record out of Discover by its
 * manifest path. The recovery tests check which status each record gets, and that removing or
 * forgetting is refused once the temporary has been swapped for another file. The redundancy test
 * encrypts plaintext copies, changes some of them, and checks that only copies still identical at
 * removal time are deleted.
 */
using PowerEncrypterPro.Core;

namespace PowerEncrypterPro.Tests;

public sealed class RecoveryAndRedundancyTests
{
    /// <summary>Leaves a record and its temporary file behind, as an interrupted FileEncryptionService run does.</summary>
    private static RecoveryLease Interrupt(TestFolder folder, RecoveryOperationKind kind, string destination)
    {
        var lease = folder.Journal.Begin(kind, destination);
        // CreateNew throws if the temporary path already exists. MarkTemporaryCreated gets the
        // open stream before any data is written, so the 100 bytes that follow are what the first
        // test expects as TemporaryLength.
        using var temporary = new FileStream(lease.TemporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        folder.Journal.MarkTemporaryCreated(lease, temporary);
        temporary.Write(new byte[100]);
        return lease;
    }

    private static RecoveryCandidate Find(TestFolder folder, RecoveryLease lease) =>
        folder.Journal.Discover().Single(candidate => candidate.ManifestPath == lease.ManifestPath);

    [Fact]
    public void InterruptedTemporariesAreDiscoveredAndRemovedWithoutTouchingTheDestination()
    {
        using var folder = new TestFolder();
        var destination = folder.Write("out/a.txt", 10);
        var decryption = Interrupt(folder, RecoveryOperationKind.Decryption, destination);
        var encryption = Interrupt(folder, RecoveryOperationKind.Encryption, folder.Combine("out/b.txt.penc"));

        var decrypted = Find(folder, decryption);
        var encrypted = Find(folder, encryption);
        // A decryption temporary can be removed, but its record cannot simply be forgotten. The
        // length of 100 matches the bytes Interrupt wrote.
        Assert.Equal((RecoveryCandidateStatus.DecryptionTemporary, true, false, 100L), (decrypted.Status, decrypted.CanRemoveTemporary, decrypted.CanForgetRecord, decrypted.TemporaryLength));
        Assert.Equal((RecoveryCandidateStatus.EncryptionTemporary, true), (encrypted.Status, encrypted.CanRemoveTemporary));
        Assert.Contains("partial plaintext", decrypted.Explanation);

        folder.Journal.RemoveTemporary(decrypted);
        folder.Journal.RemoveTemporary(encrypted);
        Assert.Empty(folder.Journal.Discover());
        Assert.Empty(folder.TemporaryFiles);
        // The destination file existed before the interruption and must survive the removal of the
        // temporary.
        Assert.True(File.Exists(destination));
    }

    [Fact]
    public void StaleAndCorruptRecordsCanBeForgottenAndAReplacedTemporaryIsRefused()
    {
        using var folder = new TestFolder();
        // A record begun with no temporary, whose destination exists, is reported as
        // DestinationRecorded. The next record's destination was never written, so it comes back
        // as TemporaryMissing.
        var recorded = folder.Journal.Begin(RecoveryOperationKind.Encryption, folder.Write("out/done.penc", 1));
        var missing = folder.Journal.Begin(RecoveryOperationKind.Decryption, folder.Combine("out/gone.txt"));
        File.WriteAllText(folder.Combine("journal/corrupt.json"), "{ not json");
        var replaced = Interrupt(folder, RecoveryOperationKind.Encryption, folder.Combine("out/c.penc"));
        // This snapshot is taken while the temporary is still the one the journal created. It is
        // used below to show that a stale candidate is refused.
        var beforeReplacement = Find(folder, replaced);
        File.WriteAllText(folder.Combine("out/other"), "another file");
        // Overwrites the temporary path with a different file, which Discover then reports as
        // UnsafeOrModified with both actions disabled.
        File.Move(folder.Combine("out/other"), replaced.TemporaryPath, overwrite: true);

        var candidates = folder.Journal.Discover().ToDictionary(candidate => Path.GetFileName(candidate.ManifestPath));
        Assert.Equal(RecoveryCandidateStatus.DestinationRecorded, candidates[Path.GetFileName(recorded.ManifestPath)].Status);
        Assert.Equal(RecoveryCandidateStatus.TemporaryMissing, candidates[Path.GetFileName(missing.ManifestPath)].Status);
        Assert.Equal(RecoveryCandidateStatus.CorruptMetadata, candidates["corrupt.json"].Status);
        var unsafeCandidate = candidates[Path.GetFileName(replaced.ManifestPath)];
        Assert.Equal((RecoveryCandidateStatus.UnsafeOrModified, false, false), (unsafeCandidate.Status, unsafeCandidate.CanRemoveTemporary, unsafeCandidate.CanForgetRecord));

        // Removing through the old candidate and forgetting the unsafe one both throw IOException,
        // and the replacement file's content is left intact.
        Assert.Throws<IOException>(() => folder.Journal.RemoveTemporary(beforeReplacement));
        Assert.Throws<IOException>(() => folder.Journal.ForgetMissingRecord(unsafeCandidate));
        Assert.Equal("another file", File.ReadAllText(replaced.TemporaryPath));
        foreach (var name in new[] { Path.GetFileName(recorded.ManifestPath), Path.GetFileName(missing.ManifestPath), "corrupt.json" })
            folder.Journal.ForgetMissingRecord(candidates[name]);
        // After the other three records are forgotten, only the record for the replaced temporary
        // remains.
        Assert.Equal(replaced.ManifestPath, Assert.Single(folder.Journal.Discover()).ManifestPath);
        Assert.True(File.Exists(folder.Combine("out/done.penc")));
    }

    [Fact]
    public async Task RedundantPlaintextIsFoundAndOnlyUnchangedIdenticalCopiesAreRemoved()
    {
        using var folder = new TestFolder();
        async Task<string> Pair(string name)
        {
            var plaintext = folder.Write("set/" + name, 5_000);
            await folder.Files.EncryptFileAsync(plaintext, plaintext + ".penc", TestFolder.Password);
            return plaintext;
        }
        var identical = await Pair("same.txt");
        var changedLater = await Pair("changed-later.txt");
        var different = await Pair("different.txt");
        // The same length of 5,000 bytes but different content, written after encryption, yields
        // Different rather than Identical.
        File.WriteAllBytes(different, new byte[5_000]);
        var lone = await Pair("lone.txt");
        // Only the .penc file is left, so the plaintext cannot be compared and the result is
        // UnableToVerify.
        File.Delete(lone);

        var discovery = await new EncryptedFileDiscovery().DiscoverAsync([new(folder.Combine("set"), SelectionKind.Folder)]);
        var results = await new EncryptedFileVerificationService(folder.Files).FindRedundantAsync(discovery.Files, TestFolder.Password);
        var status = results.ToDictionary(result => Path.GetFileName(result.PlaintextPath), result => result.Status);
        // The edit comes after verification, so the result still says Identical.
        // RemoveVerifiedPlaintext must notice the change and report Removed false for this copy.
        File.AppendAllText(changedLater, "edit");
        var outcomes = new RedundantStorageManager().RemoveVerifiedPlaintext(results.Where(result => result.Status == RedundantCopyStatus.Identical));

        Assert.Equal(RedundantCopyStatus.Identical, status["same.txt"]);
        Assert.Equal(RedundantCopyStatus.Identical, status["changed-later.txt"]);
        Assert.Equal(RedundantCopyStatus.Different, status["different.txt"]);
        Assert.Equal(RedundantCopyStatus.UnableToVerify, status["lone.txt"]);
        // Ordering by !Removed puts the removed copy first, because false sorts before true.
        Assert.Equal([(identical, true), (changedLater, false)], outcomes.Select(o => (o.PlaintextPath, o.Removed)).OrderBy(o => !o.Removed));
        Assert.False(File.Exists(identical));
        // Encrypted files are kept whether or not their plaintext was removed.
        Assert.True(File.Exists(changedLater) && File.Exists(identical + ".penc") && File.Exists(changedLater + ".penc"));
    }
}
