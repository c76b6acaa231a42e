/*
 * Moves files larger than a configurable megabyte threshold into and out of Oracle BLOB columns,
 * and detects when an identical file is already stored. WriteFileToBlob opens one connection and
 * transaction, looks for records with the same raw type, description and text, and compares their
 * blob bytes with the file. If none matches, it writes raw_material, raw_text, mm and mm_blob rows
 * before committing. Long blob copies run on a BackgroundWorker while a modal progress window
 * blocks the caller, and the worker reports back through the shared _bytesProcessed and okToCommit
 * fields before closing the window. SetConnectData must be called before any method that opens a
 * connection.
 */
using System;
using System.IO;
using System.Data.OracleClient;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BelteVio
{
    /// <summary>
    /// Bundles the raw id, file path, open connection and transaction into the single object that
    /// BackgroundWorker.RunWorkerAsync accepts, so the file-to-blob worker can write inside the
    /// caller's transaction.
    /// </summary>
    public class FileToBlobArguments
    {
        private double _rawId;
        private string _fileName = "";
        private OracleConnection _conn;
        private OracleTransaction _transaction;

        public double RawId
        {
            get { return _rawId; }
            set { _rawId = value; }
        }

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public OracleConnection conn
        {
            get { return _conn; }
            set { _conn = value; }
        }

        public OracleTransaction transaction
        {
            get { return _transaction; }
            set { _transaction = value; }
        }
        public FileToBlobArguments(double rawId, string fileName, OracleConnection conn, OracleTransaction transaction )
        {
            _rawId = rawId;
            _fileName = fileName;
            _conn = conn;
            _transaction = transaction;

        }
    }
     
    /// <summary>
    /// ClassInterfaceType.None stops COM interop from generating a class interface, so COM clients
    /// reach this class through the interfaces it implements.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class LargeFileProcessor : IProcessLargeZalsalinFiles
    {
        /// <summary>
        /// Destination path read by workerBlobToFile_DoWork; WriteBlobToFile sets it before
        /// starting the worker.
        /// </summary>
        private string _fileNameAndPath = "";
        private BackgroundWorker _workerBlobToFile;
        private BackgroundWorker _workerFileToBlob;
        private double _rawIdBeingProcessed;
        private string server;
        private string username;
        private string password;
        /// <summary>
        /// Result passed from each worker back to the method that started it: the byte count
        /// copied, 0 when nothing was copied, or -1 after an exception. It is reset to 0 before
        /// each run.
        /// </summary>
        private long _bytesProcessed = 0;
        /// <summary>
        /// Set to true by the file-to-blob worker when every byte of the file reached the blob.
        /// WriteFileToBlob also sets it and reads it in its finally block to choose between commit
        /// and rollback.
        /// </summary>
        public bool okToCommit = false;
        /// <summary>
        /// Progress window of the current run; workers set its total, report each chunk, then close
        /// it and null it.
        /// </summary>
        private ProgressWindow _pw = null;
        /// <summary>
        /// Size threshold in megabytes; files and blobs are handled only when strictly larger. With
        /// the default 20, the limit is 20 * 1024 * 1024 = 20,971,520 bytes.
        /// </summary>
        private int sizeThreshold = 20;

        /// <summary>
        /// Returns the length in bytes of the mm_blob stored for raw_id, using its own connection.
        /// It gives 0 when no connection opens, no row exists or the column is NULL, and -1 on any
        /// exception.
        /// </summary>
        public long GetBlobSize(double raw_id)
        {
             OracleConnection conn = null;
             OracleDataReader reader = null;

            try
            {
                conn = GetConnection();

                if (conn != null)
                {
                    OracleCommand cmd = conn.CreateCommand();
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = "SELECT mm_blob FROM mm_blob WHERE raw_id=:rawId";
                    cmd.Parameters.AddWithValue("rawId", raw_id);
                    reader = cmd.ExecuteReader();
                    if (reader.Read() && !(reader.IsDBNull(0)))
                    {
                        return reader.GetOracleLob(0).Length;
                    }

                }

                return 0;
            }
            catch(Exception ex)
            {
                return -1;
            }
            finally
            {
                // Closing here releases the reader and connection on every path, including the
                // early return from inside the try.
                if (reader != null)
                    reader.Close();
                if (conn != null)
                    conn.Close();
                
            }

             
         }

        /// <summary>
        /// Copies a stored blob to fileNameAndPath on a background worker while a modal progress
        /// window blocks this call. The worker closes the window in its finally block, which lets
        /// ShowDialog return, and only then is _bytesProcessed read: the byte count, 0 when the
        /// blob is missing or at or below the threshold, or -1 on error.
        /// </summary>
        public long WriteBlobToFile(string fileNameAndPath, double raw_id)
        {
            string fileName="";

            _fileNameAndPath = fileNameAndPath;
            _rawIdBeingProcessed = raw_id;
            _bytesProcessed = 0;

            // Takes the text after the last backslash as the window title; with no backslash,
            // LastIndexOf gives -1 and the whole path is used.
            fileName = fileNameAndPath.Substring(fileNameAndPath.LastIndexOf("\\") + 1);
           
            _workerBlobToFile = new BackgroundWorker();
            _workerBlobToFile.DoWork += new DoWorkEventHandler(workerBlobToFile_DoWork);

           
            ProgressWindow pw = _pw = new ProgressWindow(fileName);

            // The worker has to start before ShowDialog, because ShowDialog does not return until
            // the window is closed.
            _workerBlobToFile.RunWorkerAsync(raw_id);

            pw.ShowDialog();
            
            return _bytesProcessed;
            
        }

        /// <summary>
        /// Worker body for WriteBlobToFile: reads the blob for the raw id passed as the argument
        /// and streams it into the destination file in 512 KB chunks, reporting progress after each
        /// chunk.
        /// </summary>
        private void workerBlobToFile_DoWork(object sender, DoWorkEventArgs e)
        {
            FileStream fs = null;
            double rawId = Convert.ToDouble(e.Argument);
            OracleConnection conn = null;
            OracleDataReader reader = null;

            try
            {
                conn = GetConnection();

                if (conn != null)
                {
                    OracleCommand cmd = conn.CreateCommand();
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.CommandText = "SELECT mm_blob FROM mm_blob WHERE raw_id=:rawId";
                    cmd.Parameters.AddWithValue("rawId", rawId);
                    reader = cmd.ExecuteReader();
                    if (reader.Read() && !(reader.IsDBNull(0)))
                    {
                        OracleLob lob = reader.GetOracleLob(0);
                        if (lob != null)
                        {
                            long lobLength = lob.Length;
                                                       
                            // Only blobs above the threshold are written; smaller ones leave
                            // _bytesProcessed at 0 and create no file.
                            if ( lobLength > sizeThreshold * 1024 * 1024)
                            {
                                int bufferSize = (64 * 1024) * 8; //512 KB
                                long index = 0;
                                long totalBytes = 0;

                                // Gives the progress window the total, so per-chunk updates can be
                                // shown against it.
                                _pw.BytesProcessing = lobLength;

                                fs = new FileStream(_fileNameAndPath, FileMode.Create, FileAccess.Write);

                                // index counts the bytes read so far, and the loop ends once it
                                // reaches the blob length. A 25 MB blob of 26,214,400 bytes takes
                                // 50 reads of 524,288 bytes.
                                while (lobLength > index)
                                {
                                    byte[] buffer = new byte[bufferSize];
                                    int readBytes = lob.Read(buffer, 0, bufferSize);

                                    // Writes only readBytes, since the final read can fill just
                                    // part of the buffer.
                                    fs.Write(buffer, 0, readBytes);

                                    totalBytes += readBytes;

                                    index += readBytes;

                                    _pw.UpdateBytesProcessed(readBytes);
                                }

                                _bytesProcessed = totalBytes;

                            }

                        }

                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure, whether in the query, the lob read or creating the file, reaches
                // WriteBlobToFile as -1.
                _bytesProcessed = -1;
            }
            finally
            {
                if (reader != null)
                    reader.Close();

                if (conn != null)
                    conn.Close();

                if (fs != null)
                    fs.Close();

                // Closing the window ends ShowDialog in the calling thread; the close is skipped
                // when ProgressDisposed is true.
                if (!_pw.ProgressDisposed)
                {
                    _pw.Close();
                    _pw = null;
                }
            }

        }
        
        /// <summary>
        /// Rebuilds the text stored for rawId by joining its raw_text rows in raw_seq_no order, the
        /// same chunks WriteTextRecord writes, and compares the result with text. A null text
        /// counts as empty, so null or empty text matches a raw id that has no text rows.
        /// string.CompareTo is culture-sensitive.
        /// </summary>
        private bool TextMatches(OracleConnection conn, OracleTransaction transaction, double rawId, string text)
        {
            if (text == null) 
                text = "";

            string tableText = "";
            
            string sql = "SELECT text FROM raw_text WHERE raw_id = :rawId ORDER BY raw_seq_no";
            OracleCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("rawId", rawId);
            cmd.Transaction = transaction;

            using (OracleDataReader reader = cmd.ExecuteReader())
            {
                if (reader != null)
                {
                    while (reader.Read())
                    {
                        tableText += reader.GetString(0);
                    }
                }
            }


            if (text.Length == 0 && tableText.Length == 0)
            {
                return true;
            }

            if (text.CompareTo(tableText) == 0)
            {
                return true;
            }
            return false;

        }
        /// <summary>
        /// Collects raw ids of the given raw type whose mm description equals mmDescription and
        /// whose text matches. A null description is bound as DBNull, and because = NULL is never
        /// true in SQL, that case yields no candidates. TextMatches runs a second query on the same
        /// connection for each row while this reader is still open.
        /// </summary>
        private Collection<double> FindPossibleDuplicates(OracleConnection conn, OracleTransaction transaction, double rawTypeId, string mmDescription, string text, long fileSize)
        {
            Collection<double> duplicates = new Collection<double>();
            string sql = "SELECT mm.raw_id FROM raw_material rm, mm WHERE rm.raw_id = mm.raw_id AND rm.raw_type_id = :rawTypeId AND mm.mm_description = :mmDescription";

            OracleCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("rawTypeId", rawTypeId);
            cmd.Parameters.AddWithValue("mmDescription", (object)mmDescription ?? DBNull.Value);
            cmd.Transaction = transaction;

            OracleDataReader reader = cmd.ExecuteReader();

            if (reader != null)
            {
                using (reader)
                {
                    while (reader.Read())
                    {
                        double rawId = reader.GetDouble(0);
                        if (TextMatches(conn, transaction, rawId, text))
                        {
                            duplicates.Add(rawId);
                        }
                    }
                }

                reader.Close();
            }
            
            return duplicates;
        }
        /// <summary>
        /// Decides whether the stored blob of rawId holds exactly the bytes of fs. The query
        /// returns a row only when the blob length equals the file length, so a size mismatch gives
        /// false without reading data. Otherwise both sources are read in 1 MB chunks, and any
        /// difference in chunk length or in a single byte returns false, as does any exception.
        /// </summary>
        private bool BlobDataMatches(OracleConnection conn, OracleTransaction trans, string filename,double rawId, FileStream fs)
        {

            OracleCommand cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT mm_blob FROM mm_blob WHERE raw_id = :rawId AND dbms_lob.getlength(mm_blob) = :blobLength";
            cmd.Parameters.AddWithValue("rawId", rawId);
            cmd.Parameters.AddWithValue("blobLength", fs.Length);
            cmd.Transaction = trans;
            OracleDataReader reader = null;
                     
            try
            {
                reader = cmd.ExecuteReader();
                using (reader)
                {
                    if (reader.Read())
                    {
                        OracleLob lob = reader.GetOracleLob(0);
                        int bufferSize = ((64 * 1024) * 16); //1 MB;
                        int readBytes = 0;
                        byte[] bufferDisk = new byte[bufferSize];
                        byte[] bufferDB = new byte[bufferSize];
                                              

                        // Rewinds the stream, since callers compare the same FileStream with
                        // several candidates in turn and an earlier comparison leaves it at its
                        // end.
                        fs.Seek(0, SeekOrigin.Begin);

                        while ((readBytes = fs.Read(bufferDisk, 0, bufferSize)) > 0)
                        {
                            int blobBytesRead =  lob.Read(bufferDB, 0 , bufferSize);

                            if (bufferDB != null && bufferDisk != null)
                            {
                                // A different byte count at the same step means the two sources
                                // differ in size, so they cannot match.
                                if (blobBytesRead != readBytes)
                                {
                                    return false;
                                }

                                for (int i = 0; i < blobBytesRead; i++)
                                {
                                    if (bufferDB[i] != bufferDisk[i])
                                    {
                                        return false;
                                    }
                                }

                            }
                           
                            
                        }

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            return false;
        }
        /// <summary>
        /// Takes the next value of seq_raw_material inside the given transaction as the new raw id;
        /// returns 0 if no row comes back.
        /// </summary>
        private double GetNewRawId(OracleConnection conn, OracleTransaction trans)
        {

            string query = "SELECT seq_raw_material.nextval FROM dual";

            OracleCommand cmd = conn.CreateCommand();
            cmd.CommandText = query;
            cmd.Transaction = trans;

            using (OracleDataReader reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    return reader.GetDouble(0);
                }
            }

            return 0;

        }
        /// <summary>
        /// Writes the file into a new mm_blob row for rawId on a background worker, using the
        /// caller's connection and transaction, while a modal progress window blocks. It neither
        /// commits nor rolls back: the worker sets okToCommit when all bytes were written, and the
        /// caller decides. Returns the byte count, 0 when the file is at or below the threshold, or
        /// -1 on error.
        /// </summary>
        public long InsMMBlobRecord(string fileNameAndPath, double rawId, OracleConnection conn, OracleTransaction transaction)
        {
            FileToBlobArguments arguments = new FileToBlobArguments(rawId, fileNameAndPath, conn, transaction);
            string fileName = "";
            _bytesProcessed = 0;
            // Cleared before the run, so a flag left over from an earlier call cannot mark this
            // one as complete.
            okToCommit = false;

            fileName = fileNameAndPath.Substring(fileNameAndPath.LastIndexOf("\\") + 1);

            ProgressWindow pw = _pw = new ProgressWindow(fileName);

            _workerFileToBlob = new BackgroundWorker();
            _workerFileToBlob.DoWork += new DoWorkEventHandler(_workerFileToBlob_DoWork);
            _workerFileToBlob.RunWorkerAsync(arguments);

           
            pw.ShowDialog();

            return _bytesProcessed;

        }

        /// <summary>
        /// Does the same write as InsMMBlobRecord but synchronously, with its own connection and
        /// transaction, through WriteMMBlobRecord. It commits in finally only when a positive byte
        /// count came back and rolls back otherwise. Files at or below the threshold return 0
        /// without touching the database; exceptions return -1.
        /// </summary>
        public long InsertMMBlobRecord(string fileNameAndPath, double rawId)
        {
            FileStream fs = null;
            OracleConnection conn = null;
            OracleTransaction trans = null;
            bool okToTransact = false;
            
            try
            {
                fs = new FileStream(fileNameAndPath, FileMode.Open, FileAccess.Read);

                if (fs.Length > sizeThreshold * 1024 * 1024)
                {
                    conn = GetConnection();
                    trans = conn.BeginTransaction();
                  
                    if (conn != null)
                    {
                        long bytesWritten = WriteMMBlobRecord(conn, trans, fs, rawId);
                        okToTransact = bytesWritten > 0;
                        // Returning here still runs finally, which closes the file, commits or
                        // rolls back according to okToTransact, and closes the connection.
                        return bytesWritten;
                    }
                }
                else
                {
                    return 0;
                }

                
              
                
            }
            catch (Exception ex)
            {
                return -1;
            }
            finally
            {
                if (fs != null)
                    fs.Close();

                if (trans != null)
                {
                    if (okToTransact)
                    {
                        trans.Commit();
                    }
                    else
                    {
                        trans.Rollback();
                    }
                }
                if (conn != null)
                    conn.Close();
            }

            return 0;

        }
        /// <summary>
        /// Inserts an mm_blob row holding EMPTY_BLOB(), selects it FOR UPDATE to get a writable LOB
        /// locator, and streams fs into it in 512 KB chunks. Returns the bytes written when they
        /// equal the file length, else 0. It does not commit.
        /// </summary>
        private long WriteMMBlobRecord(OracleConnection conn,
                                       OracleTransaction trans,
                                       FileStream fs, double rawId)
        {
        
            OracleCommand cmd = conn.CreateCommand();

            cmd.CommandText = "INSERT INTO mm_blob (raw_id, mm_blob) VALUES (:rawId, EMPTY_BLOB())";
            cmd.Parameters.AddWithValue("rawId", rawId);

            cmd.Transaction = trans;
            int rowsAffected = cmd.ExecuteNonQuery();
            if (rowsAffected > 0)
            {
                // Rewinds so the copy starts at byte 0, whatever position earlier reads left in
                // the stream.
                fs.Seek(0, SeekOrigin.Begin);
                int bufferSize = ((64 * 1024) * 8); //512 KB;
                long index = 0;
                long totalBytes = 0;

                OracleCommand updateCmd = conn.CreateCommand();
                updateCmd.CommandText = "SELECT mm_blob FROM mm_blob WHERE raw_id = :rawId FOR UPDATE";
                updateCmd.Parameters.AddWithValue("rawId", rawId);
                updateCmd.Transaction = trans;

                using (OracleDataReader reader = updateCmd.ExecuteReader())
                {
                    if (reader != null)
                    {
                        reader.Read();

                        OracleLob lob = reader.GetOracleLob(0);

                        if (lob != null)
                        {
                            
                            // Loops until index reaches the file length; each pass writes only the
                            // bytes actually read.
                            while (fs.Length > index)
                            {
                                byte[] buffer = new byte[bufferSize];
                                int readBytes = fs.Read(buffer, 0, bufferSize);
                                lob.Write(buffer, 0, readBytes);

                                totalBytes = totalBytes + readBytes;

                                index += readBytes;
                            }

                        }

                    }
                    reader.Close();
                }

                // A partial copy returns 0, which makes InsertMMBlobRecord roll back.
                if (totalBytes == fs.Length)
                    return totalBytes;

            }


            return 0;
        }
        
        /// <summary>
        /// Worker body for InsMMBlobRecord. It runs the same insert-then-stream steps as
        /// WriteMMBlobRecord inside the caller's transaction and reports progress after each 512 KB
        /// chunk. It sets _bytesProcessed to the total and okToCommit to true only when the bytes
        /// written equal the file length; a short write or an exception gives -1 with okToCommit
        /// false.
        /// </summary>
        private void _workerFileToBlob_DoWork(object sender, DoWorkEventArgs e)
        {
            FileStream fs = null;
            FileToBlobArguments args = (FileToBlobArguments)e.Argument;
            
            
            
            try
            {
                fs = new FileStream(args.FileName, FileMode.Open, FileAccess.Read);

                // Files at or below the threshold are skipped, leaving _bytesProcessed at 0 and
                // okToCommit false.
                if (fs.Length > sizeThreshold * 1024 * 1024)
                {

                    if (_pw != null)
                        _pw.BytesProcessing = fs.Length;
                       
                    if (args.conn != null)
                    {               
                        OracleCommand cmd = args.conn.CreateCommand();

                        // EMPTY_BLOB() creates an initialised, zero-length LOB that the SELECT ...
                        // FOR UPDATE below can fetch as a writable locator; the row lock lasts
                        // until the caller's transaction ends.
                        cmd.CommandText = "INSERT INTO mm_blob (raw_id, mm_blob) VALUES (:rawId, EMPTY_BLOB())";
                        cmd.Parameters.AddWithValue("rawId", args.RawId);

                        cmd.Transaction = args.transaction;
                        int rowsAffected = cmd.ExecuteNonQuery();
                        if (rowsAffected > 0)
                        {
                            fs.Seek(0, SeekOrigin.Begin);

                            int bufferSize = ((64 * 1024) * 8); //512 KB;

                            long index = 0;
                            long totalBytes = 0;

                            OracleCommand updateCmd = args.conn.CreateCommand();
                            updateCmd.CommandText = "SELECT mm_blob FROM mm_blob WHERE raw_id = :rawId FOR UPDATE";
                            updateCmd.Parameters.AddWithValue("rawId", args.RawId);
                            updateCmd.Transaction = args.transaction;

                            using (OracleDataReader reader = updateCmd.ExecuteReader())
                            {
                                if (reader != null)
                                {
                                    reader.Read();

                                    OracleLob lob = reader.GetOracleLob(0);

                                    if (lob != null)
                                    {
                                        while (fs.Length > index)
                                        {
                                            byte[] buffer = new byte[bufferSize];
                                            int readBytes = fs.Read(buffer, 0, bufferSize);
                                      

                                            lob.Write(buffer, 0, readBytes);

                                            totalBytes = totalBytes + readBytes;

                                            index += readBytes;

                                            _pw.UpdateBytesProcessed(readBytes);
                                        }

                                    }

                                }
                                reader.Close();
                            }

                            if (totalBytes == fs.Length)
                            {
                                _bytesProcessed = totalBytes;
                                okToCommit = true;
                            }

                            else
                                _bytesProcessed = -1;
                            
                        }
                        
                    }
                    
                  
                }
            }
            catch (Exception ex)
            {
                okToCommit = false;
                _bytesProcessed = -1;
            }
            finally
            {
                // Closing the window releases the ShowDialog call in InsMMBlobRecord, which then
                // reads _bytesProcessed.
                if (!_pw.ProgressDisposed)
                {
                    _pw.Close();
                    _pw = null;
                }
            }
          
        }


        /// <summary>
        /// Returns the file's length in bytes by opening it for reading; a failure to open gives 0,
        /// the same value as an empty file.
        /// </summary>
        public long GetFileSize(string fileNameAndPath)
        {
            FileStream fs = null;

            try
            {

                fs = new FileStream(fileNameAndPath, FileMode.Open, FileAccess.Read);

                return fs.Length;
              

            }
            catch (Exception ex)
            {
                
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }
            return 0;
        }
        /// <summary>
        /// Compares two stored blobs on the server with dbms_lob.compare, which returns 0 for
        /// identical contents. The join yields a row only when both raw ids have an mm_blob row;
        /// with no row, val stays -1 and the result is false.
        /// </summary>
        private bool BlobsMatch(OracleConnection conn, double rawId1, double rawId2)
        {
            OracleCommand cmd = conn.CreateCommand();
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.CommandText = "SELECT dbms_lob.compare(a.mm_blob, b.mm_blob) FROM mm_blob a, mm_blob b WHERE a.raw_id = :rawId1 AND b.raw_id = :rawId2";
            cmd.Parameters.AddWithValue("rawId1", rawId1);
            cmd.Parameters.AddWithValue("rawId2", rawId2);
            OracleDataReader reader = cmd.ExecuteReader();

            double val = -1;
            if (reader.Read())
            {
                val = reader.GetInt16(0);
            }

            reader.Close();

            return val == 0;

        }
        /// <summary>
        /// Looks for another stored record that duplicates origRawId: same raw type and
        /// description, matching text, and a blob that is identical when compared on the server.
        /// Returns the first such raw id other than origRawId, 0 when none is found or no
        /// connection opens, and -1 on any exception.
        /// </summary>
        public double FindaMatchingRawIdFromBlob(string mmDescription, string text, string username, double rawTypeId, double origRawId, double languageId)
        {
            OracleConnection conn = null;
             
            try
            {
                conn = GetConnection();

                if (conn != null)
                {
                    long fileSize = GetBlobSize(origRawId);

                    Collection<double> duplicates = FindPossibleDuplicates(conn, null, rawTypeId, mmDescription, text, fileSize);
                    if (duplicates.Count > 0)
                    {
                        foreach (double rawId in duplicates)
                        {
                            if (rawId != origRawId && BlobsMatch(conn, origRawId, rawId))
                            {
                                return rawId;
                            }
                        }
                    }
                }

          
            }
            catch (Exception ex)
            {
                return -1;
            }
            finally
            {
                if (conn != null)
                    conn.Close();
            }
            return 0;

        }
        /// <summary>
        /// Looks for a stored record whose type, description, text and blob bytes all match the
        /// file, without writing anything. Only files above the threshold are checked. Smaller
        /// files, no candidates or no connection give 0, and an exception gives -1. The same
        /// FileStream serves every candidate, and BlobDataMatches rewinds it each time.
        /// </summary>
        public double FindaMatchingRawId(string fileNameAndPath, string mmDescription, string text, string username, double rawTypeId, double languageId)
        {
            FileStream fs = null;
            OracleConnection conn = null;

            try
            {
                fs = new FileStream(fileNameAndPath, FileMode.Open, FileAccess.Read);

                if (fs.Length > sizeThreshold * 1024 * 1024)
                {
                    conn = GetConnection();
                    if (conn != null)
                    {

                        Collection<double> duplicates = FindPossibleDuplicates(conn, null, rawTypeId, mmDescription, text, fs.Length);
                        if (duplicates.Count > 0)
                        {
                            foreach (double rawId in duplicates)
                            {
                                if (BlobDataMatches(conn, null, fileNameAndPath, rawId, fs))
                                {
                                    return rawId;
                                }
                            }
                        }

                    }

                }
                 
            }
            catch (Exception ex)
            {
                return -1;
            }
            finally
            {
                if (fs != null)
                    fs.Close();

                if (conn != null)
                    conn.Close();
            }
            return 0;

        }
        /// <summary>
        /// Adds a helper row for the file extension with no helper apps set. Any exception from the
        /// insert is swallowed, so WriteFileToBlob continues in the same transaction whether or not
        /// the row was added.
        /// </summary>
        private void CheckAndInsertExtension(OracleConnection conn, OracleTransaction trans, string ext)
        {
            try
            {
                OracleCommand insCmd = conn.CreateCommand();

                insCmd.CommandText = "INSERT INTO helper (file_extension, edit_helper_app, view_helper_app) VALUES (:fileExtension, null, null )";
                insCmd.Parameters.AddWithValue("fileExtension", (object)ext ?? DBNull.Value);
                
                insCmd.Transaction = trans;
                insCmd.ExecuteNonQuery();
                    


            }
            catch (Exception ex)
            {

            }
        }
        /// <summary>
        /// Stores a large file as a new record, or returns the raw id of an identical one already
        /// stored. Everything runs in one transaction, which finally commits only when okToCommit
        /// is true and rolls back otherwise, including on the early duplicate return, when nothing
        /// has been written. Returns the raw id found or created, 0 when the file is at or below
        /// the threshold or a step fails, and -1 on an exception.
        /// </summary>
        public double WriteFileToBlob(string fileNameAndPath, string mmDescription, string text, string username, double rawTypeId, double languageId)
        {
            FileStream fs = null;
            OracleConnection conn = null;
            OracleTransaction trans = null;
            // Cleared at the start, so the commit decision in finally depends only on this call.
            okToCommit = false;

            try
            {
                fs = new FileStream(fileNameAndPath, FileMode.Open, FileAccess.Read);

                if (fs.Length > sizeThreshold * 1024 * 1024)
                {
                    conn = GetConnection();
                    trans = conn.BeginTransaction();
                    if (conn != null)
                    {
                        // The duplicate search runs inside the new transaction. The first
                        // candidate whose blob is byte-identical to the file is returned, and the
                        // transaction is rolled back with nothing written.
                        Collection<double> duplicates = FindPossibleDuplicates(conn, trans, rawTypeId, mmDescription, text, fs.Length);
                        if (duplicates.Count > 0)
                        {
                            foreach (double rawId in duplicates)
                            {
                                if (BlobDataMatches(conn, trans, fileNameAndPath, rawId, fs))
                                {
                                    return rawId;
                                }
                            }
                        }
                        // Normalises the extension by dropping the leading dot and upper-casing
                        // it; for example, a.pdf gives .pdf and then PDF, and a path with no
                        // extension leaves an empty string.
                        string fileExt = Path.GetExtension(fileNameAndPath);

                        if (fileExt.Length > 1 && fileExt.StartsWith("."))
                        {
                            fileExt = fileExt.Substring(1).ToUpper();
                        }

                        CheckAndInsertExtension(conn, trans, fileExt);
                        double newRawId = GetNewRawId(conn, trans);
                        if (newRawId > 0)
                        {
                            if (WriteRawMaterialRecord(conn, trans, newRawId, rawTypeId, languageId, username))
                            {
                                // Repeats the same normalisation for the mm row, so helper and mm
                                // receive the same upper-case extension.
                                string ext = Path.GetExtension(fileNameAndPath);
                                if (ext.StartsWith("."))
                                {
                                    if (ext.Length > 1)
                                    {
                                        ext = ext.Substring(1);
                                    }
                                }

                                ext = ext.ToUpper();

                                // Writes raw_material first, then the chunked raw_text rows and
                                // the mm row, and only then the blob. A false from any step falls
                                // through to return 0 and the rollback.
                                if (WriteTextRecord(conn, trans, newRawId, text) && WriteMMRecord(conn, trans, newRawId, mmDescription, ext))
                                {
                                    
                                    // The worker writes the blob inside this same transaction; any
                                    // result other than -1 marks the whole set of rows for commit.
                                    if (InsMMBlobRecord(fileNameAndPath,newRawId, conn, trans ) != -1)
                                    {
                                        okToCommit = true;
                                        return newRawId;
                                    }
                                   
                                }
                               

                            }

                        }
                    }

                }

               
            }
            catch (Exception ex)
            {
                return -1;
            }
            finally
            {
                if (fs != null)
                    fs.Close();

                // Once a transaction exists, every path commits or rolls back here, before the
                // connection closes.
                if (trans != null)
                {
                    if (okToCommit)
                    {
                        trans.Commit();
                    }
                    else
                    {
                        trans.Rollback();
                    }
                }

                if (conn != null)
                    conn.Close();
            }

            return 0;
        }
        /// <summary>
        /// Stores the server and schema credentials that GetConnectionString uses; call it before
        /// any method that connects.
        /// </summary>
        public void SetConnectData(string schemaServer, string schemaUsername, string schemaPassword)
        {
            server = schemaServer;
            username = schemaUsername;
            password = schemaPassword;
        }

        public void SetSizeThreshold(int sizeInMegaBytes)
        {
            sizeThreshold = sizeInMegaBytes;
        }
        /// <summary>
        /// Joins the stored user, password and server into the User Id, Password and Data Source
        /// entries of an OracleClient connection string.
        /// </summary>
        private string GetConnectionString()
        {
            return "User Id=" + username + ";Password=" + password + ";Data Source=" + server;
        }

        /// <summary>
        /// Opens a new connection on each call and returns null when opening throws or the state is
        /// not Open, so callers must check for null. Callers own the connection and close it in
        /// their finally blocks.
        /// </summary>
        private OracleConnection GetConnection()
        {
            
            try
            {
                OracleConnection conn = new OracleConnection();
                conn.ConnectionString = GetConnectionString();
                conn.Open();
                if (conn.State == System.Data.ConnectionState.Open)
                {
                    return conn;
                }
            }
            catch (Exception ex)
            {

            }
            return null;

        }
        /// <summary>
        /// Inserts the mm row for the new raw id with status 'a' and metadata type 0. Returns true
        /// when a row was inserted, false on any exception.
        /// </summary>
        private bool WriteMMRecord(OracleConnection connection, OracleTransaction transaction, double rawId, string mmDescription, string fileExtension)
        {
            OracleCommand cmd = null;
            int rowsAffected = 0;

            try
            {

                cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                if (fileExtension.Length > 0)
                {
                    cmd.CommandText = "INSERT INTO mm (raw_id, mm_description, mm_status_flag, file_extension, metadata_type_id ) VALUES (:rawId, :mmDescription, 'a', :fileExtension, 0)";
                    cmd.Parameters.AddWithValue("rawId", rawId);
                    cmd.Parameters.AddWithValue("mmDescription", (object)mmDescription ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("fileExtension", fileExtension);
                }


                rowsAffected = cmd.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                return false;
            }

        
            return rowsAffected > 0;
        }
        /// <summary>
        /// Inserts one raw_text row holding a chunk and its sequence number; returns false on an
        /// exception or when no row was inserted.
        /// </summary>
        private bool WriteTextRecordChunk(OracleConnection connection, OracleTransaction transaction, double rawId, string text, int sequence)
        {
            OracleCommand cmd = null;
            int rowsAffected = 0;

            try
            {

                cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = "INSERT INTO raw_text (raw_id, raw_seq_no, text ) VALUES ( :rawId, :seqNo, :chunkText)";
                cmd.Parameters.AddWithValue("rawId", rawId);
                cmd.Parameters.AddWithValue("seqNo", sequence);
                cmd.Parameters.AddWithValue("chunkText", (object)text ?? DBNull.Value);


                rowsAffected = cmd.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                return false;
            }

            return rowsAffected > 0;

        }
        /// <summary>
        /// Splits text into 665-character chunks numbered from 1 and writes each as a raw_text row;
        /// TextMatches joins them again in sequence order. For example, 1,500 characters give
        /// chunks of 665, 665 and 170 with sequences 1, 2 and 3, while exactly 665 characters give
        /// one chunk, after which the loop ends on empty text. Null or empty text writes nothing
        /// and returns true, and the first failed chunk stops with false.
        /// </summary>
        private bool WriteTextRecord(OracleConnection connection, OracleTransaction transaction, double rawId, string text)
        {

           int sequence = 1;

           if (text == null || text.Length < 1)
           {
               return true;
           }

            while (text.Length > 0)
            {
                if (text.Length < 665)
                {
                    return WriteTextRecordChunk(connection, transaction, rawId, text, sequence);
                }

                string subString = text.Substring(0, 665);

                if (!WriteTextRecordChunk(connection, transaction, rawId, subString, sequence))
                {
                    return false;
                }

                sequence++;

                text = text.Substring(665);

            }



            return true;
        }

        /// <summary>
        /// Inserts the raw_material row with status 'a', the database's SYSDATE as the status date,
        /// and in-product flag 'y'. Returns true when a row was inserted, false on any exception.
        /// </summary>
        private bool WriteRawMaterialRecord(OracleConnection connection, OracleTransaction transaction, double rawId, double rawTypeId, 
                                                double languageId, string username)
        {
            OracleCommand cmd = null;
            int rowsAffected = 0;

            try
            {

                cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                cmd.CommandText = "INSERT INTO raw_material (raw_id, raw_type_id, language_id, raw_status_flag, raw_status_date, raw_username, in_product_flag ) VALUES (" +
                    ":rawId, :rawTypeId, :languageId, 'a', SYSDATE, :username, 'y')";
                cmd.Parameters.AddWithValue("rawId", rawId);
                cmd.Parameters.AddWithValue("rawTypeId", rawTypeId);
                cmd.Parameters.AddWithValue("languageId", languageId);
                cmd.Parameters.AddWithValue("username", (object)username ?? DBNull.Value);


                rowsAffected = cmd.ExecuteNonQuery();


            }
            catch (Exception ex)
            {
                return false;
            }


            return rowsAffected > 0; 
        }
        
    }
}
