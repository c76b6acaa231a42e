/*
 * Declares what callers use to move large files between disk and Oracle BLOB storage: connection
 * data, a size threshold in megabytes, storing a file with duplicate detection, finding an
 * existing match, copying a blob back to disk, and measuring blob and file sizes.
 */
using System.Data.OracleClient;
 

namespace BelteVio
{
    public interface IProcessLargeZalsalinFiles
    {
        void SetConnectData(string server, string schemaUsername, string schemaPassword);
        void SetSizeThreshold(int sizeInMegaBytes);
        double WriteFileToBlob(string fileNameAndPath,  string mmDescription, string text, string username, double rawTypeId, double languageId);
        double FindaMatchingRawId(string fileNameAndPath, string mmDescription, string text, string username, double rawTypeId, double languageId);
        double FindaMatchingRawIdFromBlob(string mmDescription, string text, string username, double rawTypeId, double origRawId, double languageId);
        long WriteBlobToFile(string fileNameAndPath, double raw_id);
        long GetBlobSize(double raw_id);
        long GetFileSize(string fileNameAndPath);

        /// <summary>
        /// Unlike InsertMMBlobRecord, this member works inside a connection and transaction the
        /// caller already holds and leaves committing to that caller.
        /// </summary>
        long InsMMBlobRecord(string fileNameAndPath, double rawId, OracleConnection conn, OracleTransaction transaction);

        long InsertMMBlobRecord(string fileNameAndPath, double rawId);
    }
}
