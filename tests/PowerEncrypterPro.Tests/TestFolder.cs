/*
 * Gives each test its own temporary directory, with a RecoveryJournal in its journal subfolder and
 * a FileEncryptionService that writes through that same journal. Dispose deletes the whole tree.
 */
using System.Security.Cryptography;
using PowerEncrypterPro.Core;

namespace PowerEncrypterPro.Tests;

/// <summary>A temporary folder with a recovery journal and a file service on a cheap key derivation.</summary>
internal sealed class TestFolder : IDisposable
{
    /// <summary>
    /// The minimum chunk size and small key-derivation parameters keep encryption in tests fast.
    /// </summary>
    public static readonly PencOptions Cheap = new() { ChunkSize = PencOptions.MinimumChunkSize, Kdf = new PencKdfParameters(64, 1, 1) };
    public static readonly ReadOnlyMemory<char> Password = "correct horse".AsMemory();

    public TestFolder()
    {
        Journal = new RecoveryJournal(Combine("journal"));
        Files = new FileEncryptionService(Cheap, Journal);
    }

    /// <summary>
    /// This property initializer runs before the constructor body, so Combine can already use Root
    /// when the journal is created.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("penc-tests-").FullName;

    public RecoveryJournal Journal { get; }

    public FileEncryptionService Files { get; }

    public string Combine(string relative) => Path.Combine(Root, relative);

    public string Write(string relative, int length)
    {
        var path = Combine(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(length));
        return path;
    }

    /// <summary>
    /// Searches every folder under Root, the journal included, for files ending in .tmp.
    /// </summary>
    public IEnumerable<string> TemporaryFiles => Directory.EnumerateFiles(Root, "*.tmp", SearchOption.AllDirectories);

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
