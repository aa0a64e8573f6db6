/*
 * Implements a SQL Server engine for the data-object layer: it creates, attaches and drops
 * databases, opens connections on a schema, builds SQL text for reading, deleting and changing
 * tables, and assembles SqlDataAdapter commands that save DataTable changes. Connect stores the
 * connection, its connection string and the schema (m_schema), and later statements use that
 * schema to qualify names as [schema].[name], so a Connect call must come before the query and DDL
 * methods. Commands are bound to the base class's current Transaction, and data commands also use
 * CommandTimeout. Errors pass through HandleException, which converts broken connections and
 * server-not-found codes into PnPException. Schema changes run through AlterTableSQL, which then
 * invalidates adapters and row readers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Collections.Specialized;

using Autodesk.ProcessPower.DataObjects.Expression;
using Autodesk.ProcessPower.DataObjects.DataTypes;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    /// <summary>
    /// Fills and reads the Connection, Transaction, Mode, DbName and OwnConnection state kept by
    /// PnPDbEngine, and reports itself as EngineType.MSSQL.
    /// </summary>
    public class PnPMsSQLDbEngine : PnPDbEngine
    {

        /// <summary>
        /// Created once in the constructor with a true flag and used by GetReader to render filter
        /// expressions as SQL; FilterFormatter builds separate instances with false.
        /// </summary>
        PnPSQLFormatter m_sqlformatter;
        /// <summary>
        /// Connection string of the current connection, set by both Connect paths; for an adopted
        /// connection it is whatever that connection reports.
        /// </summary>
        string          m_connstring;
        /// <summary>
        /// Schema used to qualify every table, view and index name in generated SQL. Connect sets
        /// it to the "schema" parameter or to "dbo"; CreateDatabase also overwrites it with the
        /// requested schema, and DropDatabase reads it to decide whether to drop anything.
        /// </summary>
        string          m_schema;

        #region DbEngine Properties
        /// <summary>
        /// Longest prefix kept from a public table or index name before a numeric suffix is added,
        /// e.g. a 60-character name is cut to its first 56 characters and may then become 57
        /// characters with a suffix of 1.
        /// </summary>
        const int MAXTABLENAME = 56;
        const int DB_E_NOTABLE = -2146232060;

        #endregion
        #region DbEngine Methods
        /// <summary>
        /// A new engine starts unconnected with an empty connection string; m_schema stays null
        /// until Connect or CreateDatabase assigns it.
        /// </summary>
        public PnPMsSQLDbEngine()
        {
            m_sqlformatter = new PnPMsSQLFormatter(this, true);
            m_connstring = String.Empty;
        }
        public override EngineType GetEngineType()
        {
            return EngineType.MSSQL;
        }

        //
        //Database
        public int CommandTimeout
        {
            get
            {
                // The environment variable is read on every access, so a changed value applies to
                // commands created afterwards. A missing variable keeps 30 seconds, and a value
                // that int.Parse rejects is swallowed and also gives 30, e.g. "120" gives 120
                // while "abc" gives 30.
                int timeout = 30;
                try
                {
                    string to = Environment.GetEnvironmentVariable("PlantSqlCommandTimeout");
                    if (to != null) timeout = int.Parse(to);
                }
                catch
                {
                }
                return timeout;
            }
        }

/// <summary>
/// Create database
/// </summary>
/// <param name="parameters"></param>
/// <returns></returns>
        public override bool CreateDatabase(Dictionary<string, object> parameters)
        {
         //Check parameter
            if (parameters == null)
                throw new System.NullReferenceException();

            // Keys are matched case-insensitively and split into the five special keys handled
            // below and everything else, which is copied into dbparams as connection-string
            // settings for the private overload. Attach defaults to false and GrantPublicRole to
            // true when absent.
            string dbname = String.Empty;
            string dbfile = String.Empty;
            string schema = String.Empty;

            bool bAttach = false;
            bool bGrantPublicRole = true;
            Dictionary<string, object> dbparams = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (string key in parameters.Keys)
            {
                if (String.Compare(key, "Initial Catalog", true) == 0)
                {
                    dbname = Convert.ToString(parameters[key]);
                }
                else if (String.Compare(key, "AttachDBFilename", true) == 0)
                {
                    dbfile = Convert.ToString(parameters[key]);
                }
                else if (String.Compare(key, "Attach", true) == 0)
                {
                    bAttach = Convert.ToBoolean(parameters[key]);
                }
                else if (String.Compare(key, "GrantPublicRole", true) == 0)
                    {
                    bGrantPublicRole = Convert.ToBoolean(parameters[key]);
                }
                else if (String.Compare(key, "Schema", true) == 0)
                {
                    schema = Convert.ToString(parameters[key]);
                }
                else
                {
                    dbparams.Add(key, parameters[key]);
                }
            }

            // The private overload receives only the non-special keys, so the catalog name never
            // reaches the connection string there.
            CreateDatabase(dbparams, dbname, schema, dbfile, bAttach, bGrantPublicRole);

            // The result is just the Attach flag, telling the caller whether an existing file was
            // attached rather than a new database created; failures arrive as exceptions from the
            // private overload.
            return bAttach;
        }
        /// <summary>
        /// Opens a temporary connection to master, since the target database may not exist yet,
        /// then creates or attaches the database, configures it, optionally grants the public role
        /// and creates a schema, and returns to master before closing. Without attach, an existing
        /// database of the same name is left as it is and only the schema step runs against it.
        /// </summary>
        private void CreateDatabase(Dictionary<string, object> parameters, string dbname, string schema, string dbfile, bool bAttach, bool bGrantPublicRole)
        {
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            foreach (string key in parameters.Keys)
            {
                csb.Add(key, parameters[key]);
            }
            // Master is forced whatever the settings contain: create database, sp_attach_db and
            // the later use statements all have to run from a database that is guaranteed to
            // exist.
            csb["Initial Catalog"] = "master";
            string connstr = csb.ConnectionString;

            using (var conn = new SqlConnection())
            {
                conn.ConnectionString = connstr;
                conn.Open();
                string sql = String.Empty;
                string log = String.Empty;

                if (!String.IsNullOrEmpty(dbfile))
                {
                    // The log file path is the data file path with its extension changed, e.g.
                    // plant.mdf gives plant.ldf; only the attach branch uses it.
                    log = Path.ChangeExtension(dbfile, "ldf");
                }
                bool dbexists = false;

                using (var com = conn.CreateCommand())
                {
                    // Storing the schema here matters for DropDatabase, which returns without
                    // dropping when m_schema is non-empty and not dbo.
                    m_schema = schema;
                    if (!bAttach)
                    {
                        // verify if the database is already exists
                        com.CommandText = String.Format("select name from master.dbo.sysdatabases where [name]='{0}'", dbname.Replace("'", "''"));
                        // A non-null scalar means sysdatabases already holds a row with that name.
                        // The name is placed in a string literal with single quotes doubled, e.g.
                        // O'Neil becomes O''Neil.
                        dbexists = com.ExecuteScalar() != null;
                        sql = String.Format("create database [{0}]", dbname);
                    }
                    else
                    {
                        // Attaching needs the data file path; without it the call fails with
                        // InvalidParameter before any command runs.
                        if (String.IsNullOrEmpty(dbfile))
                            throw PnPException.Create(PnPCompletionStatus.InvalidParameter);

                        // Attaches with the database name, data file and derived log file, each
                        // quote-doubled inside its literal. dbexists stays false on this path, so
                        // the snapshot setting and the grant below are applied to attached
                        // databases as well.
                        sql = String.Format("exec sp_attach_db '{0}','{1}','{2}'", dbname.Replace("'", "''"), dbfile.Replace("'", "''"), log.Replace("'", "''"));
                    }

                    if(!dbexists)
                    {
                        com.CommandText = sql;
                        com.ExecuteNonQuery();
                        // Runs only for a database created or attached by this call. With
                        // read_committed_snapshot on, SQL Server serves ReadCommitted readers, the
                        // level StartTransaction uses, from row versions instead of making them
                        // wait on writers' locks.
                        com.CommandText = String.Format("alter database [{0}] set read_committed_snapshot on", dbname);
                        com.ExecuteNonQuery();
                    }

                    // Switching this connection into the new database makes the grant and create
                    // schema statements apply there rather than to master.
                    com.CommandText = String.Format("use [{0}]", dbname);
                    com.ExecuteNonQuery();

                    // The grant is skipped for a database that already existed, so rerunning
                    // creation does not change its permissions.
                    if (!dbexists & bGrantPublicRole)
                    {
                        com.CommandText = "grant control to public";
                        com.ExecuteNonQuery();
                    }
                    // Runs whenever a schema name was supplied, independently of whether the
                    // database was just created.
                    if(!String.IsNullOrEmpty(schema))
                    {
                        com.CommandText = String.Format("create schema [{0}]", schema);
                        com.ExecuteNonQuery();
                    }

                    // Returning to master leaves the connection pointing away from the new
                    // database before it is closed.
                    com.CommandText = "use [master]";
                    com.ExecuteNonQuery();
                }
                conn.Close();
            }
        }

        /// <summary>
        /// Drops the connected database only when m_schema is empty or "dbo" (any case); with any
        /// other schema the method returns at once and the database and connection are left
        /// untouched.
        /// </summary>
        public override void DropDatabase()
        {
            if(!String.IsNullOrEmpty(m_schema) && String.Compare(m_schema,"dbo",StringComparison.OrdinalIgnoreCase) != 0)
            {
                return;
            }

        var conn = (SqlConnection)Connection;
        // The name is captured before "use [master]" below changes conn.Database.
        string dbname = conn.Database;
        DbCommand com = conn.CreateCommand();

        com.CommandText = "use [master]";
        com.ExecuteNonQuery();

            // Kills every session attached to the database, stepping through their spids in
            // ascending order, because drop database fails while other connections use it.
            // Switching this session to master first keeps it out of the loop, so the drop can run
            // on it afterwards.
            com.CommandText = String.Format("DECLARE @spid int SELECT @spid = min(spid) from master.dbo.sysprocesses where dbid = db_id('{0}') WHILE @spid IS NOT NULL BEGIN EXECUTE ('KILL ' + @spid) SELECT @spid = min(spid) from master.dbo.sysprocesses where dbid = db_id('{0}') AND spid > @spid END", dbname.Replace("'", "''"));
            com.ExecuteNonQuery();

            com.CommandText = String.Format("drop database [{0}]", dbname);
            com.ExecuteNonQuery();

            // Releases the engine's connection, which now points at master.
            this.Disconnect();
        }

        /// <summary>
        /// Returns the physical path of the named catalog's data (ROWS) file by querying
        /// [catalog].sys.database_files. Only the keys other than Initial Catalog, AttachDBFilename
        /// and Attach are used to connect, and only when the engine is not already connected. Any
        /// error is swallowed, so an empty string means the file was not found or the query failed.
        /// </summary>
        public override string DatabaseFileName(Dictionary<string, object> parameters)
        {
            //Check parameter
            if (parameters == null)
                throw new System.NullReferenceException();

            string dbname = String.Empty;
            string dbfile = String.Empty;
            Dictionary<string, object> dbparams = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (string key in parameters.Keys)
            {
                if (String.Compare(key, "Initial Catalog", true) == 0)
                {
                    dbname = Convert.ToString(parameters[key]);
                }
                else if (String.Compare(key, "AttachDBFilename", true) == 0)
                {
                    dbfile = Convert.ToString(parameters[key]);
                }
                else if (String.Compare(key, "Attach", true) == 0)
                {
                    Convert.ToBoolean(parameters[key]);
                }
                else
                {
                    dbparams.Add(key, parameters[key]);
                }
            }
            string dfile = String.Empty;

            // bConnected records that this call opened the connection, so the finally block
            // disconnects only a connection it created and leaves a caller's connection open.
            bool bConnected = false;
            try
            {
                if(!IsConnected)
                {
                    this.Connect(dbparams);
                    bConnected = true;
                }

                using (SqlCommand com = new SqlCommand(String.Format("Select physical_name from [{0}].sys.database_files where type_desc='ROWS'", dbname), (SqlConnection)Connection))
                {
                    com.Transaction = (SqlTransaction)Transaction;
                    com.Prepare();
                    using (SqlDataReader rdr = com.ExecuteReader())
                    {

                        // Only the first ROWS row is read; a database with several data files
                        // reports whichever row the server returns first.
                        if (rdr.Read())
                        {
                            dfile = rdr.GetString(0);
                        }
                        rdr.Close();
                    }
                }
            }
            catch (System.Exception )
            {
            }
            finally
            {
                if (bConnected) this.Disconnect();
            }

            return dfile;
        }
        /// <summary>
        /// Connections made without a mode are ReadWrite.
        /// </summary>
        public override void Connect(Dictionary<string, object> parameters)
        {
            this.Connect(parameters, PnPConnectionMode.ReadWrite);
        }

        /// <summary>
        /// Builds the connection string on top of defaults: pooling, a 10-second connect timeout,
        /// Windows integrated security and multiple active result sets, which lets a reader from
        /// GetReader stay open while other commands run on the same connection. Caller entries
        /// override these defaults. The "schema" key (any case) is taken out as the schema, default
        /// dbo; keys the builder rejects, such as unknown keywords, are dropped silently.
        /// </summary>
        public override void Connect(Dictionary<string, object> parameters, PnPConnectionMode mode)
        {
            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            csb.Pooling = true;                                                                                             // Default true
            csb.ConnectTimeout = 10;
            csb.IntegratedSecurity = true;
            csb.MultipleActiveResultSets = true;                                                                            // Default false
            string schema = "dbo";
            foreach (KeyValuePair<string, object> entry in parameters)
            {
                if (String.Compare(entry.Key, "schema", true) == 0)
                {
                    schema = (string)entry.Value;
                }
                else
                {
                    try
                    {
                        csb[entry.Key] = entry.Value;
                    }
                    catch
                    {
                    }
                }
            }

            this.Connect(csb.ConnectionString, schema, mode);
        }
        /// <summary>
        /// Refuses a second connection with DbAlreadyConnected. The new connection is opened and
        /// configured before Connection, DbName, the connection string and schema are assigned, so
        /// if opening or the set command throws, the engine is still disconnected.
        /// </summary>
        private void Connect(string connstring, string schema, PnPConnectionMode mode)
        {
            if (IsConnected)
                throw PnPException.Create(PnPCompletionStatus.DbAlreadyConnected);

            this.Mode = mode;

            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = connstring;
            conn.Open();

            using (SqlCommand cmd = conn.CreateCommand())
            {
                // With ANSI_WARNINGS off, SQL Server truncates over-long strings on insert or
                // update instead of raising an error, and applies this for the whole session.
                cmd.CommandText = @"set ansi_warnings off";
                cmd.ExecuteNonQuery();
            }

            
            Connection = conn;
            // DbName is server and database joined by a backslash, e.g. DataSource
            // "srv\SQLEXPRESS" with database "Plant" gives "srv\SQLEXPRESS\Plant".
            DbName = String.Format("{0}\\{1}",conn.DataSource, conn.Database);
            m_connstring = connstring;
            m_schema = schema;
        }

        /// <summary>
        /// Adopts an existing connection, which must be a SqlConnection and must already be open
        /// because a command is executed on it immediately. takeOwnership is stored in
        /// OwnConnection. The schema lookup uses ContainsKey("schema"), so it ignores case only if
        /// the caller's dictionary was built with a case-insensitive comparer.
        /// </summary>
        public override void Connect(IDbConnection iconn, Dictionary<string, object> parameters, PnPConnectionMode mode, bool takeOwnership)
        {
            if (IsConnected)
                throw PnPException.Create(PnPCompletionStatus.DbAlreadyConnected);

            SqlConnection conn = iconn as SqlConnection;
            if (conn == null)
                throw PnPException.Create(PnPCompletionStatus.UnknownProvider);

            string schema = "dbo";
            if (parameters.ContainsKey("schema"))
            {
                schema = (string)parameters["schema"];
            }

            this.Mode = mode;

            using (SqlCommand cmd = conn.CreateCommand())
            {
                // Applies the same ANSI_WARNINGS session setting as the private Connect, so
                // adopted and self-opened connections behave alike on truncation.
                cmd.CommandText = @"set ansi_warnings off";
                cmd.ExecuteNonQuery();
            }

            this.Connection = conn;
            OwnConnection = takeOwnership;
            this.DbName = String.Format("{0}\\{1}", conn.DataSource, conn.Database);
            m_connstring = conn.ConnectionString;
            m_schema = schema;
        }
        
        public override void Disconnect()
        {
            base.Disconnect();
        }

        /// <summary>
        /// Returns false when no SqlConnection is held. Otherwise it takes the part of DataSource
        /// before a backslash, maps ".", "(local)" and "localhost" to this machine's name, and
        /// compares with Environment.MachineName ignoring case; e.g. "(local)\SQLEXPRESS" gives
        /// true, while a DataSource with a protocol prefix or port is compared whole.
        /// </summary>
        public override bool        IsLocalDatabase
        {
            get
            {
                SqlConnection conn = Connection as SqlConnection;
                if (conn == null)
                {
                    return false;
                }
                //verify the database server
                string database = conn.DataSource;
                // IndexOf must be above zero, so a DataSource starting with a backslash is
                // compared unsplit.
                int ind = database.IndexOf('\\');
                string machine = database;
                if (ind > 0)
                {
                    machine = database.Substring(0, ind);
                }
                if (String.Compare(machine, ".") == 0 || String.Compare(machine, "(local)", true) == 0 || String.Compare(machine, "localhost", true) == 0)
                {
                    machine = Environment.MachineName;
                }
                if (String.Compare(machine, Environment.MachineName, true) == 0)
                {
                    return true;
                }
                return false;
            }
        }
        public override bool        IsServerDbms { get { return true; } }

        public override void CompactDatabase(LinkedList <KeyValuePair <string,string>> counters)
        {
        }
        public string Schema { get { return m_schema; } }

        internal void CompactDatabase(string dbname, LinkedList<KeyValuePair<string, string>> counters)
        {
        }
        public override void BackupDatabase()
        {
        }
        /// <summary>
        /// Transactions default to ReadCommitted, which together with the read_committed_snapshot
        /// setting made in CreateDatabase reads versioned rows.
        /// </summary>
        public override void StartTransaction()
        {
            this.StartTransaction(System.Data.IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// Select command text is built by PnPMsSQLSelectCommand, which receives this engine
        /// alongside the table, condition, select list, distinct flag and sort order.
        /// </summary>
        public override PnPDbSelectCommand CreateSelectCommand( string tabname, string condition, StringCollection sellist, bool bDistinct, List <PnPSortItem> orderBy)
        {
            return new PnPMsSQLSelectCommand(this, tabname, condition, sellist, bDistinct, orderBy);
        }

        /// <summary>
        /// Counts the rows of [schema].[tabname] inside the current transaction and returns true
        /// for a count above zero. Errors go to HandleException, which throws only for a broken
        /// connection or a server-not-found code; every other error is swallowed and the method
        /// returns false, so a missing table reads as having no rows.
        /// </summary>
        public override bool TableHasRows(string tabname)
        {
            StringBuilder sqlstr = new StringBuilder(16000);

            CheckEngine();
            try
            {
                // count the rows
                sqlstr.Append(String.Format("select count (*) from [{0}].", m_schema));
                sqlstr.Append(ToIdentifier(tabname));

                using (SqlCommand com = new SqlCommand(sqlstr.ToString(), (SqlConnection)Connection))
                {
                    com.Transaction = (SqlTransaction)Transaction;
                    com.CommandTimeout = CommandTimeout;
                    com.Prepare();
                    object rowcount = com.ExecuteScalar();
                    if (rowcount != null && rowcount != DBNull.Value)
                    {
                        return Convert.ToInt32(rowcount) > 0;
                    }
                }
            }
            catch (SqlException ex)
            {
                HandleException(ex);
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }

            return false;
        }
        /// <summary>
        /// Builds "select [distinct] columns from [schema].[table]", then an optional key list,
        /// filter and sort. Example: sellist {A,B}, pkname "Id", rowids {3,7} and a descending sort
        /// on A give select [A],[B] from [dbo].[T] where [Id] in (3,7) order by [A] desc. A null or
        /// empty sellist selects *.
        /// </summary>
        public override IDataReader GetReader(string    tabname, 
                                              string    pkname, 
                                              LinkedList<int>  rowids, 
                                              PnPSelectFilter   filter, 
                                              StringCollection  sellist, 
                                              bool      bDistinct,
                                              List<PnPSortItem>  orderBy)
        {
            SqlCommand sqlcmd = null;
            IDataReader rdr = null;
            StringBuilder sqlstr = new StringBuilder(16000);

            CheckEngine ();
            try
            {
                // A non-null but empty id list cannot match any row, so null is returned instead
                // of a reader and callers must handle that; a null list means no key restriction
                // at all.
                if(rowids != null && rowids.Count == 0)
                {
                    return null;
                }

                //build the sentence
                sqlstr.Append("select ");
                if (bDistinct)
                {
                    sqlstr.Append("distinct ");
                }

                if (sellist == null || sellist.Count == 0)
                {
                    sqlstr.Append("*");
                }
                else
                {
                    bool bComma = false;
                    foreach(string str in sellist)
                    {
                        if (bComma)
                        {
                            sqlstr.Append(",");
                        }
                        sqlstr.Append(ToIdentifier(str));
                        bComma = true;
                    }
                }

                sqlstr.Append(String.Format(" from [{0}].", m_schema));
                sqlstr.Append(ToIdentifier(tabname));

                bool where = false;
                // The key restriction also needs a primary key name; with an empty pkname the ids
                // are ignored and the query is not limited by key.
                if (rowids != null && rowids.Count > 0 && !String.IsNullOrEmpty(pkname))
                {
                    sqlstr.Append(" where ");
                    AppendPkCondition(sqlstr, pkname, rowids);
                    where = true;
                }

                if (filter != null && filter.Expression != null)
                {
                    // The filter renders itself through m_sqlformatter and is joined to the key
                    // condition with "and", or starts the where clause when there is no key
                    // condition.
                    string wherestr = filter.Expression.ToSQLString(m_sqlformatter);

                    if (where)
                    {
                        sqlstr.Append(" and ");
                        sqlstr.Append(wherestr);
                    }
                    else
                    {
                        sqlstr.Append(" where ");
                        sqlstr.Append(wherestr);
                    }
                }
                if (orderBy != null && orderBy.Count > 0)
                {
                    bool bComma = false;
                    sqlstr.Append(" order by ");
                    foreach (PnPSortItem item in orderBy)
                    {
                        if(bComma)
                        {
                            sqlstr.Append(",");
                        }
                        else
                        {
                            bComma = true;
                        }
                        sqlstr.Append(ToIdentifier(item.SortColumn));
                        if(item.SortDirection == ListSortDirection.Descending)
                        {
                            sqlstr.Append(" desc");
                        }
                    }
                }
                // The command is not in a using block because it is handed to PnPDbDataReader
                // together with its reader; only on failure is it disposed here, before
                // HandleException and the rethrow.
                sqlcmd = new SqlCommand(sqlstr.ToString(), (SqlConnection)Connection);
                sqlcmd.Transaction = (SqlTransaction)Transaction;
                sqlcmd.CommandTimeout = CommandTimeout;
                sqlcmd.Prepare();
                rdr = new PnPDbDataReader(sqlcmd, sqlcmd.ExecuteReader());
            }
            catch (SqlException ex)
            {
                if (sqlcmd != null)
                {
                    sqlcmd.Dispose();
                }
                HandleException(ex);
                throw;
            }
            catch (Exception ex)
            {
                if (sqlcmd != null)
                {
                    sqlcmd.Dispose();
                }
                HandleException(ex);
                throw;
            }

            return rdr;
        }

        /// <summary>
        /// Same query as GetReader, but against the table's _PNP view, which for derived tables
        /// also carries the base table columns.
        /// </summary>
        public override IDataReader GetViewReader(  string    tabname,
                                                    string    pkname,
                                                    LinkedList<int>  rowids,
                                                    PnPSelectFilter   filter,
                                                    StringCollection  sellist,
                                                    bool      bDistinct,
                                                    List<PnPSortItem>  orderBy)
        {
            string viewname = MakeViewName(tabname);

            return GetReader(viewname, pkname, rowids, filter, sellist, bDistinct, orderBy);
        }


        /// <summary>
        /// Deletes the listed key values from [schema].[tabname]. With a null or empty id list, or
        /// an empty pkname, no where clause is added and every row of the table is deleted.
        /// SqlExceptions and other exceptions pass through HandleException and are then rethrown.
        /// </summary>
        public override void DeleteRows(string tabname, string pkname, LinkedList<int> rowids)
        {
            StringBuilder sqlstr = new StringBuilder(16000);
            try
            {
                //Delete rows from the table
                sqlstr.Append(String.Format("delete from [{0}].", m_schema));
                sqlstr.Append(ToIdentifier(tabname));
                if(rowids != null && rowids.Count > 0 && !String.IsNullOrEmpty(pkname))
                {
                    sqlstr.Append(" where ");
                    AppendPkCondition(sqlstr, pkname, rowids);
                }

                using (SqlCommand com = new SqlCommand(sqlstr.ToString(), (SqlConnection)Connection))
                {
                    com.Transaction = (SqlTransaction)Transaction;
                    com.CommandTimeout = CommandTimeout;
                    com.Prepare();
                    com.ExecuteNonQuery();
                }


            }
            catch (SqlException ex)
            {
                HandleException(ex);
                throw;
            }
            catch (Exception ex)
            {
                HandleException(ex);
                throw;
            }
        }

        /// <summary>
        /// Handles the adapter's RowUpdated event. After forwarding the event through
        /// FireRowUpdated, it turns a concurrency error, raised when fewer records were affected
        /// than rows sent, into Continue: always for single insert, update or delete statements,
        /// and for batches only when every reported row is in the Deleted state. Any other error
        /// status is left as reported.
        /// </summary>
        internal void OnRowUpdated (object sender, SqlRowUpdatedEventArgs e)
        {
        FireRowUpdated(e);

        if (e.Status == UpdateStatus.ErrorsOccurred)
            {
                // Filter the Concurrency exception
                DBConcurrencyException cex = e.Errors as DBConcurrencyException;
                if (cex != null)
                {
                    // For example an update batch of 3 rows affecting 2 records has
                    // RecordsAffected 2 below RowCount 3, which is the shortfall this filtering
                    // covers.
                    if (e.RecordsAffected < e.RowCount)
                    {
                        switch (e.StatementType)
                        {
                            case StatementType.Delete:
                            case StatementType.Update:
                            case StatementType.Insert:
                            {
                                // Filter
                                e.Status = UpdateStatus.Continue;
                            }
                                break;
                            case StatementType.Batch:
                                //Copy the rows in error to r.
                                if (cex.RowCount > 0)
                                {
                                    // The exception's rows are copied out so their states can be
                                    // checked; a single row that is not Deleted keeps the batch in
                                    // error.
                                    DataRow[] rows = new DataRow[cex.RowCount];
                                    cex.CopyToRows(rows);
                                    bool filterErr = true;
                                    foreach (DataRow r in rows)
                                    {
                                        // Deleted rows have already been deleted so failure is OK, the rest are genuine errors
                                        if (r.RowState != DataRowState.Deleted)
                                        {
                                            filterErr = false;
                                            break;
                                        }
                                    }
                                    if (filterErr)
                                    {
                                        // Filter
                                        e.Status = UpdateStatus.Continue;
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }

        internal void OnRowUpdating (object sender, SqlRowUpdatingEventArgs e)
        {
        }
        
        protected override DbDataAdapter CreatePnPGenericAdapter(DataTable tab)
        {
            SqlDataAdapter adapter = new SqlDataAdapter();

            // With UpdateBatchSize above 1 the adapter sends several rows per round trip, which
            // produces the Batch statement type handled in OnRowUpdated.
            adapter.UpdateBatchSize = UpdateBatchSize;
            adapter.RowUpdating += new SqlRowUpdatingEventHandler(OnRowUpdating);
            adapter.RowUpdated  += new SqlRowUpdatedEventHandler(OnRowUpdated);


            string sqlstr = String.Empty;
            /////////////////////////////////////////////
            //Create the select command
            SqlCommand sqlcmd = new SqlCommand(String.Format("select * from [{0}].{1}", m_schema, ToIdentifier(tab.TableName)), (SqlConnection)Connection);
            sqlcmd.Transaction = (SqlTransaction)Transaction;

            // UpdatedRowSource None means nothing returned by the server is written back into the
            // DataRow; ADO.NET batching also requires this or output parameters only.
            sqlcmd.UpdatedRowSource = UpdateRowSource.None;
            sqlcmd.CommandTimeout = CommandTimeout;
            adapter.SelectCommand = sqlcmd;

            /////////////////////////////////////////////
            //Create the update command
            sqlstr = String.Format("update [{0}].{1} set ", m_schema, ToIdentifier(tab.TableName));
            bool bComma = false;
            //Use all the columns except primary keys as the SET
            for (int i = 0; i < tab.Columns.Count; i++)
            {
                DataColumn col = tab.Columns[i];
                // RowVersion columns map to SQL Server rowversion, which the server fills and
                // which cannot be assigned, so they never appear in SET or VALUES.
                if (col.DataType == typeof(RowVersion))
                    continue;
                // Key columns stay out of SET and are matched in WHERE by their original values,
                // so an edited key value is not written; the row is found by its key as it was
                // read.
                if (IsPrimaryKey(tab, col)) continue;

                if (bComma)
                    sqlstr += ",";
                bComma = true;
                sqlstr += ToIdentifier (col.ColumnName);
                sqlstr += "=";
                // Parameter names come from the column index, not its name, e.g. the fourth
                // column, index 3, becomes @D3, so the same name is used for that column in both
                // update and insert.
                sqlstr += MakeParameterName("D" + i.ToString());
            }

            DataColumn[]    pk = tab.PrimaryKey;
            if (pk != null && pk.Length != 0)
            {
                sqlstr += " where ";
                for (int i = 0; i < pk.Length; i++)
                {
                    DataColumn col = pk[i];
                    if (i > 0)
                    {
                        sqlstr += " and ";
                    }
                    sqlstr += ToIdentifier (col.ColumnName);
                    sqlstr += "=";
                    // Key parameters use the key position, e.g. the first key column gives
                    // @K0Original, and are bound to DataRowVersion.Original so the WHERE matches
                    // the stored row.
                    sqlstr += MakeParameterName("K" + i.ToString()) + "Original";
                }
            }

            sqlcmd = new SqlCommand();
            sqlcmd.Connection = (SqlConnection)Connection;
            sqlcmd.Transaction = (SqlTransaction)Transaction;
            sqlcmd.CommandText = sqlstr;
            sqlcmd.CommandType = System.Data.CommandType.Text;
            sqlcmd.UpdatedRowSource = UpdateRowSource.None;

            sqlcmd.CommandTimeout = CommandTimeout;

            //Create the parameters of the command
            for (int i = 0; i < tab.Columns.Count; i++)
            {
                DataColumn col = tab.Columns[i];
                if (col.DataType == typeof(RowVersion))
                    continue;
                if (IsPrimaryKey(tab, col)) continue;
                // Each SET parameter takes the column's Current value through SourceColumn; size,
                // precision and scale are left at zero for the provider to infer from the value.
                sqlcmd.Parameters.Add(
                    new SqlParameter(MakeParameterName("D" + i.ToString()),     // Parameter name
                                                        TypeToSqlDbType(col),   // SqlDbType
                                                        0,                      // Size
                                                        ParameterDirection.Input,   
                                                        0,                      // byte Precision
                                                        0,                      // byte Scale
                                                        col.ColumnName,         // DataColumn SourceColumn
                                                        DataRowVersion.Current, // DataRowVersion SourceVersion
                                                        false,                  // Bool SourceColumnNullMapping
                                                        null,                   // Object Value
                                                        "",                     // XmlSchemaCollectionDatabase
                                                        "",                     // XmlSchemaCollectionOwningSchema
                                                        ""));                   //String XmlSchemaCollectionName
            }

            //The Where condition contains the primary key
            for (int i = 0; i < pk.Length; i++)
            {
                DataColumn  col = pk[i];

                sqlcmd.Parameters.Add(
                    new SqlParameter(MakeParameterName("K" + i.ToString()) + "Original",    // Parameter name
                                                        TypeToSqlDbType(col),           // SqlDbType
                                                        0,                                  // Size
                                                        ParameterDirection.Input,
                                                        0,                                  // byte Precision
                                                        0,                                  // byte Scale
                                                        col.ColumnName,                     // DataColumn SourceColumn
                                                        DataRowVersion.Original,            // DataRowVersion SourceVersion
                                                        false,                              // Bool SourceColumnNullMapping
                                                        null,                               // Object Value
                                                        "",                                 // XmlSchemaCollectionDatabase
                                                        "",                                 // XmlSchemaCollectionOwningSchema
                                                        ""));                               //String XmlSchemaCollectionName
            }
                        
            adapter.UpdateCommand = sqlcmd;


            ////////////////////////////////////////////////
            //Create the insert command
            bComma = false;
            // Insert lists every non-RowVersion column, key columns included, in table order, with
            // @D parameters numbered exactly as in the update command.
            sqlstr = String.Format("insert into [{0}].{1} (", m_schema, ToIdentifier(tab.TableName));
            for (int i = 0; i < tab.Columns.Count; i++)
            {
                DataColumn col = tab.Columns[i];
                if (col.DataType == typeof(RowVersion))
                    continue;
                if (bComma)
                    sqlstr += ",";
                bComma = true;
                sqlstr += ToIdentifier(col.ColumnName);
            }

            bComma = false;
            sqlstr += ") values (";

            for (int i = 0; i < tab.Columns.Count; i++)
            {
                DataColumn col = tab.Columns[i];
                if (col.DataType == typeof(RowVersion))
                    continue;
                if (bComma)
                    sqlstr += ",";
                bComma = true;
                sqlstr += MakeParameterName("D" + i.ToString());
            }

            sqlstr += ")";

            sqlcmd = new SqlCommand();
            sqlcmd.Connection = (SqlConnection)Connection;
            sqlcmd.Transaction = (SqlTransaction)Transaction;
            sqlcmd.CommandText = sqlstr;
            sqlcmd.CommandType = System.Data.CommandType.Text;
            sqlcmd.UpdatedRowSource = UpdateRowSource.None;

            sqlcmd.CommandTimeout = CommandTimeout;


            for (int i = 0; i < tab.Columns.Count; i++)
            {
                DataColumn col = tab.Columns[i];
                if (col.DataType == typeof(RowVersion))
                    continue;
                //Create the parameters of the command
                sqlcmd.Parameters.Add(
                    new SqlParameter(MakeParameterName("D" + i.ToString()), 
                                                        TypeToSqlDbType(col), 
                                                        0, 
                                                        ParameterDirection.Input, 
                                                        0,                      // byte Precision
                                                        0,                      // byte Scale
                                                        col.ColumnName, 
                                                        DataRowVersion.Current, 
                                                        false,                  // Bool SourceColumnNullMapping
                                                        null,                   // Object Value
                                                        "",                     // XmlSchemaCollectionDatabase
                                                        "",                     // XmlSchemaCollectionOwningSchema
                                                        ""));                   //String XmlSchemaCollectionName
            }

            adapter.InsertCommand = sqlcmd;

            ////////////////////////////////////////////////////////
            //Create the delete command
            sqlstr = String.Format("delete from [{0}].{1}", m_schema, ToIdentifier(tab.TableName));
            sqlstr += " where ";
            pk = tab.PrimaryKey;
            for (int i = 0; i < pk.Length; i++)
            {
                DataColumn col = pk[i];
                if (i > 0)
                {
                    sqlstr += " and ";
                }
                sqlstr += ToIdentifier(col.ColumnName);
                sqlstr += "=";
                sqlstr += MakeParameterName("K" + i.ToString()) + "Original";
            }

            sqlcmd = new SqlCommand();
            sqlcmd.Connection = (SqlConnection)Connection;
            sqlcmd.Transaction = (SqlTransaction)Transaction;
            sqlcmd.CommandText = sqlstr;
            sqlcmd.CommandType = System.Data.CommandType.Text;
            sqlcmd.UpdatedRowSource = UpdateRowSource.None;

            sqlcmd.CommandTimeout = CommandTimeout;


            //The Where condition contains the primary key
            for (int i = 0; i < pk.Length; i++)
            {
                DataColumn col = pk[i];
                sqlcmd.Parameters.Add(
                    new SqlParameter(MakeParameterName("K" + i.ToString()) + "Original", 
                                                        TypeToSqlDbType(col), 
                                                        0, 
                                                        ParameterDirection.Input, 
                                                        0,                      // byte Precision
                                                        0,                      // byte Scale
                                                        col.ColumnName, 
                                                        DataRowVersion.Original, 
                                                        false,          // Bool SourceColumnNullMapping
                                                        null,             // Object Value
                                                        "",         // XmlSchemaCollectionDatabase
                                                        "",         // XmlSchemaCollectionOwningSchema
                                                        ""));       //String XmlSchemaCollectionName
            }

            adapter.DeleteCommand = sqlcmd;


            return adapter;
        }
        /// <summary>
        /// Creates the physical table, then a view joining it to the base table's view. The column
        /// set returned by CreateTableInternal lets the view step skip catalog lookups.
        /// SqlExceptions from either step go through HandleException and are rethrown.
        /// </summary>
        public override void CreateTable(DataTable tab, DataTable basetable)
        {
            try
            {
                Dictionary<string, bool> physicalColumns = CreateTableInternal(tab, false);

                //Create an updateable view for the derived table

                CreateViewDefinitionInternal(tab, basetable, physicalColumns);
            }
            catch (SqlException ex)
            {
                HandleException(ex);
                throw;
            }
        }
        public override void CreateTable(DataTable tab)
        {
            // Only the physical table is created, with no view and no foreign keys.
            CreateTableInternal(tab, false);
        }
        /// <summary>
        /// Renames tab.TableName in place to a free physical name, caps unique column lengths,
        /// creates the table with its primary key and, when bRefConstr is true, foreign keys, then
        /// adds counters and unique indexes. Returns the created column names in a case-insensitive
        /// set, which CreateViewDefinitionInternal uses to tell physical from derived columns.
        /// </summary>
        internal Dictionary<string, bool> CreateTableInternal(DataTable tab,bool bRefConstr)
        {
            tab.TableName = MakePhysicalTableName(tab.TableName);
            Dictionary<string, int> maxStrLen = new Dictionary<string, int>();

            //
            // create a physical table
            // make a table definition command
            Dictionary<string, bool> physicalColumns = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            ////////////////////////////////////////////////
            // Process index and foreign keys
            // For unique keys(non primary) use index instead of unique constraint
            foreach (Constraint cons in tab.Constraints)
            {
                if (cons.GetType() == typeof(UniqueConstraint))
                {
                    UniqueConstraint ucons = (UniqueConstraint)cons;
                    if (!ucons.IsPrimaryKey)
                    {
                        DataColumn[]    ucols = ucons.Columns;
                        for (int i = 0; i < ucols.Length; i++)
                        {
                            //For some reason SqlServer allows massive keys in an index, so to preserve unicity we need to restrict max strlen
                            if (Type.GetTypeCode(ucols[i].DataType) == TypeCode.String)
                            {
                                // For example a unique column with MaxLength 1000 is capped at 255
                                // and created as NVarChar (255); a column with MaxLength -1 is not
                                // capped here and becomes NVarChar (4000) in TypeToSQLString.
                                if (ucols[i].MaxLength > 255)
                                {
                                    maxStrLen[ucols[i].ColumnName] = 255;
                                }
                            }
                        }
                    }
                }
            }

            string sqlstr = String.Format("Create table [{0}].{1} (", m_schema,ToIdentifier (tab.TableName));
            for(int i = 0; i < tab.Columns.Count; i ++)
            {
                DataColumn  col = tab.Columns[i];
                if (i > 0)
                {
                     sqlstr += ",";
                }
                //restrict max len if requested
                int strlen;
                if(maxStrLen.TryGetValue(col.ColumnName, out strlen))
                {
                    // The cap is written to col.MaxLength on the caller's DataTable, before
                    // TypeToSQLString reads it for the column definition.
                    col.MaxLength = strlen;
                }
                sqlstr += ToIdentifier (col.ColumnName); sqlstr += " ";
                sqlstr += TypeToSQLString (col);
                physicalColumns[col.ColumnName] = true;
            }

            DataColumn[]    pk = tab.PrimaryKey;
            // DataTable.PrimaryKey gives an empty array when no key is set, and the primary key
            // clause is then left out.
            if (pk.Length > 0)
            {
                sqlstr += ",";
                sqlstr += "Primary key (";
                sqlstr += PkArrayToString(pk);
                sqlstr += ")";
            }

            // create referential constraints only when explicitly requested
            foreach (Constraint cons in tab.Constraints)
            {
                // Foreign keys are added only when bRefConstr is true; both public CreateTable
                // methods pass false. The referenced table name is appended exactly as stored,
                // without schema or brackets.
                if( bRefConstr && cons.GetType() == typeof(ForeignKeyConstraint))
                {
                    ForeignKeyConstraint fkcons = (ForeignKeyConstraint)cons;

                    sqlstr += ",";
                    sqlstr += "foreign key (";
                    sqlstr += PkArrayToString(fkcons.Columns);
                    sqlstr += ") ";
                    sqlstr += "references ";
                    sqlstr += fkcons.RelatedTable.TableName;
                    sqlstr += " (";
                    sqlstr += PkArrayToString(fkcons.RelatedColumns);
                    sqlstr += ") ";

                    if(fkcons.DeleteRule == Rule.Cascade)
                    {
                        sqlstr += "on delete cascade";
                    }
                }
            }

            sqlstr += ")";
            using (SqlCommand com = new SqlCommand(sqlstr, (SqlConnection)Connection))
            {
                com.Transaction = (SqlTransaction)Transaction;
                com.ExecuteNonQuery();
            }

            //Create counters if any for the table
            for (int i = 0; i < tab.Columns.Count; i++)
            {
                DataColumn col = tab.Columns[i];
                // Counters are created after the create table command has run, one per column
                // whose ISCOUNTER extended property is true; the property defaults to false.
                if (PnPHelpers.GetBoolXProperty(col, PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER, false))
                {
                     CreateCounter(tab.TableName, col.ColumnName);
                }
            }
            //Create non primary key unique constraints as unique indexes
            //
            foreach (Constraint cons in tab.Constraints)
            {
                if (cons.GetType() == typeof(UniqueConstraint))
                {
                    UniqueConstraint ucons = (UniqueConstraint)cons;
                    if (!ucons.IsPrimaryKey)
                    {
                        DataColumn[]    ucols = ucons.Columns;
                        // Non-primary unique constraints become unique indexes named after the
                        // constraint, truncated and suffixed until no index of that name exists on
                        // the table. A failure to create one is ignored, so the table then exists
                        // without that index.
                        sqlstr = String.Format("create unique index {0} on [{1}].{2} (", ToIdentifier(MakePhysicalIndexName(ucons.ConstraintName, tab.TableName)), m_schema, ToIdentifier(tab.TableName));

                        for (int j = 0; j < ucols.Length; j++)
                        {
                            if (j > 0)
                            {
                                sqlstr += ",";
                            }
                            sqlstr += ToIdentifier(ucols[j].ColumnName);
                        }
                        sqlstr += ")";
                        using (SqlCommand com = new SqlCommand(sqlstr, (SqlConnection)Connection))
                        {
                            try
                            {
                                com.Transaction = (SqlTransaction)Transaction;
                                com.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            return physicalColumns;
        }

        public override void CreateViewDefinition(DataTable tab, DataTable basetable)
        {
            CreateViewDefinitionInternal(tab, basetable, null);
        }

        /// <summary>
        /// Builds "create view [schema].[T_PNP] as select" over physical columns; RowVersion
        /// columns are skipped. Example: table Pump with key Id and column Flow on base Equipment
        /// gives select [dbo].[Equipment_PNP].*,[dbo].[Pump].[Flow] from
        /// [dbo].[Pump],[dbo].[Equipment_PNP] where [dbo].[Equipment_PNP].[Id]=[dbo].[Pump].[Id].
        /// Without a base table the view lists the key columns too and has no where clause.
        /// </summary>
        internal void CreateViewDefinitionInternal(DataTable tab, DataTable basetable, Dictionary<string, bool> physicalColumns)
        {
            string viewname = MakeViewName(tab.TableName);
            string baseviewname = null;

            DataColumn[] pk = tab.PrimaryKey;

            if (basetable != null)
            {
                baseviewname = MakeViewName(basetable.TableName);
            }

            string sqlstr = String.Format("create view [{0}].{1} as select ", m_schema, ToIdentifier(viewname));

            bool bComma = false;
            if (basetable != null)
            {
                sqlstr += String.Format("[{0}].{1}.*", m_schema, ToIdentifier(baseviewname));
                bComma = true;
            }

            for (int i = 0; i < tab.Columns.Count; i++)
            {
                DataColumn col = tab.Columns[i];
                if (col.DataType == typeof(RowVersion))
                    continue;
                // With a base table, key columns already come through the base view's *, so
                // including them again would duplicate those names in the view.
                if (IsPrimaryKey(tab, col) && basetable != null) continue;
                //Do not include derived columns to the view - only physical columns
                bool bPhysical = false;
                // A column counts as physical when it is in the set returned by
                // CreateTableInternal, or, when no set is given, when ColumnExists finds it in the
                // table.
                if (physicalColumns != null)
                {
                    bPhysical = physicalColumns.ContainsKey(col.ColumnName);
                }
                else
                {
                    bPhysical = ColumnExists(tab.TableName, col.ColumnName);
                }
                if(!bPhysical)
                {
                    continue;
                }
                if (bComma)
                    sqlstr += ",";
                bComma = true;
                sqlstr += String.Format("[{0}].{1}.{2}", m_schema, ToIdentifier(tab.TableName), ToIdentifier(col.ColumnName));
            }

            // bComma is still false only when no base table is given and no physical column was
            // selected; no view is created then.
            if (bComma)
            {
                sqlstr += String.Format(" from [{0}].{1}", m_schema, ToIdentifier(tab.TableName));
                if (basetable != null)
                {
                    sqlstr += String.Format(",[{0}].{1}", m_schema, ToIdentifier(baseviewname));
                    sqlstr += " where ";
                    for (int i = 0; i < pk.Length; i++)
                    {
                        DataColumn col = pk[i];
                        if (i > 0)
                        {
                            sqlstr += " and ";
                        }
                        sqlstr += String.Format("[{0}].{1}.{2}=[{0}].{3}.{4}", m_schema, ToIdentifier(baseviewname), ToIdentifier(col.ColumnName), ToIdentifier(tab.TableName), ToIdentifier(col.ColumnName));
                    }
                }

                // The view is created only if the table exists and, for a derived table, the base
                // view exists too; otherwise nothing happens. TableExists accepts views, so the
                // _PNP base view passes.
                if (TableExists(tab.TableName))
                {
                    if (String.IsNullOrEmpty(baseviewname) || TableExists(baseviewname))
                    {
                        AlterTableSQL(String.Empty, sqlstr);
                    }
                }
            }
        }
        /// <summary>
        /// Drops the table's _PNP view; every exception is swallowed.
        /// </summary>
        public override void DropViewDefinition(DataTable tab, DataTable basetable)
        {
            try
            {
                string viewname = MakeViewName(tab.TableName);

                string sqlstr = String.Format("drop view [{0}].{1}", m_schema, ToIdentifier(viewname));

                AlterTableSQL(String.Empty, sqlstr);
            }
            catch
            {
                //In the case of a new table the derived view does not exist, do nothing
            }
        }

        /// <summary>
        /// Returns at once if neither a table nor a view of that name exists. The table and then
        /// its _PNP view are each dropped through AlterTableSQL with their own names, so a step is
        /// skipped when its object is missing.
        /// </summary>
        public override void DropTable (string tabname)
        {
            if(!TableExists (tabname))
                return;

            //drop physical table
            string sqlstr = String.Format("Drop table [{0}].{1}", m_schema, ToIdentifier(tabname));

            AlterTableSQL(tabname, sqlstr);

            //drop derived view
            string viewName = MakeViewName(tabname);

            sqlstr = String.Format("drop view [{0}].{1}", m_schema, ToIdentifier(viewName));

            AlterTableSQL(viewName, sqlstr);
        }

        /// <summary>
        /// Adds one column using the same type mapping as create table; nothing happens if the
        /// table does not exist.
        /// </summary>
        public override void AlterTable (string tabname, DataColumn col)
        {
            string sqlstr =  String.Format("Alter table [{0}].{1}", m_schema, ToIdentifier(tabname));
            sqlstr += " add ";

            sqlstr += ToIdentifier (col.ColumnName); sqlstr += " ";
            sqlstr += TypeToSQLString (col);

            AlterTableSQL (tabname, sqlstr);
        }

        /// <summary>
        /// Drops one column; nothing happens if the table does not exist.
        /// </summary>
        public override void AlterTable (string tabname, string colname)
        {
            string sqlstr =  String.Format("Alter table [{0}].{1} drop column {2}", m_schema, ToIdentifier(tabname), ToIdentifier(colname));

            AlterTableSQL (tabname, sqlstr);
        }
        public override void CreateIndex(string idxname, string tabname, StringCollection cols)
        {
            // Creates a non-unique index under the given name, without the truncation and
            // suffixing used for unique indexes; columns are bracketed and joined in collection
            // order.
            string sqlstr = String.Format("create index {0} on [{1}].{2} (", ToIdentifier(idxname), m_schema, ToIdentifier(tabname));
            int i = 0;
            foreach(string col in cols)
            {
                if (i > 0)
                {
                    sqlstr += ",";
                }
                sqlstr += ToIdentifier(col); 
                i++;
            }
            sqlstr += ")";

            try
            {
                AlterTableSQL (String.Empty, sqlstr);
            }
            catch
            {
                //Failing to create an index should be tolerated. A unique value exception is expected, but other exceptions such as
                //not finding a suiteable system column (not enough disk spce) should also be tolerated.
            }
        }

        public override void DropIndex(string tabname, string idxname)
        {
            // Uses the schema.table.index form of drop index. The empty table name passed on skips
            // the existence check, so a missing index raises an error to the caller.
            string sqlstr = String.Format("drop index [{0}].{1}.{2}", m_schema, ToIdentifier(tabname), ToIdentifier(idxname));

            AlterTableSQL (String.Empty, sqlstr);
        }
        /// <summary>
        /// Runs one schema-changing statement in the current transaction. A non-empty tabname is
        /// checked first and the statement is skipped silently when that table or view is missing;
        /// an empty tabname runs without the check. Afterwards InvalidateTableAdapter and
        /// InvalidateRowReaders are called, since adapters from CreatePnPGenericAdapter hold column
        /// lists that such statements can change.
        /// </summary>
        internal void AlterTableSQL(string tabname, string sql)
        {
            if(!String.IsNullOrEmpty (tabname))
            {
                if(!TableExists(tabname))
                    return;
            }
            try
            {
                using (SqlCommand com = new SqlCommand(sql, (SqlConnection)Connection))
                {
                    com.Transaction = (SqlTransaction)Transaction;
                    com.ExecuteNonQuery();
                }
            }
            catch (SqlException ex)
            {
                HandleException(ex);
                throw;
            }

            InvalidateTableAdapter(tabname);
            InvalidateRowReaders();

        }
        private void CreateCounter(string tabname, string colname)
        {
            // Counter creation is delegated to PnPMsSQLCounter.Create with this engine, the
            // physical table name and the column.
            PnPMsSQLCounter.Create(this, tabname, colname);
        }

        protected override PnPCounter CreatePnPCounter(string tabname, string colname)
        {
            return new PnPMsSQLCounter(this, tabname, colname);
        }
        public override bool SupportsBulkCopy { get { return true; } }
        /// <summary>
        /// Streams reader rows into [schema].[table] on the current connection and transaction,
        /// keeping the source's identity values and nulls. Only columns found both in the reader's
        /// schema table and in tab, matched by name ignoring case, are mapped; other columns are
        /// ignored. Rows go in batches of 10000 with a BulkCopyTimeout of 60000 seconds.
        /// SqlExceptions pass through HandleException and are rethrown.
        /// </summary>
        public override void BulkCopy(DataTable tab, IDataReader reader)
        {
            SqlConnection conn = (SqlConnection)Connection;
            SqlTransaction trans = (SqlTransaction)Transaction;

                using (SqlBulkCopy bc = new SqlBulkCopy(conn, 
                            SqlBulkCopyOptions.KeepIdentity                    // Bit field where Identity Values are transmitted instead of values returned by the database
                           | SqlBulkCopyOptions.KeepNulls                      // Nulls are transmitted instead of values returned by the database
                        , trans))
                   {
                    try
                    {

                        bc.BatchSize = 10000;
                        bc.DestinationTableName = String.Format("[{0}].{1}", m_schema, ToIdentifier(tab.TableName));
                        bc.BulkCopyTimeout = 60000;

                        //Get the columns of the reader and ignore the rest

                        DataTable schemaTable = reader.GetSchemaTable();
                        Dictionary<string, bool> readColumns = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                        foreach (DataRow row in schemaTable.Rows)
                        {
                            string columnName = (string)row["ColumnName"];
                            readColumns[columnName] = false;
                        }
                        foreach(DataColumn col in tab.Columns)
                        {
                            if (readColumns.ContainsKey(col.ColumnName))
                            {
                                bc.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                            }
                        }

                        bc.WriteToServer(reader);
                    }
                    catch (SqlException ex)
                    {
                        HandleException(ex);
                        throw;
                    }
                }
        }

        /// <summary>
        /// Maps the column's .NET type code to a SQL Server column type. Types not listed, such as
        /// DateTime, SByte, UInt64 or objects other than RowVersion and Guid, throw
        /// InvalidParameter. Strings: MaxLength 1 to 4000 gives that length, zero or negative gives
        /// NVarChar (4000) and above 4000 gives NVarChar(max), e.g. 255 gives NVarChar (255) and
        /// 5000 gives NVarChar(max).
        /// </summary>
        public override string TypeToSQLString (DataColumn col)
        {
            Type ptype = col.DataType;
            switch ( Type.GetTypeCode(ptype))
            {
            case TypeCode.Boolean:
                return "bit";
            case TypeCode.Byte:
                return "tinyint";
            case TypeCode.Char:
            case TypeCode.Int16:
            case TypeCode.UInt16:
                return "smallint";
            case TypeCode.Double:
            case TypeCode.Decimal:
                return "double precision";
            case TypeCode.Single:
                return "float";
            case TypeCode.String:
                if(col.MaxLength <= 4000)
                {
                    return "NVarChar (" + ((col.MaxLength > 4000 || col.MaxLength <= 0) ? 4000 : col.MaxLength).ToString() + ")";
                }
                return "NVarChar(max)";
            case TypeCode.Int32:
            case TypeCode.UInt32:
                return "integer";
            case TypeCode.Int64:
                return "bigint";
            case TypeCode.Object:
            default:
                if (ptype == typeof(RowVersion))
                {
                    return "rowversion";
                }
                else if(ptype == typeof(Guid))
                {
                    return "uniqueidentifier";
                }
                break;
            }
                throw (PnPException.Create(PnPCompletionStatus.InvalidParameter));
        }
        //Conversion from PnP Type to Sql Type
        // (used in the update sql command)
        private SqlDbType TypeToSqlDbType(DataColumn col)
        {
            return TypeToSqlDbType(col.DataType);
        }
        /// <summary>
        /// Parameter type mapping for adapter and MakeParameter parameters, covering the same .NET
        /// types as TypeToSQLString; RowVersion becomes Timestamp, and unlisted types throw
        /// InvalidParameter in the same way.
        /// </summary>
        internal SqlDbType TypeToSqlDbType(Type ptype)
        {
            switch (Type.GetTypeCode(ptype))
            {
            case TypeCode.Boolean:
                return SqlDbType.Bit;
            case TypeCode.Byte:
                return SqlDbType.TinyInt;
            case TypeCode.Char:
            case TypeCode.Int16:
            case TypeCode.UInt16:
                return SqlDbType.SmallInt;
            case TypeCode.Double:
            case TypeCode.Decimal:
                return SqlDbType.Float;
            case TypeCode.Single:
                return SqlDbType.Real;
            case TypeCode.String:
                return SqlDbType.NVarChar;
            case TypeCode.Int32:
            case TypeCode.UInt32:
                return SqlDbType.Int;
            case TypeCode.Int64:
                return SqlDbType.BigInt;
            case TypeCode.Object:
            default:
                if (ptype == typeof(RowVersion))
                {
                    return SqlDbType.Timestamp;
                }
                else if (ptype == typeof(Guid))
                {
                    return SqlDbType.UniqueIdentifier;
                }
                break;
            }
            throw (PnPException.Create(PnPCompletionStatus.InvalidParameter));
        }

        /// <summary>
        /// Joins bracketed column names with commas, e.g. columns A and B give [A],[B]; an empty
        /// array gives an empty string.
        /// </summary>
        private string PkArrayToString(DataColumn[] pk)
        {
            string pkfields = String.Empty;
            for (int i = 0; i < pk.Length; i++)
            {
                if (i > 0)
                {
                    pkfields += ",";
                }
                pkfields += ToIdentifier(pk[i].ColumnName);
            }
            return pkfields;
        }

        /// <summary>
        /// A user table (U) or a view (V) of that name in the current schema both count, so a _PNP
        /// view makes TableExists return true.
        /// </summary>
        public override bool TableExists(string tabname)
        {
            bool res = TableObjectExists(tabname, "U");
            if (!res)
            {
                res = TableObjectExists(tabname, "V");
            }
            return res;
        }
        /// <summary>
        /// OBJECT_ID with "[schema].[tabname]" and the type code; a non-null id means the object
        /// exists. Both values go in as parameters, and a null type becomes DBNull.
        /// </summary>
        public bool TableObjectExists(string tabname, string type)
        {
            bool res = false;
            //Verify if the table already exists
            try
            {
                string sqlstr = "select object_id(@objname,@objtype)";

                using (SqlCommand com = new SqlCommand(sqlstr, (SqlConnection)Connection))
                {
                    com.Transaction = (SqlTransaction)Transaction;
                    com.Parameters.AddWithValue("@objname", String.Format("[{0}].[{1}]", m_schema, tabname));
                    com.Parameters.AddWithValue("@objtype", (object)type ?? DBNull.Value);

                    object tid = com.ExecuteScalar();
                    if (tid != null && tid != DBNull.Value)
                    {
                        return true;
                    }
                }
            }
            catch (SqlException ex)
            {
                HandleException(ex);
                throw;
            }
            return res;
        }

        /// <summary>
        /// Matches sys.columns by column name and the object id of "[schema].[tabname]", so columns
        /// of views are found as well as those of tables.
        /// </summary>
        public override bool ColumnExists(string tabname, string colname)
        {
            bool res = false;
            //Verify if the column exists
            try
            {
                string sqlstr = "select object_id from sys.columns where Name=@colname and object_id = object_id (@objname)";

                using (SqlCommand com = new SqlCommand(sqlstr, (SqlConnection)Connection))
                {
                    com.Transaction = (SqlTransaction)Transaction;
                    com.Parameters.AddWithValue("@colname", (object)colname ?? DBNull.Value);
                    com.Parameters.AddWithValue("@objname", String.Format("[{0}].[{1}]", m_schema, tabname));

                    object tid = com.ExecuteScalar();
                    if (tid != null && tid != DBNull.Value)
                    {
                        return true;
                    }
                }
            }
            catch (SqlException ex)
            {
                HandleException(ex);
                throw;
            }
            return res;
        }

        /// <summary>
        /// True when sys.indexes has any row for the name on that object; the object name is given
        /// as schema.table without brackets.
        /// </summary>
        public override bool IndexExists(string idxname, string tabname)
        {
            bool res = false;
            //Verify if the index exists
            try
            {
                string sqlstr = "SELECT 1 FROM sys.indexes WHERE name=@idxname and object_id=OBJECT_ID (@objname)";

                using (SqlCommand com = new SqlCommand(sqlstr, (SqlConnection)Connection))
                {
                    com.Transaction = (SqlTransaction)Transaction;
                    com.Parameters.AddWithValue("@idxname", (object)idxname ?? DBNull.Value);
                    com.Parameters.AddWithValue("@objname", String.Format("{0}.{1}", m_schema, tabname));
                    using (SqlDataReader reader = com.ExecuteReader())
                    {
                        res = reader.Read();
                        reader.Close();
                    }
                }
            }
            catch (SqlException ex)
            {
                HandleException(ex);
                throw;
            }
            return res;
        }


        /// <summary>
        /// Each read returns a new formatter built with the false flag, unlike m_sqlformatter,
        /// which GetReader uses.
        /// </summary>
        public override PnPSQLFormatter FilterFormatter
        {
            get { return new PnPMsSQLFormatter(this, false); }
        }


        /// <summary>
        /// The command carries the current connection and CommandTimeout but no transaction;
        /// ADO.NET refuses to run a command without Transaction set while the connection has a
        /// pending local transaction.
        /// </summary>
        public override DbCommand CreateCommand(string commandText)
        {
            return new SqlCommand(commandText, (SqlConnection)Connection) { CommandTimeout = CommandTimeout };
        }


        public override object GetCurrentConnectionId()
        {
            Guid connid = Guid.Empty;
            // Use the "DMV" to read the connection id from the server
            if (Connection != null && Connection.State == ConnectionState.Open)
            {
                try
                {
                    using (SqlCommand com = new SqlCommand("SELECT connection_id FROM sys.dm_exec_connections where session_id = @@spid", (SqlConnection)Connection))
                    using (SqlDataReader rdr = com.ExecuteReader())
                    {
                        if (rdr.Read() && !rdr.IsDBNull(0))
                        {
                            connid = rdr.GetGuid(0);
                        }
                        rdr.Close();
                    }
                }
                catch (SqlException ex)
                {
                    HandleException(ex);
                    throw PnPException.Create(PnPCompletionStatus.DbConnFailed);
                }
            }

            return connid;
        }
        /// <summary>
        /// Collects the connection_id GUIDs the DMV reports, read in order until the rows end or a
        /// NULL is met; returns an empty list when the connection is not open. A SqlException goes
        /// to HandleException and then becomes DbConnFailed.
        /// </summary>
        public override List<object> GetAllActiveConnectionIds()
        {
            List<object> list = new List<object>();

            // Use the "DMV" to read the connection id from the server
            if (Connection != null && Connection.State == ConnectionState.Open)
            {
                try
                {
                    using (SqlCommand com = new SqlCommand("SELECT connection_id FROM sys.dm_exec_connections", (SqlConnection)Connection))
                    using (SqlDataReader rdr = com.ExecuteReader())
                    {
                        while (rdr.Read() && !rdr.IsDBNull(0))
                        {
                            list.Add(rdr.GetGuid(0));
                        }
                        rdr.Close();
                    }
                }
                catch (SqlException ex)
                {
                    HandleException(ex);
                    throw PnPException.Create(PnPCompletionStatus.DbConnFailed);
                }
            }

            return list;
        }
        //
        //Private Methods
        //
        override public string ToIdentifier(string colname)
        {
            // Wraps a name in square brackets, e.g. "Line No" gives [Line No]; every generated
            // statement quotes table, column and index names through this.
            return "[" + colname + "]";
        }

        /// <summary>
        /// Truncates to MAXTABLENAME, then appends 1, 2, and so on until TableExists finds nothing.
        /// Example: if "Pump" exists, "Pump1" is tried, and if that exists too, "Pump2". Each
        /// suffix replaces the previous one on the base name rather than stacking.
        /// </summary>
        internal string MakePhysicalTableName(string publicName)
        {
            string basename = null;
            if (publicName.Length > MAXTABLENAME)
            {
                basename = publicName.Substring(0, MAXTABLENAME);
            }
            else
            {
                basename = publicName;
            }

            string physicalname = basename;

            for (int i = 1; ; i++)
            {
                if (TableExists(physicalname))
                {
                    physicalname = basename + i.ToString();
                }
                else
                {
                    break;
                }
            }

            return physicalname;
        }
        /// <summary>
        /// Same naming scheme as MakePhysicalTableName, but the uniqueness check is IndexExists on
        /// the given table, so equal index names on different tables do not collide.
        /// </summary>
        internal string MakePhysicalIndexName(string publicName, string tabname)
        {
            string basename = null;
            if (publicName.Length > MAXTABLENAME)
            {
                basename = publicName.Substring(0, MAXTABLENAME);
            }
            else
            {
                basename = publicName;
            }

            string physicalname = basename;

            for (int i = 1; ; i++)
            {
                if (IndexExists(physicalname, tabname))
                {
                    physicalname = basename + i.ToString();
                }
                else
                {
                    break;
                }
            }

            return physicalname;
        }        
        public override string MakeViewName(string tabName)
        {
            // Derived view names add a fixed suffix, e.g. "Pump" gives "Pump_PNP"; GetViewReader,
            // DropTable and the view methods all rely on this name.
            return tabName + "_PNP";
        }

        public override string MakeParameterName(string colname)
        {
            // Spaces become underscores and an @ prefix is added, e.g. "Line No" gives "@Line_No".
            colname = colname.Replace(' ', '_');
            return "@" + colname;
        }
        /// <summary>
        /// A length of zero or less leaves the size unset for the provider to infer; a positive
        /// length fixes it, e.g. a string parameter with len 50.
        /// </summary>
        public override DbParameter MakeParameter(string name, Type type, int len)
        {
            SqlParameter par = null;
            if(len <= 0)
            {
                par = new SqlParameter(MakeParameterName(name), TypeToSqlDbType(type));
            }
            else
            {
                par = new SqlParameter(MakeParameterName(name), TypeToSqlDbType(type), len);
            }
            return par;
        }
        /// <summary>
        /// Appends "[pk] in (id,...)", e.g. ids 3, 7, 12 give [Id] in (3,7,12). The ids are
        /// integers and are written directly as text. An empty list would leave "in ()", so both
        /// callers check for at least one id first.
        /// </summary>
        private void AppendPkCondition(StringBuilder sqlstr, string pkname, LinkedList<int> rowids)
        {
            sqlstr.Append(ToIdentifier(pkname));
            sqlstr.Append(" in (");
            bool   bComma = false;
            foreach(int id in rowids)
            {
                if(bComma)
                {
                    sqlstr.Append(",");
                }
                sqlstr.Append(id);
                bComma = true;
            }
            sqlstr.Append(")");
        }

        /// <summary>
        /// A broken connection becomes DbConnBroken wrapping the original exception. For
        /// SqlExceptions the chain is walked through InnerException, and the listed numbers become
        /// DbServerNotFound. In every other case it returns normally, so the caller decides whether
        /// to rethrow, as GetReader does, or swallow, as TableHasRows does.
        /// </summary>
        public override void HandleException(Exception ex)
        {
            if(Connection != null && Connection.State == ConnectionState.Broken)
            {
                throw PnPException.Create(PnPCompletionStatus.DbConnBroken, ex);
            }
            SqlException sqex = ex as SqlException;
            while (sqex != null)
            {
                switch (sqex.Number)
                {
                    case -2:            // Timeout
                    case -1:            // Connection timeout
                    case 2:             // Named pipe error = no server
                        throw PnPException.Create(PnPCompletionStatus.DbServerNotFound, ex);
                }
                sqex = sqex.InnerException as SqlException;
            }
        }

        public override void CheckEngine()
        {
            // Adds no check of its own to the base class.
            base.CheckEngine();
        }

        /// <summary>
        /// Returns false only when not connected. Otherwise it runs a trivial query, so a dead
        /// server surfaces as an exception rather than false, and then reports IsConnected.
        /// </summary>
        public override bool PingServer()
        {
            if (!IsConnected)
                return false;
            SqlConnection conn = (SqlConnection)Connection;
            using (SqlCommand com = conn.CreateCommand())
            {
                com.CommandText = "select current_timestamp";
                com.ExecuteScalar();
            }
            return this.IsConnected;
        }

        public override string MakeQualifiedTableName(string tabname)
        {
            // Qualifies a table name with the current schema, e.g. "Pump" gives [dbo].[Pump].
            return String.Format("[{0}].{1}", m_schema, ToIdentifier(tabname));
        }
        #endregion

    }
}
