/*
 * Checks LargeFileProcessor against a live MariaDB. The processor works through the Oracle-style
 * classes, while the checks read the tables mm, raw_text, raw_material and mm_blob directly over
 * MySqlConnector. Each test makes a new 1,200,000-byte random temp file and a GUID description, so
 * rows left by earlier runs cannot match. NewRecord builds a bare record for the methods that only
 * attach a blob to an existing one. Every processor starts with threshold 0; the last test shows
 * threshold 2 makes the same file be refused with 0.
 */
using System;
using System.Data.OracleClient;
using System.IO;
using MySqlConnector;
using Xunit;

namespace BelteVio.Tests
{
    // Runs against the database that stubs/start-mariadb creates.
    public class LargeFileProcessorTests
    {
        /// <summary>
        /// The same server, database and credentials as the processor's "localhost/beltevio",
        /// written in MySqlConnector's form.
        /// </summary>
        private const string ConnectionString = "Server=localhost;Database=beltevio;User ID=beltevio;Password=beltevio";
        /// <summary>
        /// 1000 characters; the first test expects them stored as two raw_text rows, so the
        /// processor splits text this long.
        /// </summary>
        private static readonly string LongText = new string('t', 1000);
        private static readonly Random random = new Random();

        private static LargeFileProcessor NewProcessor()
        {
            LargeFileProcessor processor = new LargeFileProcessor();
            processor.SetConnectData("localhost/beltevio", "beltevio", "beltevio");
            processor.SetSizeThreshold(0);
            return processor;
        }

        // Above 1 MB, so that the copies and comparisons take more than one buffer.
        private static string NewFile(string extension = ".dat")
        {
            // This byte count is the size the size assertions below expect.
            byte[] bytes = new byte[1200000];
            random.NextBytes(bytes);
            // A GUID name keeps files apart between tests and runs; passing "" as the extension
            // gives a file with none.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private static string NewDescription()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Each call opens its own connection, so it sees only committed data. Both parameters are
        /// always bound, whether or not the SQL uses them, which is why NewRecord passes 0 as
        /// filler. ExecuteScalar gives the first column of the first row.
        /// </summary>
        private static object Query(string sql, double rawId, string description = null)
        {
            using (MySqlConnection conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("rawId", rawId);
                cmd.Parameters.AddWithValue("description", description);
                return cmd.ExecuteScalar();
            }
        }

        private static byte[] Blob(double rawId)
        {
            // A record without a blob row gives null here.
            return (byte[])Query("SELECT mm_blob FROM mm_blob WHERE raw_id = @rawId", rawId);
        }

        // A record of raw type 1 with no text and no blob, as the host application keeps them.
        private static double NewRecord(string description)
        {
            // Draws the id from the same sequence the processor uses, so a hand-made record never
            // collides with a stored one.
            double rawId = Convert.ToDouble(Query("SELECT NEXTVAL(seq_raw_material)", 0));
            Query("INSERT INTO raw_material (raw_id, raw_type_id) VALUES (@rawId, 1)", rawId);
            Query("INSERT INTO mm (raw_id, mm_description) VALUES (@rawId, @description)", rawId, description);
            return rawId;
        }

        [Fact]
        public void WriteFileToBlobStoresTheFile()
        {
            string file = NewFile(".pdf");
            string description = NewDescription();

            double rawId = NewProcessor().WriteFileToBlob(file, description, LongText, "tester", 1, 1);

            Assert.True(rawId > 0);
            Assert.Equal(description, Query("SELECT mm_description FROM mm WHERE raw_id = @rawId", rawId));
            // The extension is expected uppercase and without its dot: ".pdf" is stored as "PDF".
            Assert.Equal("PDF", Query("SELECT file_extension FROM mm WHERE raw_id = @rawId", rawId));
            // COUNT(*) comes back as a long, hence 2L rather than 2.
            Assert.Equal(2L, Query("SELECT COUNT(*) FROM raw_text WHERE raw_id = @rawId", rawId));
            // Joining the pieces in raw_seq_no order must give the original text back.
            Assert.Equal(LongText, Query("SELECT GROUP_CONCAT(text ORDER BY raw_seq_no SEPARATOR '') FROM raw_text WHERE raw_id = @rawId", rawId));
            Assert.Equal(File.ReadAllBytes(file), Blob(rawId));
        }

        [Fact]
        public void FindaMatchingRawIdFindsTheStoredFile()
        {
            LargeFileProcessor processor = NewProcessor();
            string file = NewFile();
            string description = NewDescription();
            double rawId = processor.WriteFileToBlob(file, description, LongText, "tester", 1, 1);

            Assert.Equal(rawId, processor.FindaMatchingRawId(file, description, LongText, "tester", 1, 1));
        }

        [Fact]
        public void FindaMatchingRawIdFromBlobFindsAnotherRecordWithTheSameBlob()
        {
            LargeFileProcessor processor = NewProcessor();
            string file = NewFile();
            string description = NewDescription();
            double rawId = processor.WriteFileToBlob(file, description, "", "tester", 1, 1);
            double otherRawId = NewRecord(description);
            // Gives the second record the same bytes, so searching by the first record's blob must
            // find the second one.
            processor.InsertMMBlobRecord(file, otherRawId);

            Assert.Equal(otherRawId, processor.FindaMatchingRawIdFromBlob(description, "", "tester", 1, rawId, 1));
        }

        [Fact]
        public void WriteBlobToFileWritesTheStoredFile()
        {
            LargeFileProcessor processor = NewProcessor();
            string file = NewFile();
            double rawId = processor.WriteFileToBlob(file, NewDescription(), "", "tester", 1, 1);
            string copy = file + ".copy";

            // The return value is the number of bytes written, compared with the source file's
            // length.
            Assert.Equal(new FileInfo(file).Length, processor.WriteBlobToFile(copy, rawId));
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(copy));
        }

