// Stand-in for Microsoft SQL Server, SQL side: runs the T-SQL that reaches TdsServer on SQLite files.
// Each database is one SQLite file; master.mdf lists them (sysdatabases). A name [schema].[table] is the SQLite table [schema.table].
// Statements that SQLite has no equivalent for are recognised by their form; the rest is rewritten and handed on to SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public enum SqlColumnType { Bit, TinyInt, SmallInt, Int, BigInt, Float, NVarChar, UniqueIdentifier, Binary, RowVersion }

    public class SqlColumn
    {
        public string Name;
        public SqlColumnType Type;  // NVarChar and Binary go as (max), RowVersion as binary(8)
    }

    public class SqlResult
    {
        public List<SqlColumn> Columns;    // null: no result set, only the count
        public List<object[]> Rows = new List<object[]>();
        public long RowCount;             // of a result without columns
    }

    public class SqlParam
    {
        public string Name;
        public object Value;
    }

    public class SqlError : Exception
    {
        public int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    public class SqlDatabaseHost
    {
        string                  m_folder;
        SqliteConnection        m_master;
        List<SqlSessionState>   m_sessions = new List<SqlSessionState>();
        int                     m_nextspid = 51;

        public SqlDatabaseHost(string folder)
        {
            m_folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(m_folder);
            string file = Path.Combine(m_folder, "master.mdf");
            m_master = Open(file);
            Exec(m_master, "create table if not exists sysdatabases (name text primary key collate nocase, filename text)");
            Exec(m_master, String.Format("insert or ignore into sysdatabases values ('master', '{0}')", file.Replace("'", "''")));
        }

        public SqlSessionState OpenSession(string database, Action kill)
        {
            lock (this)
            {
                SqlSessionState session = new SqlSessionState(this, m_nextspid++, kill, String.IsNullOrEmpty(database) ? "master" : database);
                m_sessions.Add(session);
                return session;
            }
        }

        internal void Close(SqlSessionState session)
        {
            lock (this)
            {
                m_sessions.Remove(session);
            }
        }

        internal List<Guid> ConnectionIds()
        {
            lock (this)
            {
                return m_sessions.Select(s => s.ConnectionId).ToList();
            }
        }

        // ends the sessions whose current database is dbname, but the caller's
        internal void Kill(string dbname, SqlSessionState caller)
        {
            List<SqlSessionState> victims;
            lock (this)
            {
                victims = m_sessions.Where(s => s != caller && String.Equals(s.Database, dbname, StringComparison.OrdinalIgnoreCase)).ToList();
                m_sessions.RemoveAll(victims.Contains);
            }
            foreach (SqlSessionState victim in victims)
            {
                victim.Kill();
            }
        }

        // a query on master's own tables, e.g. master.dbo.sysdatabases
        internal SqlResult QueryMaster(string sql)
        {
            lock (this)
            {
                return SqlSessionState.Run(m_master, sql, null);
            }
        }

        // the database's name as registered and its file, or null
        internal string[] Find(string dbname)
        {
            lock (this)
            {
                SqlResult res = SqlSessionState.Run(m_master, "select name, filename from sysdatabases where name = @name", new List<SqlParam> { new SqlParam { Name = "@name", Value = dbname } });
                return res.Rows.Count == 0 ? null : new string[] { (string)res.Rows[0][0], (string)res.Rows[0][1] };
            }
        }

        internal void CreateDatabase(string dbname, string file)
        {
            lock (this)
            {
                if (Find(dbname) != null)
                    throw new SqlError(1801, String.Format("Database '{0}' already exists. Choose a different database name.", dbname));
                if (file == null)
                {
                    file = Path.Combine(m_folder, dbname + ".mdf");
                    File.Delete(file);
                    Open(file).Dispose();
                }
                else if (!File.Exists(file))
                {
                    throw new SqlError(5120, String.Format("Unable to open the physical file \"{0}\".", file));
                }
                SqlSessionState.Run(m_master, "insert into sysdatabases values (@name, @file)", new List<SqlParam> { new SqlParam { Name = "@name", Value = dbname }, new SqlParam { Name = "@file", Value = file } });
            }
        }

        internal void DropDatabase(string dbname)
        {
            lock (this)
            {
                string[] db = Find(dbname);
                if (db == null || String.Equals(db[0], "master", StringComparison.OrdinalIgnoreCase))
                    throw new SqlError(3701, String.Format("Cannot drop the database '{0}', because it does not exist or you do not have permission.", dbname));
                SqlSessionState.Run(m_master, "delete from sysdatabases where name = @name", new List<SqlParam> { new SqlParam { Name = "@name", Value = dbname } });
                File.Delete(db[1]);
            }
        }

        internal static SqliteConnection Open(string file)
        {
            SqliteConnection conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false, DefaultTimeout = 3 }.ToString());
            conn.Open();
            return conn;
        }

        internal static void Exec(SqliteConnection conn, string sql)
        {
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }
    }

    public class SqlSessionState : IDisposable
    {
        const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        SqlDatabaseHost     m_host;
        Action              m_kill;
        SqliteConnection    m_conn;
        string              m_logindb;
        string              m_bulktable;
        bool                m_intrans;

        internal SqlSessionState(SqlDatabaseHost host, int spid, Action kill, string database)
        {
            m_host = host;
            m_kill = kill;
            Spid = spid;
            ConnectionId = Guid.NewGuid();
            Use(database);
            m_logindb = Database;
        }

        public int Spid { get; }
        public Guid ConnectionId { get; }
        public string Database { get; private set; }

        public IEnumerable<SqlResult> ExecuteBatch(string sql, List<SqlParam> parameters)
        {
            foreach (string stmt in Split(sql))
            {
                foreach (SqlResult res in Execute(stmt, parameters))
                {
                    yield return res;
                }
            }
        }

        public void BeginTransaction()
        {
            SqlDatabaseHost.Exec(m_conn, "begin");
            m_intrans = true;
        }

        public void CommitTransaction()
        {
            m_intrans = false;
            SqlDatabaseHost.Exec(m_conn, "commit");
        }

        public void RollbackTransaction()
        {
            m_intrans = false;
            SqlDatabaseHost.Exec(m_conn, "rollback");
        }

        public void Reset()
        {
            if (m_intrans)
            {
                RollbackTransaction();
            }
            if (Database != m_logindb)
            {
                Use(m_logindb);
            }
        }

        public long BulkInsert(List<string> columns, List<object[]> rows)
        {
            string sql = String.Format("insert into {0} ({1}) values ({2})", m_bulktable,
                String.Join(",", columns.Select(c => "[" + c + "]")), String.Join(",", columns.Select((c, i) => "@p" + i)));
            foreach (object[] row in rows)
            {
                Run(m_conn, sql, row.Select((v, i) => new SqlParam { Name = "@p" + i, Value = v }).ToList());
            }
            return rows.Count;
        }

        internal void Kill()
        {
            m_kill();
        }

        public void Dispose()
        {
            m_host.Close(this);
            if (m_conn != null)
            {
                m_conn.Dispose();
            }
        }

        void Use(string dbname)
        {
            string[] db = m_host.Find(dbname);
            if (db == null)
                throw new SqlError(911, String.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", dbname));
            if (m_conn != null)
            {
                m_conn.Dispose();
            }
            m_conn = SqlDatabaseHost.Open(db[1]);
            Database = db[0];
        }

        // statements of a batch: split at ';' outside quotes and brackets
        static List<string> Split(string sql)
        {
            List<string> stmts = new List<string>();
            int start = 0;
            char quote = '\0';
            for (int i = 0; i <= sql.Length; i++)
            {
                char c = i < sql.Length ? sql[i] : ';';
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '\'' || c == '"')
                {
                    quote = c;
                }
                else if (c == '[')
                {
                    quote = ']';
                }
                else if (c == ';')
                {
                    // Only ';' ends a statement, so T-SQL that separates statements without it, as
                    // SQL Server accepts, reaches SQLite as one statement.
                    string stmt = sql.Substring(start, Math.Min(i, sql.Length) - start).Trim();
                    if (stmt.Length > 0)
                        stmts.Add(stmt);
                    start = i + 1;
                }
            }
            return stmts;
        }

        static SqlResult Done(long count)
        {
            return new SqlResult { RowCount = count };
        }

        IEnumerable<SqlResult> Execute(string stmt, List<SqlParam> parameters)
        {
            Match m;
            if ((m = Regex.Match(stmt, @"^SET\s+FMTONLY\s+ON\s+(.*?)\s+SET\s+FMTONLY\s+OFF\s*(.*)$", Opts)).Success)
            {
                // column metadata only
                SqlResult res = Run(m_conn, Translate(m.Groups[1].Value), parameters);
                // The statement has already run in full, changes included, and only its rows are
                // dropped; SQL Server under FMTONLY ON returns the metadata without executing it.
                res.Rows.Clear();
                yield return res;
                if (m.Groups[2].Length > 0)
                {
                    foreach (SqlResult more in Execute(m.Groups[2].Value, parameters))
                        yield return more;
                }
            }
            else if ((m = Regex.Match(stmt, @"^use\s+\[?([^\]]+)\]?$", Opts)).Success)
            {
                Use(m.Groups[1].Value);
                yield return Done(0);
            }
            else if ((m = Regex.Match(stmt, @"^create\s+database\s+\[(.+)\]$", Opts)).Success)
            {
                m_host.CreateDatabase(m.Groups[1].Value, null);
                yield return Done(0);
            }
            else if ((m = Regex.Match(stmt, @"^exec\s+sp_attach_db\s+'((?:[^']|'')*)'\s*,\s*'((?:[^']|'')*)'", Opts)).Success)
            {
                m_host.CreateDatabase(m.Groups[1].Value.Replace("''", "'"), m.Groups[2].Value.Replace("''", "'"));
                yield return Done(0);
            }
            else if ((m = Regex.Match(stmt, @"^drop\s+database\s+\[(.+)\]$", Opts)).Success)
            {
                m_host.DropDatabase(m.Groups[1].Value);
                yield return Done(0);
            }
            else if ((m = Regex.Match(stmt, @"^declare\s+@spid\b.*\bKILL\b.*?db_id\('((?:[^']|'')*)'\)", Opts)).Success)
            {
                m_host.Kill(m.Groups[1].Value.Replace("''", "'"), this);
                yield return Done(0);
            }
            else if (Regex.IsMatch(stmt, @"^(set|grant|alter\s+database|create\s+schema)\s", Opts))
            {
                // settings and rights: accepted without effect
                yield return Done(0);
            }
            else if ((m = Regex.Match(stmt, @"^insert\s+bulk\s+(\S+)", Opts)).Success)
            {
                m_bulktable = Translate(m.Groups[1].Value);
                yield return Done(0);
            }
            else if (Regex.IsMatch(stmt, @"^select\s+@@trancount$", Opts))
            {
                // Gives at most 1, whereas SQL Server counts each nested BEGIN TRANSACTION.
                yield return Scalar("", SqlColumnType.Int, m_intrans ? 1 : 0);
            }
            else if ((m = Regex.Match(stmt, @"^exec\s+\S*sp_tablecollations_100\s+N?'(.*)'$", Opts)).Success)
            {
                yield return Collations(Translate(m.Groups[1].Value.Replace("''", "'")));
            }
            else if ((m = Regex.Match(stmt, @"\bmaster\.dbo\.sysdatabases\b", Opts)).Success)
            {
                yield return m_host.QueryMaster(Translate(stmt.Remove(m.Index, m.Length).Insert(m.Index, "sysdatabases")));
            }
            else if ((m = Regex.Match(stmt, @"^select\s+physical_name\s+from\s+(?:\[([^\]]+)\]|(\w+))\.sys\.database_files\b", Opts)).Success)
            {
                string name = m.Groups[1].Value + m.Groups[2].Value;
                string[] db = m_host.Find(name);
                if (db == null)
                    throw new SqlError(911, String.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name));
                yield return Scalar("physical_name", SqlColumnType.NVarChar, db[1]);
            }
            else if ((m = Regex.Match(stmt, @"^select\s+connection_id\s+from\s+sys\.dm_exec_connections(\s+where\s+session_id\s*=\s*@@spid)?$", Opts)).Success)
            {
                SqlResult res = Scalar("connection_id", SqlColumnType.UniqueIdentifier, ConnectionId);
                if (!m.Groups[1].Success)
                {
                    res.Rows = m_host.ConnectionIds().Select(id => new object[] { id }).ToList();
                }
                yield return res;
            }
            else if ((m = Regex.Match(stmt, @"^dbcc\s+checkident\s*\(\s*'((?:[^']|'')*)'\s*,\s*reseed\s*,\s*(-?\d+)\s*\)$", Opts)).Success)
            {
                string table = Translate(m.Groups[1].Value.Replace("''", "'")).Trim('[', ']');
                Run(m_conn, "update __identity set cur = @value where tab = @tab collate nocase", new List<SqlParam> { new SqlParam { Name = "@value", Value = long.Parse(m.Groups[2].Value) }, new SqlParam { Name = "@tab", Value = table } });
                yield return Done(0);
            }
            else if ((m = Regex.Match(stmt, @"^drop\s+index\s+(.+)$", Opts)).Success)
            {
                // [schema].[table].[index]: index names are kept per table
                yield return Run(m_conn, String.Format("drop index [{0}]", m.Groups[1].Value.Replace("].[", ".").Trim('[', ']')), parameters);
            }
            else if ((m = Regex.Match(stmt, @"^create\s+table\s+", Opts)).Success)
            {
                yield return CreateTable(Translate(stmt));
            }
            else
            {
                string sql = Translate(stmt);
                sql = Regex.Replace(sql, @"^(create\s+(?:unique\s+)?index\s+)\[([^\]]+)\](\s+on\s+)\[([^\]]+)\]", "$1[$4.$2]$3[$4]", Opts);
                yield return Run(m_conn, sql, parameters);
            }
        }

        SqlResult Scalar(string name, SqlColumnType type, object value)
        {
            SqlResult res = new SqlResult { Columns = new List<SqlColumn> { new SqlColumn { Name = name, Type = type } } };
            res.Rows.Add(new object[] { value });
            return res;
        }

        // what SqlBulkCopy reads after the column metadata: a row per column, its collation name 4th
        SqlResult Collations(string table)
        {
            SqlResult cols = Run(m_conn, String.Format("select cid + 1, name from pragma_table_info('{0}')", table.Trim('[', ']').Replace("'", "''")), null);
            SqlResult res = new SqlResult { Columns = new List<SqlColumn> {
                new SqlColumn { Name = "colid", Type = SqlColumnType.Int },
                new SqlColumn { Name = "name", Type = SqlColumnType.NVarChar },
                new SqlColumn { Name = "tds_collation_100", Type = SqlColumnType.Binary },
                new SqlColumn { Name = "collation_name", Type = SqlColumnType.NVarChar } } };
            // Both collation columns stay null, unlike SQL Server, which fills them per column.
            res.Rows = cols.Rows.Select(r => new object[] { Convert.ToInt32(r[0]), r[1], null, null }).ToList();
            return res;
        }

        // identity (seed,increment) and rowversion columns are kept by triggers
        SqlResult CreateTable(string sql)
        {
            string table = Regex.Match(sql, @"^create\s+table\s+\[([^\]]+)\]", Opts).Groups[1].Value;
            Match ident = Regex.Match(sql, @"\[?(\w+)\]?\s+\w+\s+identity\s*\(\s*(-?\d+)\s*,\s*(-?\d+)\s*\)", Opts);
            if (ident.Success)
            {
                // The identity column becomes bigint whatever its declared type, so it is reported
                // as bigint, unlike SQL Server, which keeps the declared type.
                sql = sql.Remove(ident.Index, ident.Length).Insert(ident.Index, String.Format("[{0}] bigint", ident.Groups[1].Value));
            }
            SqlResult res = Run(m_conn, sql, null);
            if (ident.Success)
            {
                SqlDatabaseHost.Exec(m_conn, "create table if not exists __identity (tab text primary key collate nocase, seed integer, incr integer, cur integer, used integer)");
                SqlDatabaseHost.Exec(m_conn, String.Format("insert or replace into __identity values ('{0}', {1}, {2}, {1}, 0)", table.Replace("'", "''"), ident.Groups[2].Value, ident.Groups[3].Value));
                // Only an insert that leaves the column null gets a value, and an explicit value
                // is kept without moving the counter. SQL Server rejects explicit values unless
                // IDENTITY_INSERT is on, and SET statements are ignored here.
                SqlDatabaseHost.Exec(m_conn, String.Format(
                    "create trigger [{0}.identity] after insert on [{0}] when new.[{1}] is null begin " +
                    "update __identity set cur = case when used then cur + incr else cur end, used = 1 where tab = '{2}'; " +
                    "update [{0}] set [{1}] = (select cur from __identity where tab = '{2}') where rowid = new.rowid; end",
                    table, ident.Groups[1].Value, table.Replace("'", "''")));
            }
            foreach (Match rv in Regex.Matches(sql, @"\[([^\]]+)\]\s+(rowversion|timestamp)\b", Opts))
            {
                SqlDatabaseHost.Exec(m_conn, "create table if not exists __dbts (v integer)");
                SqlDatabaseHost.Exec(m_conn, "insert into __dbts select 0 where not exists (select 1 from __dbts)");
                foreach (string ev in new string[] { "insert", "update" })
                {
                    SqlDatabaseHost.Exec(m_conn, String.Format(
                        "create trigger [{0}.{1}.{2}] after {2} on [{0}] begin update __dbts set v = v + 1; " +
                        "update [{0}] set [{1}] = (select v from __dbts) where rowid = new.rowid; end", table, rv.Groups[1].Value, ev));
                }
            }
            return res;
        }

        // T-SQL to SQLite: [s].[t] -> [s.t], N'..' -> '..', object_id(), sys.columns, sys.indexes
        static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\[([^\]]*)\]\s*\.\s*\[([^\]]*)\]", "[$1.$2]");
            sql = Regex.Replace(sql, @"(?<![\w\]])N'", "'");
            sql = Regex.Replace(sql, @"\(\s*max\s*\)", "(1073741823)", Opts);
            // Only object_id and Name are offered, far fewer columns than SQL Server's
            // sys.columns.
            sql = Regex.Replace(sql, @"\bsys\.columns\b",
                "(select m.rowid as object_id, p.name as Name from sqlite_master m, pragma_table_info(m.name) p where m.type in ('table','view'))", Opts);
            sql = Regex.Replace(sql, @"\bsys\.indexes\b",
                "(select substr(i.name, length(i.tbl_name) + 2) as name, t.rowid as object_id from sqlite_master i, sqlite_master t where i.type = 'index' and t.type = 'table' and t.name = i.tbl_name)", Opts);
            return Regex.Replace(sql, @"\bobject_id\s*\(\s*([^,()]+?)\s*(?:,\s*([^,()]+?)\s*)?\)", m => String.Format(
                "(select rowid from sqlite_master where name = replace(replace({0},'[',''),']','') collate nocase and type {1})", m.Groups[1].Value,
                m.Groups[2].Success ? String.Format("= (case upper({0}) when 'U' then 'table' when 'V' then 'view' end)", m.Groups[2].Value) : "in ('table','view')"), Opts);
        }

        internal static SqlResult Run(SqliteConnection conn, string sql, List<SqlParam> parameters)
        {
            try
            {
                using (SqliteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    if (parameters != null)
                    {
                        foreach (SqlParam par in parameters)
                        {
                            if (sql.IndexOf(par.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                                cmd.Parameters.AddWithValue(par.Name, ToSqlite(par.Value));
                        }
                    }
                    using (SqliteDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.FieldCount == 0)
                            return Done(Math.Max(0, rdr.RecordsAffected));
                        SqlResult res = new SqlResult { Columns = new List<SqlColumn>() };
                        bool read = rdr.Read();
                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            res.Columns.Add(new SqlColumn { Name = rdr.GetName(i), Type = ColumnType(rdr.GetDataTypeName(i)) });
                        }
                        for (; read; read = rdr.Read())
                        {
                            object[] row = new object[rdr.FieldCount];
                            rdr.GetValues(row);
                            res.Rows.Add(row);
                        }
                        foreach (SqlColumn col in res.Columns.Where(c => c.Type == SqlColumnType.Int))
                        {
                            int i = res.Columns.IndexOf(col);
                            // The wire type follows the values: an int column holding a value
                            // outside int's range is reported as bigint, while SQL Server reports
                            // the declared type.
                            if (res.Rows.Any(r => r[i] is long && ((long)r[i] > int.MaxValue || (long)r[i] < int.MinValue)))
                                col.Type = SqlColumnType.BigInt;
                        }
                        foreach (object[] row in res.Rows)
                        {
                            for (int i = 0; i < row.Length; i++)
                                row[i] = FromSqlite(row[i], res.Columns[i].Type);
                        }
                        return res;
                    }
                }
            }
            catch (SqliteException ex)
            {
                throw new SqlError(ex.SqliteErrorCode == 19 ? 2627 : 50000, ex.Message);
            }
        }

        // a declared type (or SQLite's storage class for an expression) as the column type on the wire
        static SqlColumnType ColumnType(string decl)
        {
            decl = decl.Trim().ToLowerInvariant();
            switch (decl)
            {
                case "bit": return SqlColumnType.Bit;
                case "tinyint": return SqlColumnType.TinyInt;
                case "smallint": return SqlColumnType.SmallInt;
                case "int":
                case "integer": return SqlColumnType.Int;
                case "bigint": return SqlColumnType.BigInt;
                case "real":
                case "float":
                case "double precision": return SqlColumnType.Float;
                case "uniqueidentifier": return SqlColumnType.UniqueIdentifier;
                case "rowversion":
                case "timestamp": return SqlColumnType.RowVersion;
                case "blob": return SqlColumnType.Binary;
            }
            // Any other declared type, e.g. datetime or decimal, is sent as nvarchar text, whereas
            // SQL Server returns those types.
            return SqlColumnType.NVarChar;
        }

        static object ToSqlite(object value)
        {
            if (value == null)
                return DBNull.Value;
            if (value is bool)
                return (bool)value ? 1L : 0L;
            if (value is Guid)
                return ((Guid)value).ToByteArray();
            return value;
        }

        static object FromSqlite(object value, SqlColumnType type)
        {
            if (value == null || value == DBNull.Value)
                return null;
            switch (type)
            {
                case SqlColumnType.Bit: return Convert.ToInt64(value) != 0;
                case SqlColumnType.TinyInt: return Convert.ToByte(value);
                case SqlColumnType.SmallInt: return Convert.ToInt16(value);
                case SqlColumnType.Int: return Convert.ToInt32(value);
                case SqlColumnType.BigInt: return Convert.ToInt64(value);
                case SqlColumnType.Float: return Convert.ToDouble(value);
                case SqlColumnType.UniqueIdentifier: return value is byte[] ? new Guid((byte[])value) : Guid.Parse(value.ToString());
                case SqlColumnType.RowVersion: return BitConverter.GetBytes(Convert.ToInt64(value)).Reverse().ToArray();
                case SqlColumnType.Binary: return value is byte[] ? value : Encoding.UTF8.GetBytes(value.ToString());
            }
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
