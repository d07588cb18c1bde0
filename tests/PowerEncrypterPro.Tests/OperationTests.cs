/*
 * Tests the plan-then-run pipeline for batch encryption and decryption on disposable folders.
 * OperationPlanner.BuildAsync turns an OperationRequest into a plan holding the files, blocking
 * issues, warnings and skipped destinations. OperationRunner.RunAsync executes that plan with a
 * password, an optional progress sink, a cancellation token and a pause controller. Round trips,
 * source retention, failure cleanup, pause and cancel, and planner refusals and warnings are each
 * checked against the files, journal entries and temporary files left behind. WriteMemoryCost and
 * FixedSpace are also used by FolderAndVerificationTests.
 */
using PowerEncrypterPro.Core;

namespace PowerEncrypterPro.Tests;

public sealed class OperationTests
{
    /// <summary>
    /// Builds the plan and fails the test with the plan's joined blocking issues if it cannot
    /// start. The file service defaults to the folder's own, and the password is always
    /// TestFolder.Password.
    /// </summary>
    private static async Task<OperationSummary> RunAsync(TestFolder folder, OperationRequest request, IFileEncryptionService? files = null)
    {
        var plan = await new OperationPlanner().BuildAsync(request);
        Assert.True(plan.CanStart, string.Join(" ", plan.BlockingIssues));
        return await new OperationRunner(files ?? folder.Files).RunAsync(plan, TestFolder.Password);
    }

    [Fact]
    public async Task EncryptsFilesAndAFolderThenDecryptsThemBackIdentically()
    {
        using var folder = new TestFolder();
        // The inputs include an empty file and a two-level tree, so the round trip covers
        // zero-length content and recreated subfolders.
        string[] inputs = [folder.Write("in/a.txt", 10_000), folder.Write("in/empty.bin", 0), folder.Write("in/tree/x.txt", 5_000), folder.Write("in/tree/sub/y.txt", 4_096)];
        var encrypted = await RunAsync(folder, new OperationRequest(OperationMode.Encrypt,
            [new(inputs[0], SelectionKind.File), new(inputs[1], SelectionKind.File), new(folder.Combine("in/tree"), SelectionKind.Folder)],
            folder.Combine("enc"), IncludeSubfolders: true));
        Assert.Equal((4, 0, 4), (encrypted.Successful, encrypted.Failed, encrypted.RetainedOriginals));
        Assert.True(File.Exists(folder.Combine("enc/tree/sub/y.txt.penc")));

        // Decrypting enc with IncludeSubfolders false still restores all four files, including
        // those in tree/sub. They land under dec/enc, so the selected folder's own name is kept.
        var decrypted = await RunAsync(folder, new OperationRequest(OperationMode.Decrypt,
            [new(folder.Combine("enc"), SelectionKind.Folder)], folder.Combine("dec"), IncludeSubfolders: false));
        Assert.Equal(4, decrypted.Successful);
        foreach (var (input, relative) in inputs.Zip(["a.txt", "empty.bin", "tree/x.txt", "tree/sub/y.txt"]))
            Assert.Equal(File.ReadAllBytes(input), File.ReadAllBytes(folder.Combine("dec/enc/" + relative)));
        // Successful runs must leave no journal entries and no temporary files.
        Assert.Empty(folder.Journal.Discover());
        Assert.Empty(folder.TemporaryFiles);
    }

    [Fact]
    public async Task ReplacingOriginalsRemovesThemOnlyAfterVerificationAndKeepingLeavesThem()
    {
        using var folder = new TestFolder();
        var source = folder.Write("a.txt", 9_000);
        // An empty output path with InPlace writes a.txt.penc beside a.txt, and ReplaceOriginals
        // then removes a.txt.
        var replaced = await RunAsync(folder, new OperationRequest(OperationMode.Encrypt, [new(source, SelectionKind.File)], "", false,
            InPlace: true, Retention: SourceRetention.ReplaceOriginals));
        var result = Assert.Single(replaced.Results);
        Assert.True(result.SourceRemoved);
        // The retention message must say the original was removed by ordinary deletion.
        Assert.Contains("ordinary deletion", result.RetentionMessage);
        Assert.False(File.Exists(source));

        // Decrypting in place with default retention restores a.txt beside the container and keeps
        // the container.
        var kept = await RunAsync(folder, new OperationRequest(OperationMode.Decrypt, [new(source + ".penc", SelectionKind.File)], "", false, InPlace: true));
        Assert.Equal(1, kept.RetainedOriginals);
        Assert.True(File.Exists(source + ".penc") && File.Exists(source));

        File.Delete(source + ".penc");
        // The wrapper throws from VerifyFileAsync, so the item must fail, the original must stay
        // and the container just written must be removed.
        var unverified = await RunAsync(folder, new OperationRequest(OperationMode.Encrypt, [new(source, SelectionKind.File)], "", false,
            InPlace: true, Retention: SourceRetention.ReplaceOriginals), new FailingVerification(folder.Files));
        Assert.Equal(OperationItemStatus.Failure, Assert.Single(unverified.Results).Status);
        Assert.True(File.Exists(source));
        Assert.False(File.Exists(source + ".penc"));
    }

