// Replacement for SQL Server Compact's SqlCeConnection (Windows-only): opens the database file
// named by "Data Source=..." through Mono.Data.Sqlite. As with SQL Server Compact, the file must
// exist (an empty file is an empty database).
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : IDbConnection
    {
        internal readonly SqliteConnection Sqlite;

        public SqlCeConnection(string connectionString)
        {
            Sqlite = new SqliteConnection(connectionString + ";FailIfMissing=True");
        }

        public string ConnectionString { get { return Sqlite.ConnectionString; } set { Sqlite.ConnectionString = value; } }
        public int ConnectionTimeout { get { return Sqlite.ConnectionTimeout; } }
        public string Database { get { return Sqlite.Database; } }
        public ConnectionState State { get { return Sqlite.State; } }

        public void Open() { Sqlite.Open(); }
        public void Close() { Sqlite.Close(); }
        public void Dispose() { Sqlite.Dispose(); }
        public void ChangeDatabase(string databaseName) { Sqlite.ChangeDatabase(databaseName); }
        public IDbTransaction BeginTransaction() { return Sqlite.BeginTransaction(); }
        public IDbTransaction BeginTransaction(IsolationLevel level) { return Sqlite.BeginTransaction(level); }
        public IDbCommand CreateCommand() { return new SqlCeCommand(null, this); }
    }
}