        [Fact]
        public void GetBlobSizeAndGetFileSizeReturnTheSizes()
        {
            LargeFileProcessor processor = NewProcessor();
            string file = NewFile();
            double rawId = processor.WriteFileToBlob(file, NewDescription(), "", "tester", 1, 1);

            Assert.Equal(1200000, processor.GetBlobSize(rawId));
            Assert.Equal(1200000, processor.GetFileSize(file));
        }

        [Fact]
        public void InsMMBlobRecordWritesInTheCallersTransaction()
        {
            LargeFileProcessor processor = NewProcessor();
            string file = NewFile();
            double rawId = NewRecord(NewDescription());
            OracleConnection conn = new OracleConnection();
            conn.ConnectionString = "User Id=beltevio;Password=beltevio;Data Source=localhost/beltevio";
            conn.Open();
            OracleTransaction transaction = conn.BeginTransaction();

            // The blob is written on the caller's connection and transaction, so Blob's separate
            // connection only sees it after the Commit below.
            Assert.Equal(1200000, processor.InsMMBlobRecord(file, rawId, conn, transaction));
            Assert.True(processor.okToCommit);
            transaction.Commit();
            conn.Close();
            Assert.Equal(File.ReadAllBytes(file), Blob(rawId));
        }

        [Fact]
        public void InsertMMBlobRecordStoresTheBlobOfARecord()
        {
            string file = NewFile();
            double rawId = NewRecord(NewDescription());

            Assert.Equal(1200000, NewProcessor().InsertMMBlobRecord(file, rawId));
            Assert.Equal(File.ReadAllBytes(file), Blob(rawId));
        }

        [Fact]
        public void StoringMatchesOnlyTheSameTypeDescriptionTextAndBytes()
        {
            LargeFileProcessor processor = NewProcessor();
            string file = NewFile();
            string sameLength = NewFile();
            string description = NewDescription();
            double rawId = processor.WriteFileToBlob(file, description, LongText, "tester", 1, 1);

            // Storing an identical file with the same description, text and arguments gives back
            // the existing id instead of a new record.
            Assert.Equal(rawId, processor.WriteFileToBlob(file, description, LongText, "tester", 1, 1));
            // One extra character of text is enough for no match, reported as 0.
            Assert.Equal(0, processor.FindaMatchingRawId(file, description, LongText + "x", "tester", 1, 1));
            // Changing the fifth argument from 1 to 2 also gives no match.
            Assert.Equal(0, processor.FindaMatchingRawId(file, description, LongText, "tester", 2, 1));

            // The extension is known by now, and the file is stored all the same.
            double otherRawId = processor.WriteFileToBlob(sameLength, description, LongText, "tester", 1, 1);
            // The second file has the same length but different random bytes, so it must get a
            // new, later id and its own blob.
            Assert.True(otherRawId > rawId);
            Assert.Equal(File.ReadAllBytes(sameLength), Blob(otherRawId));
        }

        [Fact]
        public void ErrorPathsReturnZeroOrMinusOne()
        {
            LargeFileProcessor processor = NewProcessor();
            string file = NewFile();
            string missing = file + ".missing";
            double rawId = processor.WriteFileToBlob(file, NewDescription(), "", "tester", 1, 1);

            // A file without an extension gets no mm record; after the success above, nothing of it may stay.
            string noExtension = NewFile("");
            // The file is refused with 0, and the count below shows that no raw_material row was
            // kept after rawId.
            Assert.Equal(0, processor.WriteFileToBlob(noExtension, NewDescription(), LongText, "tester", 1, 1));
            Assert.Equal(0L, Query("SELECT COUNT(*) FROM raw_material WHERE raw_id > @rawId", rawId));

            // A record without a blob yields 0 rather than an exception.
            Assert.Equal(0, processor.WriteBlobToFile(file + ".copy", NewRecord(NewDescription())));
            // A missing file gives -1, which callers can tell apart from the 0 of a refusal.
            Assert.Equal(-1, processor.WriteFileToBlob(missing, NewDescription(), "", "tester", 1, 1));
            Assert.Equal(-1, processor.InsMMBlobRecord(missing, rawId, null, null));

            // With threshold 2 the same 1.2 MB file is refused with 0 by all three methods.
            processor.SetSizeThreshold(2);
            Assert.Equal(0, processor.WriteFileToBlob(file, NewDescription(), "", "tester", 1, 1));
            Assert.Equal(0, processor.InsMMBlobRecord(file, rawId, null, null));
            Assert.Equal(0, processor.WriteBlobToFile(file + ".copy", rawId));
        }
    }
}
