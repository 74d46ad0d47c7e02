// Replacement for SQL Server Compact's SqlCeCommand (Windows-only): runs the statements that
// DatabaseAccess sends on SQLite through Mono.Data.Sqlite. It turns their SQL Server forms into
// SQLite ones, and hands back the .NET types that the reading code expects.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Getting CommandText returns the rewritten SQLite text, not the text that was set, unlike
    /// SqlCeCommand, which returns it unchanged.
    /// </summary>
    public class SqlCeCommand : IDbCommand
    {
        private static readonly Regex Checksum = new Regex(@"SELECT CHECKSUM_AGG\(BINARY_CHECKSUM\(\*\)\) FROM (\w+)", RegexOptions.IgnoreCase);
        private const string Tables = "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type='table')";
        private const string Columns = "(SELECT m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, " +
            "CASE WHEN p.\"notnull\" OR p.pk THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, " +
            "replace(lower(substr(p.type, 1, instr(p.type || '(', '(') - 1)), 'integer', 'int') AS DATA_TYPE, " +
            "CASE WHEN instr(p.type, '(') THEN CAST(substr(p.type, instr(p.type, '(') + 1) AS INTEGER) END AS CHARACTER_MAXIMUM_LENGTH " +
            "FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type='table')";

        private readonly SqliteCommand command = new SqliteCommand();
        private SqlCeConnection connection;
        private string checksumTable;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            Connection = connection;
            CommandText = commandText;
        }

        public string CommandText
        {
            get { return command.CommandText; }
            set
            {
                string sql = value ?? String.Empty;
                Match checksum = Checksum.Match(sql);
                checksumTable = checksum.Success ? checksum.Groups[1].Value : null;
                // BIT text becomes 1/0, and DateTime.ToString() text becomes the ISO 8601 form
                // that Mono.Data.Sqlite reads back as a DateTime.
                sql = Regex.Replace(sql, "'([^']*)'", m =>
                {
                    DateTime time;
                    // 'True' and 'False' are rewritten wherever they stand as quoted literals,
                    // text values included, where SQL Server Compact stores the text as written.
                    if (m.Value == "'True'" || m.Value == "'False'")
                        return (m.Value == "'True'") ? "1" : "0";
                    if (DateTime.TryParseExact(m.Groups[1].Value, "G", CultureInfo.CurrentCulture, DateTimeStyles.None, out time))
                        return time.ToString("\\'yyyy-MM-dd HH:mm:ss\\'", CultureInfo.InvariantCulture);
                    return m.Value;
                });
                // An identity key becomes SQLite's rowid key, and the schema views read sqlite_master.
                sql = Regex.Replace(sql, @"\w+ IDENTITY\(1,1\)\s*", "INTEGER ", RegexOptions.IgnoreCase);
                sql = sql.Replace("INFORMATION_SCHEMA.TABLES", Tables).Replace("INFORMATION_SCHEMA.COLUMNS", Columns);
                command.CommandText = sql.Replace("SCOPE_IDENTITY()", "last_insert_rowid()");
            }
        }

        public IDbConnection Connection
        {
            get { return connection; }
            // A null connection throws here, whereas SqlCeCommand accepts one until the command
            // runs.
            set { connection = (SqlCeConnection)value; command.Connection = connection.Sqlite; }
        }

        public int CommandTimeout { get { return command.CommandTimeout; } set { command.CommandTimeout = value; } }
        public CommandType CommandType { get { return command.CommandType; } set { command.CommandType = value; } }
        public IDataParameterCollection Parameters { get { return command.Parameters; } }
        public IDbTransaction Transaction { get { return command.Transaction; } set { command.Transaction = (SqliteTransaction)value; } }
        public UpdateRowSource UpdatedRowSource { get { return command.UpdatedRowSource; } set { command.UpdatedRowSource = value; } }

        public void Cancel() { command.Cancel(); }
        public void Prepare() { command.Prepare(); }
        public void Dispose() { command.Dispose(); }
        public IDbDataParameter CreateParameter() { return command.CreateParameter(); }
        public int ExecuteNonQuery() { return command.ExecuteNonQuery(); }
        /// <summary>
        /// The behavior argument is ignored, so flags such as CloseConnection have no effect,
        /// unlike in SqlCeCommand.
        /// </summary>
        public IDataReader ExecuteReader(CommandBehavior behavior) { return ExecuteReader(); }

        public IDataReader ExecuteReader()
        {
            if (checksumTable == null)
                return command.ExecuteReader();
            SqliteCommand result = new SqliteCommand("SELECT @Checksum", connection.Sqlite);
            result.Parameters.Add(new SqliteParameter("@Checksum", TableChecksum()));
            return result.ExecuteReader();
        }

        /// <summary>
        /// SQL Server gives COUNT(*) and CAST(... AS int) as Int32, where SQLite gives Int64.
        /// </summary>
        public object ExecuteScalar()
        {
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read())
                    return null;
                if (reader.GetDataTypeName(0) == String.Empty && reader.GetValue(0) is long)
                    return reader.GetInt32(0);
                return reader.GetValue(0);
            }
        }

        /// <summary>
        /// CHECKSUM_AGG(BINARY_CHECKSUM(*)): a hash of each row's bytes, the rows combined by
        /// XOR, and NULL for an empty table.
        /// </summary>
        private object TableChecksum()
        {
            int? sum = null;
            using (SqliteCommand rows = new SqliteCommand("SELECT * FROM " + checksumTable, connection.Sqlite))
            using (SqliteDataReader reader = rows.ExecuteReader())
            {
                while (reader.Read())
                {
                    int hash = 0;
                    for (int i = 0; i < reader.FieldCount; i++)
                        foreach (byte b in reader.GetValue(i) as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)))
                            hash = hash * 31 + b;
                    sum = (sum ?? 0) ^ hash;
                }
            }
            return sum.HasValue ? (object)sum.Value : DBNull.Value;
        }
    }
}
