/*
 * Named capabilities a product license can cover, from encrypting new files to accessing
 * processing logs.
 */
namespace PowerEncrypterPro.Licensing;

public enum LicensedCapability
{
    EncryptNewFiles,
    DecryptExistingFiles,
    AuthenticateEncryptedFiles,
    CompareEncryptedFiles,
    RemoveVerifiedRedundantCopies,
    ReviewRecoveryRecords,
    RetainOrRemovePartialFiles,
    AccessProcessingLogs
}
