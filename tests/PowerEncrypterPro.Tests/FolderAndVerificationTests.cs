/*
 * Exercises folder-level encryption, container verification and startup argument parsing against
 * real files in a disposable TestFolder. The first two tests drive FolderEncryptionService through
 * an encrypt-then-decrypt round trip and through its refusals, checking that nothing is written
 * when a destination is rejected. The verification test builds one folder of containers in four
 * states with the shared file service and the OperationTests helpers. It then runs
 * EncryptedFileDiscovery and feeds the discovered files to EncryptedFileVerificationService. The
 * last test checks how StartupArgumentParser turns a mode flag and paths into selections.
 */
using PowerEncrypterPro.Core;

namespace PowerEncrypterPro.Tests;

public sealed class FolderAndVerificationTests
{
    [Fact]
    public async Task FolderServiceEncryptsATreeAndDecryptsItBack()
    {
        using var folder = new TestFolder();
        // A 6,000-byte file at the top and a 10-byte file in a subfolder make the round trip
        // recreate nested relative paths, not just top-level names.
        var a = folder.Write("tree/a.txt", 6_000);
        var b = folder.Write("tree/sub/b.txt", 10);
        var service = new FolderEncryptionService(folder.Files);

        // Decryption reads the enc tree just written, so the result in dec depends on both
        // directions. FolderOperationResult is compared by value, so both of its counts must match
        // exactly.
        var encrypted = await service.EncryptFolderAsync(folder.Combine("tree"), folder.Combine("enc"), TestFolder.Password);
        var decrypted = await service.DecryptFolderAsync(folder.Combine("enc"), folder.Combine("dec"), TestFolder.Password);

        Assert.Equal(new FolderOperationResult(2, 0), encrypted);
        Assert.Equal(new FolderOperationResult(2, 0), decrypted);
        // Decrypted files drop the .penc suffix and sit at the same relative paths as in tree, and
        // each must match its original byte for byte.
        Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(folder.Combine("dec/a.txt")));
        Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(folder.Combine("dec/sub/b.txt")));
    }

    [Fact]
    public async Task FolderServiceRefusesAnExistingDestinationOrOverlapBeforeWriting()
    {
        using var folder = new TestFolder();
        folder.Write("tree/a.txt", 10);
        folder.Write("tree/b.txt", 10);
        // The zero-length write gives a path under enc, and the text then replaces its content.
        // This existing b.txt.penc is what the first attempt must collide with.
        File.WriteAllText(folder.Write("enc/b.txt.penc", 0), "existing");
        var service = new FolderEncryptionService(folder.Files);

        // Three refusals are tried: an existing destination file, a destination nested inside the
        // source tree, and the drive root of the test folder as destination.
        var existing = await Assert.ThrowsAsync<IOException>(() => service.EncryptFolderAsync(folder.Combine("tree"), folder.Combine("enc"), TestFolder.Password));
        var overlap = await Assert.ThrowsAsync<IOException>(() => service.EncryptFolderAsync(folder.Combine("tree"), folder.Combine("tree/enc"), TestFolder.Password));
        // FixedSpace(0) reports no free bytes, yet the expected message is the overlap one, so for
        // the drive root the overlap refusal is what gets reported, not a space shortage.
        var driveRoot = await Assert.ThrowsAsync<IOException>(() => new FolderEncryptionService(folder.Files, new OperationTests.FixedSpace(0))
            .EncryptFolderAsync(folder.Combine("tree"), Path.GetPathRoot(folder.Root)!, TestFolder.Password));

        Assert.StartsWith("The destination already exists", existing.Message);
        Assert.Equal("Source and destination directories must not overlap.", overlap.Message);
        Assert.Equal(overlap.Message, driveRoot.Message);
        // Only the pre-existing file is left in enc and tree/enc was never created, so each
        // refusal came before any output, including a.txt, was written.
        Assert.Single(Directory.EnumerateFiles(folder.Combine("enc")));
        Assert.False(Directory.Exists(folder.Combine("tree/enc")));
    }

    [Fact]
    public async Task VerificationReportsEachContainerStatusAndSkipsOtherFiles()
    {
        using var folder = new TestFolder();
        var plain = folder.Write("plain.txt", 9_000);
        // Local helper that synchronously encrypts plain into the set folder under the given
        // password and returns the container path. It creates set on every call, so the first call
        // already finds it.
        string Encrypt(string name, string password)
        {
            var path = folder.Combine("set/" + name);
            Directory.CreateDirectory(folder.Combine("set"));
            folder.Files.EncryptFileAsync(plain, path, password.AsMemory()).GetAwaiter().GetResult();
            return path;
        }
        var good = Encrypt("good.penc", "correct horse");
        var wrong = Encrypt("other-password.penc", "another");
        var truncated = Encrypt("truncated.penc", "correct horse");
        // Cutting the last byte from one container gives a file that must be reported as
        // InvalidContainer rather than as an authentication failure.
        using (var stream = File.OpenWrite(truncated)) stream.SetLength(stream.Length - 1);
        var expensive = Encrypt("expensive.penc", "correct horse");
        // Raising the recorded memory cost to 300 * 1024 = 307,200 KiB makes this container report
        // ResourceApprovalRequired instead of being verified.
        OperationTests.WriteMemoryCost(expensive, 300 * 1024);
        folder.Write("set/notes.txt", 10);

        // Discovery walks set as a folder selection. The plain notes.txt must come back as the
        // single skip.
        var discovery = await new EncryptedFileDiscovery().DiscoverAsync([new(folder.Combine("set"), SelectionKind.Folder)]);
        // Every container is checked with TestFolder.Password. The container made with "another"
        // must fail authentication, while the cut one must be reported as invalid.
        var results = await new EncryptedFileVerificationService(folder.Files).VerifyAsync(discovery.Files, TestFolder.Password);

        Assert.Equal(folder.Combine("set/notes.txt"), Assert.Single(discovery.Skips).Path);
        var status = results.ToDictionary(result => Path.GetFileName(result.Path), result => result.Status);
        Assert.Equal(EncryptedVerificationStatus.Verified, status["good.penc"]);
        Assert.Equal(EncryptedVerificationStatus.AuthenticationFailure, status["other-password.penc"]);
        Assert.Equal(EncryptedVerificationStatus.InvalidContainer, status["truncated.penc"]);
        Assert.Equal(EncryptedVerificationStatus.ResourceApprovalRequired, status["expensive.penc"]);
    }

    [Fact]
    public void StartupArgumentsGiveTheModeAndFileOrFolderSelections()
    {
        using var folder = new TestFolder();
        var file = folder.Write("a.txt.penc", 1);

        // A mode flag is followed by a folder and a file. folder.Root comes back as a Folder
        // selection and the file as a File selection, in the order given.
        var request = StartupArgumentParser.Parse(["--decrypt", folder.Root, file]);
        // With no flag, RequestedMode stays null even though the only path ends in .penc, so the
        // mode is not inferred from the extension.
        var plain = StartupArgumentParser.Parse([file]);

        Assert.Equal(OperationMode.Decrypt, request.RequestedMode);
        Assert.Equal([new InputSelection(folder.Root, SelectionKind.Folder), new InputSelection(file, SelectionKind.File)], request.Selections);
        Assert.Equal(OperationMode.Encrypt, StartupArgumentParser.Parse(["--encrypt"]).RequestedMode);
        Assert.Null(plain.RequestedMode);
    }
}
