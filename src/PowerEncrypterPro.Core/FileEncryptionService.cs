/*
 * Encrypts a file in chunks with AES-GCM under a key that Argon2KeyDeriver derives from the
 * password and the header's salt, and reverses, authenticates or compares such files. The
 * container is the header, then per chunk a 4-byte little-endian length, the ciphertext and a tag,
 * then a 36-byte final record holding a magic value, the chunk count, the original length and a
 * tag. Every reading path checks the file length against the header before deriving a key. Encrypt
 * and decrypt write to a temporary file from a recovery lease, flush it to disk, move it into
 * place without overwriting, and complete the lease only once that file is known to be committed
 * or gone.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PowerEncrypterPro.Core;

/// <summary>
/// Provides asynchronous, chunked AES-256-GCM encryption and decryption with
/// recovery journaling and Argon2 password derivation.
/// </summary>
public sealed class FileEncryptionService : IFileEncryptionService
{
   /// <summary>
   /// Supplies the chunk size and KDF settings for new headers only; decryption, verification and
   /// authentication take these values from the parsed header instead.
   /// </summary>
   private readonly PencOptions _options;
   /// <summary>
   /// Each encrypt or decrypt takes a lease from this journal, which supplies the temporary path; a
   /// lease whose temporary file might still exist is left uncompleted.
   /// </summary>
   private readonly RecoveryJournal _recoveryJournal;

   /// <summary>
   /// Null arguments fall back to defaults, and the options are validated once here, so a bad chunk
   /// size or KDF setting fails at construction rather than partway through a file.
   /// </summary>
   public FileEncryptionService(PencOptions? options = null, RecoveryJournal? recoveryJournal = null)
   {
      _options = options ?? new PencOptions();
      _recoveryJournal = recoveryJournal ?? RecoveryJournal.CreateDefault();
      PencOptions.Validate(_options.ChunkSize, _options.Kdf);
   }

   /// <summary>
   /// Fails before any output exists if a path is invalid or the destination already exists; on any
   /// later failure the temporary file is deleted and any directories this call created are removed
   /// if empty.
   /// </summary>
   public async Task EncryptFileAsync(
      string sourcePath,
      string destinationPath,
      ReadOnlyMemory<char> password,
      IProgress<EncryptionProgress>? progress = null,
      CancellationToken cancellationToken = default,
      IProcessingPause? pause = null)
   {
      var paths = ValidatePaths(sourcePath, destinationPath, expectEncryptedSource: false);
      await using var input = OpenInput(paths.Source);
      // The header captures the source length now, and the chunk loop reads exactly that many
      // bytes, so a source that shrinks meanwhile fails with a PencFormatException.
      var header = PencHeader.Create(input.Length, _options);
      // Keeps the list of directories this call created, so an uncommitted run can remove them in
      // the finally block.
      var createdDirectories = EnsureDestinationDirectory(paths.Destination);
      RecoveryLease? recovery = null;
      string? temporaryPath = null;
      var committed = false;
      byte[]? key = null;
      try
      {
         // The lease is taken inside the try, so the finally block can decide whether to complete
         // it even when a later step throws.
         recovery = _recoveryJournal.Begin(RecoveryOperationKind.Encryption, paths.Destination);
         temporaryPath = recovery.TemporaryPath;
         // The pause is honoured before key derivation, which is the costly step.
         if (pause is not null) await pause.WaitWhilePausedAsync(cancellationToken);
         key = await Argon2KeyDeriver.DeriveAsync(password, header.Salt, header.Kdf, cancellationToken);
         await using (var output = OpenTemporary(temporaryPath))
         {
            // Recorded right after the CreateNew open succeeds, so the journal knows a temporary
            // file exists before any bytes are written to it.
            _recoveryJournal.MarkTemporaryCreated(recovery, output);
            // Header bytes come first because every reader reads exactly PencHeader.Size bytes and
            // parses them before any chunk.
            await output.WriteAsync(header.Encoded, cancellationToken);
            await EncryptContentsAsync(input, output, paths.Source, header, key, progress, cancellationToken, pause);
            await output.FlushAsync(cancellationToken);
            output.Flush(flushToDisk: true); // Ensure durability before publish.
         }
         // Checked after the stream is closed, so a cancellation that arrives during the final
         // flush still prevents publishing.
         cancellationToken.ThrowIfCancellationRequested();
         // The move refuses to overwrite; if the destination appeared meanwhile it throws, and the
         // finally block deletes the temporary file.
         Commit(temporaryPath, paths.Destination);
         committed = true;
      }
      finally
      {
         if (key is not null) CryptographicOperations.ZeroMemory(key);
         // After a successful commit the temporary path no longer exists, so this returns true;
         // after a failure it tries to remove the partial output.
         var temporaryDeleted = DeleteTemporary(temporaryPath);
         // The lease is completed when committed, when the temporary file was deleted or never
         // assigned, or when it is otherwise absent; otherwise it stays open so the leftover file
         // remains recorded.
         if (recovery is not null && (committed || temporaryDeleted || temporaryPath is null || !File.Exists(temporaryPath)))
            _recoveryJournal.Complete(recovery);
         // Only directories created by this call are candidates, and only empty ones are removed.
         if (!committed) DeleteCreatedEmptyDirectories(createdDirectories);
      }
   }

   /// <summary>
   /// The header and the total file length are checked before any directory, lease or key exists,
   /// so a malformed container fails without side effects.
   /// </summary>
   public async Task DecryptFileAsync(
      string sourcePath,
      string destinationPath,
      ReadOnlyMemory<char> password,
      IProgress<EncryptionProgress>? progress = null,
      CancellationToken cancellationToken = default,
      IProcessingPause? pause = null)
   {
      var paths = ValidatePaths(sourcePath, destinationPath, expectEncryptedSource: true);
      await using var input = OpenInput(paths.Source);
      // Gives a format error for short files instead of a truncation error from the exact read.
      if (input.Length < PencHeader.Size)
         throw new PencFormatException("The encrypted file is shorter than the PENC header.");
      var headerBytes = new byte[PencHeader.Size];
      await ReadExactlyAsync(input, headerBytes, cancellationToken);
      var header = PencHeader.Parse(headerBytes);
      // A mismatch means the container was cut short or extended relative to what its header
      // describes.
      if (input.Length != header.ExpectedContainerLength())
         throw new PencFormatException("The encrypted file length does not match its authenticated structure.");

      var createdDirectories = EnsureDestinationDirectory(paths.Destination);
      RecoveryLease? recovery = null;
      string? temporaryPath = null;
      var committed = false;
      byte[]? key = null;
      try
      {
         recovery = _recoveryJournal.Begin(RecoveryOperationKind.Decryption, paths.Destination);
         temporaryPath = recovery.TemporaryPath;
         if (pause is not null) await pause.WaitWhilePausedAsync(cancellationToken);
         key = await Argon2KeyDeriver.DeriveAsync(password, header.Salt, header.Kdf, cancellationToken);
         await using (var output = OpenTemporary(temporaryPath))
         {
            _recoveryJournal.MarkTemporaryCreated(recovery, output);
            // Plaintext reaches the temporary file chunk by chunk before the final record is
            // checked; if anything later fails, the finally block deletes that file and nothing is
            // published.
            await DecryptContentsAsync(input, output, paths.Source, header, key, progress, cancellationToken, pause);
            await output.FlushAsync(cancellationToken);
            output.Flush(flushToDisk: true); // Ensure durability before publish.
         }
         cancellationToken.ThrowIfCancellationRequested();
         Commit(temporaryPath, paths.Destination);
         committed = true;
      }
      finally
      {
         if (key is not null) CryptographicOperations.ZeroMemory(key);
         var temporaryDeleted = DeleteTemporary(temporaryPath);
         if (recovery is not null && (committed || temporaryDeleted || temporaryPath is null || !File.Exists(temporaryPath)))
            _recoveryJournal.Complete(recovery);
         if (!committed) DeleteCreatedEmptyDirectories(createdDirectories);
      }
   }

   /// <summary>
   /// Throws PencAuthenticationException or PencFormatException for a bad container and IOException
   /// for differing content; it creates no files or directories.
   /// </summary>
   public async Task VerifyFileAsync(
      string encryptedPath,
      string plaintextPath,
      ReadOnlyMemory<char> password,
      CancellationToken cancellationToken = default,
      IProcessingPause? pause = null)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(encryptedPath);
      ArgumentException.ThrowIfNullOrWhiteSpace(plaintextPath);
      var encrypted = Path.GetFullPath(encryptedPath);
      var plaintext = Path.GetFullPath(plaintextPath);
      if (!File.Exists(encrypted)) throw new FileNotFoundException("The encrypted file was not found.", encrypted);
      if (!File.Exists(plaintext)) throw new FileNotFoundException("The plaintext file was not found.", plaintext);
      PathSafety.RejectReparsePointsInExistingPath(encrypted);
      PathSafety.RejectReparsePointsInExistingPath(plaintext);

      await using var input = OpenInput(encrypted);
      if (input.Length < PencHeader.Size)
         throw new PencFormatException("The encrypted file is shorter than the PENC header.");
      var headerBytes = new byte[PencHeader.Size];
      await ReadExactlyAsync(input, headerBytes, cancellationToken);
      var header = PencHeader.Parse(headerBytes);
      if (input.Length != header.ExpectedContainerLength())
         throw new PencFormatException("The encrypted file length does not match its authenticated structure.");
      await using var expected = OpenInput(plaintext);
      // The length is compared before the key is derived, so a size difference fails without
      // running the KDF.
      if (expected.Length != header.OriginalLength)
         throw new IOException("Verification failed because the plaintext length does not match the authenticated length.");
      byte[]? key = null;
      try
      {
         if (pause is not null) await pause.WaitWhilePausedAsync(cancellationToken);
         key = await Argon2KeyDeriver.DeriveAsync(password, header.Salt, header.Kdf, cancellationToken);
         await VerifyContentsAsync(input, expected, header, key, cancellationToken, pause);
      }
      catch (PencContentMismatchException exception)
      {
         // The mismatch is reported as an IOException carrying the same message; authentication
         // and format errors pass through with their own types.
         throw new IOException(exception.Message);
      }
      finally
      {
         if (key is not null) CryptographicOperations.ZeroMemory(key);
      }
   }

   /// <summary>
   /// Decrypts every chunk and the final record only to check their tags; plaintext is zeroed per
   /// chunk and never written anywhere.
   /// </summary>
   public async Task AuthenticateFileAsync(
      string encryptedPath,
      ReadOnlyMemory<char> password,
      IProgress<EncryptionProgress>? progress = null,
      CancellationToken cancellationToken = default,
      IProcessingPause? pause = null)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(encryptedPath);
      var encrypted = Path.GetFullPath(encryptedPath);
      PathSafety.RejectReparsePointsInExistingPath(encrypted);
      await using var input = OpenInput(encrypted);
      // Leaves the stream positioned just after the header, where AuthenticateContentsAsync
      // expects the first chunk record.
      var header = await ReadValidatedHeaderAsync(input, cancellationToken);
      byte[]? key = null;
      try
      {
         if (pause is not null) await pause.WaitWhilePausedAsync(cancellationToken);
         key = await Argon2KeyDeriver.DeriveAsync(password, header.Salt, header.Kdf, cancellationToken);
         await AuthenticateContentsAsync(input, encrypted, header, key, progress, cancellationToken, pause);
      }
      finally
      {
         if (key is not null) CryptographicOperations.ZeroMemory(key);
      }
   }

   /// <summary>
   /// Returns false only when the encrypted file authenticates but its content or length differs
   /// from the plaintext file; a wrong password or damaged container still throws.
   /// </summary>
   public async Task<bool> CompareAuthenticatedFileAsync(
      string encryptedPath,
      string plaintextPath,
      ReadOnlyMemory<char> password,
      IProgress<EncryptionProgress>? progress = null,
      CancellationToken cancellationToken = default,
      IProcessingPause? pause = null)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(encryptedPath);
      ArgumentException.ThrowIfNullOrWhiteSpace(plaintextPath);
      var encrypted = Path.GetFullPath(encryptedPath);
      var plaintext = Path.GetFullPath(plaintextPath);
      PathSafety.RejectReparsePointsInExistingPath(encrypted);
      PathSafety.RejectReparsePointsInExistingPath(plaintext);
      await using var input = OpenInput(encrypted);
      var header = await ReadValidatedHeaderAsync(input, cancellationToken);
      await using var expected = OpenInput(plaintext);
      // On a length difference the whole encrypted file is still authenticated, through a second
      // open and a second key derivation, so false never hides an unreadable container.
      if (expected.Length != header.OriginalLength)
      {
         await AuthenticateFileAsync(encrypted, password, progress, cancellationToken, pause);
         return false;
      }
      byte[]? key = null;
      try
      {
         if (pause is not null) await pause.WaitWhilePausedAsync(cancellationToken);
         key = await Argon2KeyDeriver.DeriveAsync(password, header.Salt, header.Kdf, cancellationToken);
         // Passes progress and the encrypted path so the comparison reports progress per chunk.
         await VerifyContentsAsync(input, expected, header, key, cancellationToken, pause, progress, encrypted);
         return true;
      }
      catch (PencContentMismatchException)
      {
         // Every chunk and the final record have already been authenticated when this exception is
         // raised, so false means authentic but different.
         return false;
      }
      finally
      {
         if (key is not null) CryptographicOperations.ZeroMemory(key);
      }
   }

   /// <summary>
   /// Performs the same three checks that DecryptFileAsync and VerifyFileAsync perform inline:
   /// minimum size, header parse, and the total length derived from the header.
   /// </summary>
   private static async Task<PencHeader> ReadValidatedHeaderAsync(FileStream input, CancellationToken cancellationToken)
   {
      if (input.Length < PencHeader.Size)
         throw new PencFormatException("The encrypted file is shorter than the PENC header.");
      var headerBytes = new byte[PencHeader.Size];
      await ReadExactlyAsync(input, headerBytes, cancellationToken);
      var header = PencHeader.Parse(headerBytes);
      if (input.Length != header.ExpectedContainerLength())
         throw new PencFormatException("The encrypted file length does not match its authenticated structure.");
      return header;
   }

   /// <summary>
   /// With chunk size 4 and original length 10 it writes chunks of 4, 4 and 2 bytes with indexes 0
   /// to 2, then a final record with count 3; an empty source writes no chunks and a final record
   /// with count 0.
   /// </summary>
   private static async Task EncryptContentsAsync(
      Stream input,
      Stream output,
      string sourcePath,
      PencHeader header,
      byte[] key,
      IProgress<EncryptionProgress>? progress,
      CancellationToken cancellationToken,
      IProcessingPause? pause)
   {
      // Rented arrays may be longer than ChunkSize, so every use below is sliced to the current
      // chunk length.
      var plaintextBuffer = ArrayPool<byte>.Shared.Rent(header.ChunkSize);
      var ciphertextBuffer = ArrayPool<byte>.Shared.Rent(header.ChunkSize);
      try
      {
         using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
         long processed = 0;
         ulong chunkIndex = 0;
         while (processed < header.OriginalLength)
         {
            if (pause is not null) await pause.WaitWhilePausedAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Never above ChunkSize, so the cast to int cannot lose data; the last chunk takes
            // whatever remains.
            var wanted = (int)Math.Min(header.ChunkSize, header.OriginalLength - processed);
            await ReadExactlyAsync(input, plaintextBuffer.AsMemory(0, wanted), cancellationToken);
            var tag = new byte[PencHeader.TagSize];
            // The nonce comes from the chunk index and the AAD from the index and length; readers
            // rebuild both from their own counter and the checked length, so a moved or resized
            // chunk fails its tag.
            aes.Encrypt(
               header.CreateNonce(chunkIndex),
               plaintextBuffer.AsSpan(0, wanted),
               ciphertextBuffer.AsSpan(0, wanted),
               tag,
               header.CreateChunkAad(chunkIndex, wanted));
            // Each chunk record is the 4-byte little-endian plaintext length, the ciphertext of
            // the same length, then the tag, which is the order every reader expects.
            var length = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(length, checked((uint)wanted));
            await output.WriteAsync(length, cancellationToken);
            await output.WriteAsync(ciphertextBuffer.AsMemory(0, wanted), cancellationToken);
            await output.WriteAsync(tag, cancellationToken);
            processed += wanted;
            chunkIndex++;
            progress?.Report(new EncryptionProgress(sourcePath, processed, header.OriginalLength));
         }
         // Written after the loop, so the record carries the number of chunks actually produced.
         await WriteFinalRecordAsync(output, header, aes, chunkIndex, cancellationToken);
         progress?.Report(new EncryptionProgress(sourcePath, header.OriginalLength, header.OriginalLength));
      }
      finally
      {
         // Only the plaintext buffer is zeroed; the ciphertext buffer holds nothing the output
         // file does not already contain.
         CryptographicOperations.ZeroMemory(plaintextBuffer.AsSpan(0, header.ChunkSize));
         ArrayPool<byte>.Shared.Return(plaintextBuffer);
         ArrayPool<byte>.Shared.Return(ciphertextBuffer);
      }
   }

   /// <summary>
   /// Runs ChunkCount times from the header, requires each stored length to equal what encryption
   /// would have produced at that offset, and writes plaintext only after that chunk's tag
   /// verifies.
   /// </summary>
   private static async Task DecryptContentsAsync(
      Stream input,
      Stream output,
      string sourcePath,
      PencHeader header,
      byte[] key,
      IProgress<EncryptionProgress>? progress,
      CancellationToken cancellationToken,
      IProcessingPause? pause)
   {
      var ciphertextBuffer = ArrayPool<byte>.Shared.Rent(header.ChunkSize);
      var plaintextBuffer = ArrayPool<byte>.Shared.Rent(header.ChunkSize);
      try
      {
         using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
         long processed = 0;
         ulong index = 0;
         while (index < header.ChunkCount)
         {
            if (pause is not null) await pause.WaitWhilePausedAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var lengthBytes = new byte[4];
            await ReadExactlyAsync(input, lengthBytes, cancellationToken);
            // A stored length above int.MaxValue throws OverflowException here; any other wrong
            // value is caught by the comparison that follows.
            var length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(lengthBytes));
            // With chunk size 4 and original length 10, after 8 processed bytes this yields min(4,
            // 2) = 2 for the third chunk.
            var expected = (int)Math.Min(header.ChunkSize, header.OriginalLength - processed);
            if (length != expected) throw new PencFormatException("An encrypted chunk length is invalid.");
            await ReadExactlyAsync(input, ciphertextBuffer.AsMemory(0, length), cancellationToken);
            var tag = new byte[PencHeader.TagSize];
            await ReadExactlyAsync(input, tag, cancellationToken);
            try
            {
               // A wrong password usually fails here at chunk 0; for an empty file, which has no
               // chunks, it fails at the final record instead.
               aes.Decrypt(header.CreateNonce(index), ciphertextBuffer.AsSpan(0, length), tag, plaintextBuffer.AsSpan(0, length), header.CreateChunkAad(index, length));
            }
            catch (AuthenticationTagMismatchException exception)
            {
               throw new PencAuthenticationException("The password is wrong or the encrypted file was altered.", exception);
            }
            await output.WriteAsync(plaintextBuffer.AsMemory(0, length), cancellationToken);
            // The plaintext is cleared as soon as it has been written, so at most one chunk is
            // held in memory at a time.
            CryptographicOperations.ZeroMemory(plaintextBuffer.AsSpan(0, length));
            processed += length;
            progress?.Report(new EncryptionProgress(sourcePath, processed, header.OriginalLength));
            index++;
         }
         // Confirms the stored chunk count and length match the header and that the final tag
         // verifies under the same key.
         await VerifyFinalRecordAsync(input, header, aes, cancellationToken);
         // The length check against the header should already prevent this case; this confirms the
         // read ended exactly at the end of the file.
         if (input.Position != input.Length) throw new PencFormatException("Unexpected data follows the final authentication record.");
         progress?.Report(new EncryptionProgress(sourcePath, header.OriginalLength, header.OriginalLength));
      }
      finally
      {
         CryptographicOperations.ZeroMemory(plaintextBuffer.AsSpan(0, header.ChunkSize));
         ArrayPool<byte>.Shared.Return(ciphertextBuffer);
         ArrayPool<byte>.Shared.Return(plaintextBuffer);
      }
   }

   /// <summary>
   /// Decrypts each chunk and compares it with the same-length slice of the expected stream, read
   /// in lockstep; a difference is only noted, so every tag and the final record are checked before
   /// any mismatch is reported.
   /// </summary>
   private static async Task VerifyContentsAsync(
      Stream input,
      Stream expected,
      PencHeader header,
      byte[] key,
      CancellationToken cancellationToken,
      IProcessingPause? pause,
      IProgress<EncryptionProgress>? progress = null,
      string sourcePath = "")
   {
      var ciphertextBuffer = ArrayPool<byte>.Shared.Rent(header.ChunkSize);
      var plaintextBuffer = ArrayPool<byte>.Shared.Rent(header.ChunkSize);
      var comparisonBuffer = ArrayPool<byte>.Shared.Rent(header.ChunkSize);
      try
      {
         using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
         long processed = 0;
         var identical = true;
         ulong index = 0;
         while (index < header.ChunkCount)
         {
            if (pause is not null) await pause.WaitWhilePausedAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var lengthBytes = new byte[4];
            await ReadExactlyAsync(input, lengthBytes, cancellationToken);
            var length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(lengthBytes));
            var expectedLength = (int)Math.Min(header.ChunkSize, header.OriginalLength - processed);
            if (length != expectedLength) throw new PencFormatException("An encrypted chunk length is invalid.");
            await ReadExactlyAsync(input, ciphertextBuffer.AsMemory(0, length), cancellationToken);
            var tag = new byte[PencHeader.TagSize];
            await ReadExactlyAsync(input, tag, cancellationToken);
            try
            {
               aes.Decrypt(header.CreateNonce(index), ciphertextBuffer.AsSpan(0, length), tag, plaintextBuffer.AsSpan(0, length), header.CreateChunkAad(index, length));
            }
            catch (AuthenticationTagMismatchException exception)
            {
               throw new PencAuthenticationException("Verification failed: wrong password or altered encrypted file.", exception);
            }
            await ReadExactlyAsync(expected, comparisonBuffer.AsMemory(0, length), cancellationToken);
            // FixedTimeEquals compares whole slices without stopping at the first difference, and
            // the &= keeps a single false for the rest of the loop.
            identical &= CryptographicOperations.FixedTimeEquals(plaintextBuffer.AsSpan(0, length), comparisonBuffer.AsSpan(0, length));
            CryptographicOperations.ZeroMemory(plaintextBuffer.AsSpan(0, length));
            CryptographicOperations.ZeroMemory(comparisonBuffer.AsSpan(0, length));
            processed += length;
            progress?.Report(new EncryptionProgress(sourcePath, processed, header.OriginalLength));
            index++;
         }
         await VerifyFinalRecordAsync(input, header, aes, cancellationToken);
         // Both streams must be consumed exactly; callers already matched the expected length to
         // OriginalLength, so this mainly guards the encrypted side.
         if (input.Position != input.Length || expected.Position != expected.Length)
            throw new PencFormatException("Verification found unexpected trailing data.");
         // Raised last, after authentication succeeded, so a wrong password is never reported as a
         // content difference.
         if (!identical)
            throw new PencContentMismatchException("Verification failed because the authenticated plaintext differs from the expected file.");
      }
      finally
      {
         CryptographicOperations.ZeroMemory(plaintextBuffer.AsSpan(0, header.ChunkSize));
         CryptographicOperations.ZeroMemory(comparisonBuffer.AsSpan(0, header.ChunkSize));
         ArrayPool<byte>.Shared.Return(ciphertextBuffer);
         ArrayPool<byte>.Shared.Return(plaintextBuffer);
         ArrayPool<byte>.Shared.Return(comparisonBuffer);
      }
   }

   /// <summary>
   /// Follows the same chunk and final-record checks as DecryptContentsAsync, but discards each
   /// plaintext chunk after zeroing it.
   /// </summary>
   private static async Task AuthenticateContentsAsync(
      Stream input,
      string sourcePath,
      PencHeader header,
      byte[] key,
      IProgress<EncryptionProgress>? progress,
      CancellationToken cancellationToken,
      IProcessingPause? pause)
   {
      var ciphertextBuffer = ArrayPool<byte>.Shared.Rent(header.ChunkSize);
      var plaintextBuffer = ArrayPool<byte>.Shared.Rent(header.ChunkSize);
      try
      {
         using var aes = new AesGcm(key, AesGcm.TagByteSizes.MaxSize);
         long processed = 0;
         ulong index = 0;
         while (index < header.ChunkCount)
         {
            if (pause is not null) await pause.WaitWhilePausedAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var lengthBytes = new byte[4];
            await ReadExactlyAsync(input, lengthBytes, cancellationToken);
            var length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(lengthBytes));
            var expectedLength = (int)Math.Min(header.ChunkSize, header.OriginalLength - processed);
            if (length != expectedLength) throw new PencFormatException("An encrypted chunk length is invalid.");
            await ReadExactlyAsync(input, ciphertextBuffer.AsMemory(0, length), cancellationToken);
            var tag = new byte[PencHeader.TagSize];
            await ReadExactlyAsync(input, tag, cancellationToken);
            try
            {
               aes.Decrypt(header.CreateNonce(index), ciphertextBuffer.AsSpan(0, length), tag, plaintextBuffer.AsSpan(0, length), header.CreateChunkAad(index, length));
            }
            catch (AuthenticationTagMismatchException exception)
            {
               throw new PencAuthenticationException("The password is wrong or the encrypted file was altered.", exception);
            }
            CryptographicOperations.ZeroMemory(plaintextBuffer.AsSpan(0, length));
            processed += length;
            progress?.Report(new EncryptionProgress(sourcePath, processed, header.OriginalLength));
            index++;
         }
         await VerifyFinalRecordAsync(input, header, aes, cancellationToken);
         if (input.Position != input.Length) throw new PencFormatException("Unexpected data follows the final authentication record.");
         progress?.Report(new EncryptionProgress(sourcePath, header.OriginalLength, header.OriginalLength));
      }
      finally
      {
         CryptographicOperations.ZeroMemory(plaintextBuffer.AsSpan(0, header.ChunkSize));
         ArrayPool<byte>.Shared.Return(ciphertextBuffer);
         ArrayPool<byte>.Shared.Return(plaintextBuffer);
      }
   }

   /// <summary>
   /// GCM over empty plaintext yields only a tag over the final AAD built from the chunk count, and
   /// nonce index ulong.MaxValue keeps it apart from every chunk nonce in practice.
   /// </summary>
   private static async Task WriteFinalRecordAsync(Stream output, PencHeader header, AesGcm aes, ulong chunkCount, CancellationToken cancellationToken)
   {
      var tag = new byte[PencHeader.TagSize];
      aes.Encrypt(
         header.CreateNonce(ulong.MaxValue),
         ReadOnlySpan<byte>.Empty,
         Span<byte>.Empty,
         tag,
         header.CreateFinalAad(chunkCount));
      // The reader takes 36 bytes: magic in bytes 0 to 3, count in 4 to 11, original length in 12
      // to 19, and the tag in 20 to 35.
      await output.WriteAsync(PencHeader.FinalMagic.ToArray(), cancellationToken);
      var count = new byte[16];
      BinaryPrimitives.WriteUInt64LittleEndian(count, chunkCount);
      BinaryPrimitives.WriteUInt64LittleEndian(count.AsSpan(8), checked((ulong)header.OriginalLength));
      await output.WriteAsync(count, cancellationToken);
      await output.WriteAsync(tag, cancellationToken);
   }

   /// <summary>
   /// The plain count and length fields are first matched against the header, and then the tag is
   /// checked with the final AAD rebuilt from the stored count.
   /// </summary>
   private static async Task VerifyFinalRecordAsync(Stream input, PencHeader header, AesGcm aes, CancellationToken cancellationToken)
   {
      var final = new byte[36];
      await ReadExactlyAsync(input, final, cancellationToken);
      if (!final.AsSpan(0, 4).SequenceEqual(PencHeader.FinalMagic))
         throw new PencFormatException("The final authentication record is missing.");
      var count = BinaryPrimitives.ReadUInt64LittleEndian(final.AsSpan(4));
      var length = BinaryPrimitives.ReadUInt64LittleEndian(final.AsSpan(12));
      // A stored length above long.MaxValue turns negative when cast and so fails this comparison
      // as well.
      if (count != header.ChunkCount || (long)length != header.OriginalLength)
         throw new PencFormatException("The final chunk count or original length is invalid.");
      try
      {
         aes.Decrypt(
            header.CreateNonce(ulong.MaxValue),
            ReadOnlySpan<byte>.Empty,
            final.AsSpan(20, 16),
            Span<byte>.Empty,
            header.CreateFinalAad(count));
      }
      catch (AuthenticationTagMismatchException exception)
      {
         throw new PencAuthenticationException("The password is wrong or the encrypted file was altered.", exception);
      }
   }

   /// <summary>
   /// Returns full paths; the source must exist, the destination must not, the two must differ
   /// ignoring case, and only decryption requires the .penc extension on the source.
   /// </summary>
   private static (string Source, string Destination) ValidatePaths(string sourcePath, string destinationPath, bool expectEncryptedSource)
   {
      ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
      ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
      var source = Path.GetFullPath(sourcePath);
      var destination = Path.GetFullPath(destinationPath);
      if (!File.Exists(source)) throw new FileNotFoundException("The source file was not found.", source);
      PathSafety.RejectReparsePointsInExistingPath(source);
      // Only the destination's parent is checked here, because the destination itself must not
      // exist yet.
      PathSafety.RejectReparsePointsInExistingPath(Path.GetDirectoryName(destination) ?? destination);
      if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
         throw new IOException("Source and destination must be different files.");
      // Do not follow or overwrite an existing output object. The final rename is
      // also performed without replacing an existing destination.
      if (File.Exists(destination) || Directory.Exists(destination))
         throw new IOException("The destination already exists: " + destination);
      if (expectEncryptedSource && !source.EndsWith(PencConstants.EncryptedExtension, StringComparison.OrdinalIgnoreCase))
         throw new PencFormatException("Encrypted source files must use the .penc extension.");
      if (Path.GetDirectoryName(destination) is null) throw new IOException("Destination has no parent directory.");
      return (source, destination);
   }

   /// <summary>
   /// FileShare.Read still lets other readers open the file but refuses writers while it is open,
   /// so the length used for the header stays stable during the operation.
   /// </summary>
   private static FileStream OpenInput(string path) => new(
      path,
      new FileStreamOptions
      {
         Mode = FileMode.Open,
         Access = FileAccess.Read,
         Share = FileShare.Read,
         BufferSize = 128 * 1024,
         Options = FileOptions.SequentialScan | FileOptions.Asynchronous
      });

   /// <summary>
   /// CreateNew throws if the path already exists, so a leftover temporary file is never reused or
   /// truncated, and Share.None keeps others out while it is written.
   /// </summary>
   private static FileStream OpenTemporary(string path) => new(
      path,
      new FileStreamOptions
      {
         Mode = FileMode.CreateNew,
         Access = FileAccess.Write,
         Share = FileShare.None,
         BufferSize = 128 * 1024,
         Options = FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous
      });

   /// <summary>
   /// Creates missing parent directories without following a symbolic link or
   /// filesystem junction in any part of the destination path.
   /// </summary>
   private static IReadOnlyList<string> EnsureDestinationDirectory(string destination)
   {
      // The parent is checked for reparse points before anything is created beneath it.
      var parent = Path.GetDirectoryName(destination) ?? throw new IOException("Destination has no parent directory.");
      PathSafety.RejectReparsePointsInExistingPath(parent);
      // An existing parent yields an empty list, so a failed run has no directories to remove.
      if (Directory.Exists(parent)) return Array.Empty<string>();

      var missing = new List<string>();
      var current = parent;
      // Walks upward collecting missing ancestors deepest first; for destination C:\a\b\c\f.penc
      // with only C:\a present, missing becomes [C:\a\b\c, C:\a\b] and current ends at C:\a.
      while (!Directory.Exists(current))
      {
         missing.Add(current);
         current = Path.GetDirectoryName(current) ?? throw new IOException("Destination directory has no existing ancestor.");
      }
      // The nearest existing ancestor is checked too, since the new directories will be created
      // inside it.
      PathSafety.RejectReparsePointsInExistingPath(current);

      var created = new List<string>();
      // Creates shallowest first, C:\a\b then C:\a\b\c, and skips any that appeared meanwhile so
      // they are not recorded as created here.
      for (var index = missing.Count - 1; index >= 0; index--)
      {
         if (Directory.Exists(missing[index])) continue;
         Directory.CreateDirectory(missing[index]);
         created.Add(missing[index]);
      }
      // Reversed to deepest first, so the cleanup removes a child before trying its parent.
      created.Reverse();
      return created;
   }

   /// <summary>
   /// Goes through the list in the given deepest-first order; a parent stays whenever its child
   /// could not be removed or it holds other entries.
   /// </summary>
   private static void DeleteCreatedEmptyDirectories(IReadOnlyList<string> directories)
   {
      foreach (var directory in directories)
      {
         try
         {
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
               Directory.Delete(directory, recursive: false);
         }
         catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
         {
            // Another concurrent writer may already own or remove the directory.
         }
      }
   }

   /// <summary>
   /// The parent is checked again immediately before the move, because it could have changed since
   /// ValidatePaths ran.
   /// </summary>
   private static void Commit(string temporaryPath, string destinationPath)
   {
      PathSafety.RejectReparsePointsInExistingPath(Path.GetDirectoryName(destinationPath) ?? destinationPath);
      File.Move(temporaryPath, destinationPath, overwrite: false);
   }

   /// <summary>
   /// Returns true only when the file is known to be absent, with a null path counting as absent;
   /// IO and access errors give false, which keeps the caller's lease open.
   /// </summary>
   private static bool DeleteTemporary(string? path)
   {
      if (path is null) return true;
      try
      {
         if (File.Exists(path)) File.Delete(path);
         return !File.Exists(path);
      }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
      return false;
   }

   /// <summary>
   /// Stream.ReadExactlyAsync throws EndOfStreamException when the stream ends before the buffer is
   /// full; that is rethrown as a PencFormatException.
   /// </summary>
   private static async Task ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
   {
      try
      {
         await stream.ReadExactlyAsync(buffer, cancellationToken);
      }
      catch (EndOfStreamException exception)
      {
         throw new PencFormatException("The encrypted file is truncated: " + exception.Message);
      }
   }
}

/// <summary>Progress of one file, and of the files of a larger job when it has several.</summary>
public sealed record EncryptionProgress(
   string CurrentFile,
   long FileBytesProcessed,
   long FileLength,
   int FilesCompleted = 0,
   int TotalFiles = 1);

/// <summary>Encrypts, decrypts and verifies single files.</summary>
public interface IFileEncryptionService
{
   /// <summary>
   /// The implementation refuses an existing destination, writes through a temporary file, and
   /// publishes only after the whole container has been written and flushed.
   /// </summary>
   Task EncryptFileAsync(
      string sourcePath,
      string destinationPath,
      ReadOnlyMemory<char> password,
      IProgress<EncryptionProgress>? progress = null,
      CancellationToken cancellationToken = default,
      IProcessingPause? pause = null);

   /// <summary>
   /// The implementation checks the container length before deriving a key and publishes only after
   /// every chunk and the final record have authenticated.
   /// </summary>
   Task DecryptFileAsync(
      string sourcePath,
      string destinationPath,
      ReadOnlyMemory<char> password,
      IProgress<EncryptionProgress>? progress = null,
      CancellationToken cancellationToken = default,
      IProcessingPause? pause = null);

   /// <summary>Throws unless the encrypted file authenticates and holds exactly the plaintext file's bytes.</summary>
   Task VerifyFileAsync(
      string encryptedPath,
      string plaintextPath,
      ReadOnlyMemory<char> password,
      CancellationToken cancellationToken = default,
      IProcessingPause? pause = null);
}
