// Stand-in for Microsoft SQL Server Compact (System.Data.SqlServerCe): the .sdf database kept in a SQLite file through Mono.Data.Sqlite.
namespace System.Data.SqlServerCe
{
    using System.Collections;
    using System.Data.Common;
    using System.IO;
    using System.Text.RegularExpressions;
    using Mono.Data.Sqlite;

    public sealed class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public SqlCeConnectionStringBuilder()
        {
        }

        public SqlCeConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource { get => TryGetValue("Data Source", out var v) ? (string)v : null; set => this["Data Source"] = value; }
        public bool PersistSecurityInfo { set => this["Persist Security Info"] = value; }
        /// <summary>
        /// File Mode, Flush Interval and Persist Security Info are stored in the connection string
        /// but have no effect here, since only Data Source reaches SQLite; in SQL Server Compact
        /// they set the open mode, the flush interval and whether security details stay in the
        /// connection string.
        /// </summary>
        public string FileMode { set => this["File Mode"] = value; }
        public int FlushInterval { set => this["Flush Interval"] = value; }
        public int MaxDatabaseSize { get => TryGetValue("Max Database Size", out var v) ? Convert.ToInt32(v) : 256; set => this["Max Database Size"] = value; }
    }

    public sealed class SqlCeException : DbException
    {
        private const int DatabaseFull = 25104;

        public SqlCeException(string message, int nativeError, Exception innerException = null)
            : base(message, innerException)
        {
            NativeError = nativeError;
        }

        public int NativeError { get; }

        internal static SqlCeException From(SqliteException e)
        {
            return e.ErrorCode == SQLiteErrorCode.Full
                ? new SqlCeException("The database file is larger than the configured maximum database size. " + e.Message, DatabaseFull, e)
                : new SqlCeException(e.Message, (int)e.ErrorCode, e);
        }

        internal static T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (SqliteException e)
            {
                throw From(e);
            }
        }
    }

    public sealed class SqlCeEngine
    {
        private readonly string dataSource;

        public SqlCeEngine(string connectionString)
        {
            dataSource = new SqlCeConnectionStringBuilder(connectionString ?? throw new ArgumentNullException(nameof(connectionString))).DataSource;
        }

        public void CreateDatabase()
        {
            if (File.Exists(dataSource))
            {
                throw new SqlCeException($"The database file already exists: {dataSource}.", 25114);
            }
            SqliteConnection.CreateFile(dataSource);
        }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        private readonly SqliteConnection inner = new SqliteConnection();
        private string connectionString;
        private string dataSource;

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal SqliteConnection Inner => inner;

        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value;
                dataSource = new SqlCeConnectionStringBuilder(value).DataSource;
                inner.ConnectionString = "Data Source=" + dataSource;
            }
        }

        public override string Database => string.Empty;
        public override string DataSource => dataSource;
        public override string ServerVersion => inner.ServerVersion;

        // LINQ to SQL's DeleteDatabase deletes the file under a connection its CreateDatabase left open; that connection is over.
        public override ConnectionState State
        {
            get
            {
                if (inner.State == ConnectionState.Open && !File.Exists(dataSource))
                {
                    inner.Close();
                }
                return inner.State;
            }
        }

        public override void Open()
        {
            SqlCeException.Run(() =>
            {
                // SQLite creates an empty database when the file is missing, so opening here
                // succeeds with no file present, unlike SQL Server Compact, which throws a
                // SqlCeException when the database file cannot be found.
                inner.Open();
                using (var command = inner.CreateCommand())
                {
                    command.CommandText = "PRAGMA page_size";
                    long pageSize = Convert.ToInt64(command.ExecuteScalar());
                    command.CommandText = $"PRAGMA max_page_count = {new SqlCeConnectionStringBuilder(connectionString).MaxDatabaseSize * 1048576L / pageSize}";
                    command.ExecuteNonQuery();
                }
                return 0;
            });
        }

        internal void Execute(string sql)
        {
            using (var command = new SqlCeCommand { Connection = this, CommandText = sql })
            {
                command.ExecuteNonQuery();
            }
        }

        public override void Close() => inner.Close();
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => new SqlCeTransaction(this, isolationLevel);
        protected override DbCommand CreateDbCommand() => new SqlCeCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection connection;
        private bool active = true;

        internal SqlCeTransaction(SqlCeConnection connection, IsolationLevel isolationLevel)
        {
            this.connection = connection;
            // The isolation level is only reported back; every level issues the same plain BEGIN,
            // unlike SQL Server Compact, whose locking follows the chosen level.
            IsolationLevel = isolationLevel;
            connection.Execute("BEGIN");
        }

        public override IsolationLevel IsolationLevel { get; }
        protected override DbConnection DbConnection => connection;

        public override void Commit()
        {
            connection.Execute("COMMIT");
            active = false;
        }

        // SQLite rolls a transaction back by itself on some errors (a full database among them); then ROLLBACK has nothing to do.
        public override void Rollback()
        {
            if (!active)
            {
                return;
            }
            active = false;
            try
            {
                connection.Execute("ROLLBACK");
            }
            catch (SqlCeException)
            {
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Rollback();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s*\(([^)]+)\)", RegexOptions.IgnoreCase);
        private static readonly Regex InformationSchemaColumns = new Regex(@"\bINFORMATION_SCHEMA\.COLUMNS\b", RegexOptions.IgnoreCase);

        private readonly SqliteCommand inner = new SqliteCommand();
        private SqlCeConnection connection;
        private SqlCeTransaction transaction;

        public override string CommandText { get; set; }
        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
        public override CommandType CommandType { get => inner.CommandType; set => inner.CommandType = value; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get => inner.UpdatedRowSource; set => inner.UpdatedRowSource = value; }
        protected override DbParameterCollection DbParameterCollection => inner.Parameters;

        protected override DbConnection DbConnection
        {
            get => connection;
            set
            {
                connection = (SqlCeConnection)value;
                inner.Connection = connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set => transaction = (SqlCeTransaction)value;
        }

        public override void Cancel() => inner.Cancel();
        public override void Prepare() => inner.Prepare();
        protected override DbParameter CreateDbParameter() => inner.CreateParameter();
        public override int ExecuteNonQuery() => SqlCeException.Run(() => Prepared().ExecuteNonQuery());
        public override object ExecuteScalar() => SqlCeException.Run(() => Prepared().ExecuteScalar());
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) =>
            new SqlCeDataReader(SqlCeException.Run(() => Prepared().ExecuteReader(behavior)));

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }

        // SQL CE dialect that SQLite does not take: SELECT TOP (n) and the INFORMATION_SCHEMA.COLUMNS view.
        private SqliteCommand Prepared()
        {
            string sql = InformationSchemaColumns.Replace(CommandText,
                "(SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME FROM sqlite_master AS m JOIN pragma_table_info(m.name) AS c WHERE m.type = 'table') AS COLUMNS");
            Match top = Top.Match(sql);
            if (top.Success)
            {
                sql = top.Groups[1].Value + sql.Substring(top.Length).TrimEnd(' ', '\r', '\n', '\t', ';') + " LIMIT " + top.Groups[2].Value;
            }
            inner.CommandText = sql;
            return inner;
        }
    }

    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader inner;

        internal SqlCeDataReader(SqliteDataReader inner)
        {
            this.inner = inner;
        }

        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override object this[int ordinal] => inner[ordinal];
        public override object this[string name] => inner[name];
        public override bool GetBoolean(int ordinal) => inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => inner.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => inner.GetEnumerator();
        public override Type GetFieldType(int ordinal) => inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => inner.GetInt64(ordinal);
        public override string GetName(int ordinal) => inner.GetName(ordinal);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override string GetString(int ordinal) => inner.GetString(ordinal);
        public override object GetValue(int ordinal) => inner.GetValue(ordinal);
        public override int GetValues(object[] values) => inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override bool NextResult() => SqlCeException.Run(() => inner.NextResult());
        public override bool Read() => SqlCeException.Run(() => inner.Read());
        public override void Close() => inner.Close();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
