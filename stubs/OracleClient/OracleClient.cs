// Stand-in for Oracle's System.Data.OracleClient, which can't be had here. It holds only the members
// that BelteVio calls and hands every call on to MariaDB, in sql_mode=ORACLE, through MySqlConnector.
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.OracleClient
{
    public class OracleConnection
    {
        private MySqlConnection _connection = new MySqlConnection();
        private string _connectionString = "";

        // "User Id=U;Password=P;Data Source=host[:port]/database", the last in Oracle's easy-connect form.
        public string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                DbConnectionStringBuilder oracle = new DbConnectionStringBuilder();
                oracle.ConnectionString = value;
                Match source = Regex.Match(Convert.ToString(oracle["Data Source"]), @"^([^:/]*)(?::(\d+))?/(.*)$");
                MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
                builder.Server = source.Groups[1].Value;
                if (source.Groups[2].Success)
                    builder.Port = uint.Parse(source.Groups[2].Value);
                builder.Database = source.Groups[3].Value;
                builder.UserID = Convert.ToString(oracle["User Id"]);
                builder.Password = Convert.ToString(oracle["Password"]);
                _connection.ConnectionString = builder.ConnectionString;
                _connectionString = value;
            }
        }

        public ConnectionState State
        {
            get { return _connection.State; }
        }

        public void Open()
        {
            _connection.Open();
            // The real OracleConnection.Open only opens the connection; this stub also switches
            // the MariaDB session to sql_mode=ORACLE, which the || in the generated append
            // statement relies on.
            new MySqlCommand("SET sql_mode=ORACLE", _connection).ExecuteNonQuery();
        }

        public void Close()
        {
            _connection.Close();
        }

        public OracleCommand CreateCommand()
        {
            return new OracleCommand(_connection.CreateCommand());
        }

        public OracleTransaction BeginTransaction()
        {
            return new OracleTransaction(_connection.BeginTransaction());
        }
    }

    public class OracleTransaction
    {
        internal MySqlTransaction Inner;

        internal OracleTransaction(MySqlTransaction inner)
        {
            Inner = inner;
        }

        public void Commit()
        {
            Inner.Commit();
        }

        public void Rollback()
        {
            Inner.Rollback();
        }
    }

    public class OracleCommand
    {
        private MySqlCommand _command;
        private OracleTransaction _transaction;

        internal OracleCommand(MySqlCommand command)
        {
            _command = command;
        }

        public CommandType CommandType
        {
            get { return _command.CommandType; }
            set { _command.CommandType = value; }
        }

        // Oracle's :name parameters are MariaDB's @name.
        public string CommandText
        {
            get { return _command.CommandText; }
            set { _command.CommandText = Regex.Replace(value, @":(\w+)", "@$1"); }
        }

        public OracleTransaction Transaction
        {
            get { return _transaction; }
            set
            {
                _transaction = value;
                _command.Transaction = value == null ? null : value.Inner;
            }
        }

        public MySqlParameterCollection Parameters
        {
            get { return _command.Parameters; }
        }

        public int ExecuteNonQuery()
        {
            return _command.ExecuteNonQuery();
        }

        // Oracle keeps a reader open while other commands run on its connection; MariaDB does not, so every row is read here.
        public OracleDataReader ExecuteReader()
        {
            List<object[]> rows = new List<object[]>();
            using (MySqlDataReader reader = _command.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            }

            // A lob selected FOR UPDATE is written by appending to the row it came from, in the same transaction.
            MySqlCommand append = null;
            Match select = Regex.Match(_command.CommandText, @"^\s*SELECT\s+(\w+)\s+FROM\s+(\w+)\s+(WHERE\s.*)\sFOR\s+UPDATE\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (select.Success)
            {
                append = _command.Clone();
                append.CommandText = "UPDATE " + select.Groups[2].Value + " SET " + select.Groups[1].Value + " = " + select.Groups[1].Value + " || @chunk " + select.Groups[3].Value;
                append.Parameters.AddWithValue("chunk", null);
            }
            return new OracleDataReader(rows, append);
        }
    }

    public class OracleDataReader : IDisposable
    {
        private List<object[]> _rows;
        private MySqlCommand _append;
        private int _index = -1;

        internal OracleDataReader(List<object[]> rows, MySqlCommand append)
        {
            _rows = rows;
            _append = append;
        }

        public bool Read()
        {
            _index++;
            return _index < _rows.Count;
        }

        public bool IsDBNull(int i)
        {
            return _rows[_index][i] is DBNull;
        }

        public double GetDouble(int i)
        {
            return Convert.ToDouble(_rows[_index][i]);
        }

        public string GetString(int i)
        {
            return (string)_rows[_index][i];
        }

        public short GetInt16(int i)
        {
            return Convert.ToInt16(_rows[_index][i]);
        }

        public OracleLob GetOracleLob(int i)
        {
            return new OracleLob((byte[])_rows[_index][i], _append);
        }

        // The rows were all read by ExecuteReader: nothing is left open.
        public void Close()
        {
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class OracleLob
    {
        private byte[] _data;
        private MySqlCommand _append;
        private long _length;
        private long _position = 0;

        internal OracleLob(byte[] data, MySqlCommand append)
        {
            _data = data;
            _append = append;
            _length = data.Length;
        }

        public long Length
        {
            get { return _length; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            int readBytes = (int)Math.Max(0, Math.Min(count, _data.Length - _position));
            Array.Copy(_data, _position, buffer, offset, readBytes);
            _position += readBytes;
            return readBytes;
        }

        /// <summary>
        /// The real OracleLob.Write writes at Position and advances it. This stub ignores _position
        /// and leaves it unchanged, appending every chunk to the end of the stored value with one
        /// UPDATE. A lob not read by a SELECT ... FOR UPDATE has no append command, so writing to
        /// it fails here.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            byte[] chunk = new byte[count];
            Array.Copy(buffer, offset, chunk, 0, count);
            _append.Parameters["chunk"].Value = chunk;
            _append.ExecuteNonQuery();
            _length += count;
        }
    }
}