    [Fact]
    public async Task WrongPasswordAndAlteredContainerFailWithoutLeavingOutput()
    {
        using var folder = new TestFolder();
        var source = folder.Write("a.txt", 10_000);
        var container = folder.Combine("a.txt.penc");
        await folder.Files.EncryptFileAsync(source, container, TestFolder.Password);

        // Runs the planner and runner directly instead of through RunAsync so that a different
        // password can be passed.
        var wrong = await new OperationRunner(folder.Files).RunAsync(
            await new OperationPlanner().BuildAsync(new OperationRequest(OperationMode.Decrypt, [new(container, SelectionKind.File)], folder.Combine("out"), false)),
            "wrong".AsMemory());
        var bytes = File.ReadAllBytes(container);
        // Flips the lowest bit of the byte 104 positions past the header's end. The header still
        // parses, as RunAsync's CanStart check shows, so the change can only surface when the
        // content is authenticated.
        bytes[PencHeaderSize + 4 + 100] ^= 1;
        File.WriteAllBytes(container, bytes);
        var altered = await RunAsync(folder, new OperationRequest(OperationMode.Decrypt, [new(container, SelectionKind.File)], folder.Combine("out"), false));

        foreach (var result in wrong.Results.Concat(altered.Results))
        {
            Assert.Equal(OperationItemStatus.Failure, result.Status);
            // A wrong password and an altered container give the same message, and neither may
            // create the out folder.
            Assert.Equal("The password is wrong or the encrypted file was altered.", result.ErrorMessage);
        }
        Assert.False(Directory.Exists(folder.Combine("out")));
        Assert.Empty(folder.TemporaryFiles);
        Assert.Empty(folder.Journal.Discover());
    }

    [Fact]
    public async Task PauseHoldsTheRunUntilResumeAndCancelLeavesNoOutput()
    {
        using var folder = new TestFolder();
        var request = new OperationRequest(OperationMode.Encrypt,
            [new(folder.Write("in/a.txt", 100), SelectionKind.File), new(folder.Write("in/b.txt", 100), SelectionKind.File)], folder.Combine("out"), false);
        var plan = await new OperationPlanner().BuildAsync(request);
        var runner = new OperationRunner(folder.Files);
        var pause = new ProcessingPauseController();

        // Pausing before the run starts holds the runner at its first pause check, so after 200 ms
        // the task must still be incomplete.
        pause.Pause();
        using var cancellation = new CancellationTokenSource();
        var cancelled = runner.RunAsync(plan, TestFolder.Password, null, cancellation.Token, pause);
        await Task.Delay(200);
        Assert.False(cancelled.IsCompleted);
        // Cancelling while paused must end the wait, mark both items Cancelled and leave no out
        // folder.
        cancellation.Cancel();
        Assert.All((await cancelled).Results, result => Assert.Equal(OperationItemStatus.Cancelled, result.Status));
        Assert.False(Directory.Exists(folder.Combine("out")));

        // The same plan and the same still-paused controller are reused, so this run waits until
        // Resume and then encrypts both files.
        var resumed = runner.RunAsync(plan, TestFolder.Password, null, CancellationToken.None, pause);
        await Task.Delay(200);
        Assert.False(resumed.IsCompleted);
        pause.Resume();
        Assert.Equal(2, (await resumed).Successful);
    }

    [Fact]
    public async Task PlannerRefusesOverlapsCollisionsTooLittleSpaceAndBadHeaders()
    {
        using var folder = new TestFolder();
        var a = folder.Write("in/one/a.txt", 10);
        folder.Write("in/two/a.txt", 10);
        // A 200-byte .penc file not produced by the encryptor, for the header check.
        folder.Write("bad.penc", 200);

        // The output folder lies inside the selected in folder.
        var overlap = await new OperationPlanner().BuildAsync(new OperationRequest(OperationMode.Encrypt,
            [new(folder.Combine("in"), SelectionKind.Folder)], folder.Combine("in/out"), true));
        // The two a.txt files from different folders, given as file selections, both map to one
        // output name in out.
        var collision = await new OperationPlanner().BuildAsync(new OperationRequest(OperationMode.Encrypt,
            [new(a, SelectionKind.File), new(folder.Combine("in/two/a.txt"), SelectionKind.File)], folder.Combine("out"), false));
        // FixedSpace(0) reports zero free bytes for any path, so the space check must block.
        var full = await new OperationPlanner(new FixedSpace(0)).BuildAsync(new OperationRequest(OperationMode.Encrypt,
            [new(a, SelectionKind.File)], folder.Combine("out"), false));
        var badHeader = await new OperationPlanner().BuildAsync(new OperationRequest(OperationMode.Decrypt,
            [new(folder.Combine("bad.penc"), SelectionKind.File)], folder.Combine("out"), false));

        Assert.Contains(overlap.BlockingIssues, issue => issue.StartsWith("Output folder overlaps selected folder"));
        Assert.Contains(collision.BlockingIssues, issue => issue.StartsWith("Multiple inputs map to the same output"));
        Assert.Contains(full.BlockingIssues, issue => issue.StartsWith("Insufficient disk space"));
        Assert.Contains(badHeader.BlockingIssues, issue => issue.StartsWith("Cannot inspect") && issue.EndsWith("valid PENC header."));
        // Every plan with a blocking issue must report CanStart as false.
        Assert.False(overlap.CanStart || collision.CanStart || full.CanStart || badHeader.CanStart);
    }

    [Fact]
    public async Task PlannerSkipsExistingDestinationsAndWarnsPastEachThreshold()
    {
        using var folder = new TestFolder();
        var a = folder.Write("in/a.txt", 5_000);
        var b = folder.Write("in/b.txt", 5_000);
        // An existing a.txt.penc takes a's in-place output, so the planner counts a as an existing
        // destination and drops it from Files instead of blocking.
        File.WriteAllText(folder.Combine("in/a.txt.penc"), "existing");
        var expensive = folder.Combine("expensive.penc");
        await folder.Files.EncryptFileAsync(b, expensive, TestFolder.Password);
        WriteMemoryCost(expensive, 300 * 1024);

        var encrypt = await new OperationPlanner().BuildAsync(new OperationRequest(OperationMode.Encrypt,
            [new(a, SelectionKind.File), new(b, SelectionKind.File), new(folder.Write("in/c.txt", 10), SelectionKind.File)], "", false, InPlace: true,
            WarningThresholds: new ResourceWarningThresholds(1, 1_000, 1_000)));
        // Decrypting the container with the raised memory cost gives a single ExpensiveKdf
        // warning, which does not block the plan.
        var decrypt = await new OperationPlanner().BuildAsync(new OperationRequest(OperationMode.Decrypt,
            [new(expensive, SelectionKind.File)], folder.Combine("out"), false));

        Assert.Equal(1, encrypt.ExistingDestinationCount);
        Assert.Equal(2, encrypt.Files.Count);
        Assert.Equal([ResourceWarningKind.FileCount, ResourceWarningKind.LargestFile, ResourceWarningKind.TotalInputSize], encrypt.Warnings.Select(w => w.Kind));
        Assert.Equal(ResourceWarningKind.ExpensiveKdf, Assert.Single(decrypt.Warnings).Kind);
        Assert.True(encrypt.CanStart && decrypt.CanStart);
    }

    /// <summary>
    /// Used as the offset past which the altered-container test flips a byte.
    /// </summary>
    internal const int PencHeaderSize = 84;

    /// <summary>Rewrites the header's Argon2 memory cost, leaving a container that asks for resource approval.</summary>
    internal static void WriteMemoryCost(string path, int memoryKiB)
    {
        var bytes = File.ReadAllBytes(path);
        // Overwrites the four bytes at offset 24 with memoryKiB in BitConverter's byte order and
        // leaves every other byte of the container unchanged.
        BitConverter.TryWriteBytes(bytes.AsSpan(24, 4), memoryKiB);
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    /// Reports the same free-byte count for any path, so a test can force the insufficient-space
    /// outcome.
    /// </summary>
    internal sealed class FixedSpace(long available) : IStorageSpaceProvider
    {
        public long GetAvailableBytes(string path) => available;
    }

    /// <summary>
    /// Passes encryption and decryption through to the real service but makes every verification
    /// throw an IOException, so a test can show that a failed check keeps the original.
    /// </summary>
    private sealed class FailingVerification(IFileEncryptionService inner) : IFileEncryptionService
    {
        public Task EncryptFileAsync(string sourcePath, string destinationPath, ReadOnlyMemory<char> password, IProgress<EncryptionProgress>? progress = null, CancellationToken cancellationToken = default, IProcessingPause? pause = null)
            => inner.EncryptFileAsync(sourcePath, destinationPath, password, progress, cancellationToken, pause);

        public Task DecryptFileAsync(string sourcePath, string destinationPath, ReadOnlyMemory<char> password, IProgress<EncryptionProgress>? progress = null, CancellationToken cancellationToken = default, IProcessingPause? pause = null)
            => inner.DecryptFileAsync(sourcePath, destinationPath, password, progress, cancellationToken, pause);

        public Task VerifyFileAsync(string encryptedPath, string plaintextPath, ReadOnlyMemory<char> password, CancellationToken cancellationToken = default, IProcessingPause? pause = null)
            => throw new IOException("Verification failed.");
    }
}
