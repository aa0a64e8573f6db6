/*
 * Base of a database engine: subclasses supply the dialect, DDL, readers, adapters and counters,
 * while this class holds the connection, the current transaction and the caches that depend on
 * them. Data adapters are cached per table name and counters per counter name, both ignoring case,
 * and select commands register themselves in m_selectcommands. Starting a transaction with an
 * isolation level, committing and rolling back each empty the adapter cache. Disconnect also rolls
 * back, invalidates select commands and forgets counters before it lets go of the connection.
 * UpdateTable, GetCounter and StartTransaction(IsolationLevel) first require an open connection
 * through CheckEngine.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public enum EngineType
    {
        MSSQL
    }

    public enum PnPConnectionMode
    {
        ReadWrite
    }

    public abstract class PnPDbEngine
    {
        IDbConnection   m_connection;
        IDbTransaction  m_transaction;
        /// <summary>
        /// Disconnect disposes the connection only while this is true and then resets it to true,
        /// so a subclass that borrows a connection has to clear it again on each connect.
        /// </summary>
        bool            m_ownconnection = true;
        /// <summary>
        /// Built lazily by UpdateTable, one per table name; a second DataTable with the same name,
        /// in any case, reuses the first one's adapter.
        /// </summary>
        Dictionary<string, DbDataAdapter>   m_adapters = new Dictionary<string, DbDataAdapter>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by CounterName, so GetCounter("Equipment", "PnPID") and GetCounter("EQUIPMENT",
        /// "pnpid") reach the same counter.
        /// </summary>
        Dictionary<string, PnPCounter>      m_counters = new Dictionary<string, PnPCounter>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maintained by PnPDbSelectCommand's constructor and Dispose; the engine only walks it.
        /// </summary>
        internal List<PnPDbSelectCommand>   m_selectcommands = new List<PnPDbSelectCommand>();

        public event EventHandler<RowUpdatedEventArgs> RowUpdated;

        #region Connection
        public IDbConnection Connection
        {
            get { return m_connection; }
            protected set { m_connection = value; }
        }
        public IDbTransaction Transaction { get { return m_transaction; } }
        /// <summary>
        /// False for a null connection and for any state other than Open, such as Closed or Broken.
        /// </summary>
        public bool IsConnected { get { return m_connection != null && m_connection.State == ConnectionState.Open; } }
        public PnPConnectionMode Mode { get; protected set; }
        public string DbName { get; protected set; }
        public bool OwnConnection
        {
            get { return m_ownconnection; }
            protected set { m_ownconnection = value; }
        }
        /// <summary>
        /// Starts at 1 and is not read in this class; any effect lies in the adapters a subclass
        /// builds.
        /// </summary>
        public int UpdateBatchSize { get; set; } = 1;

        public abstract EngineType GetEngineType();
        public abstract bool CreateDatabase(Dictionary<string, object> parameters);
        public abstract void DropDatabase();
        public abstract string DatabaseFileName(Dictionary<string, object> parameters);
        public abstract void Connect(Dictionary<string, object> parameters);
        public abstract void Connect(Dictionary<string, object> parameters, PnPConnectionMode mode);
        public abstract void Connect(IDbConnection iconn, Dictionary<string, object> parameters, PnPConnectionMode mode, bool takeOwnership);
        public abstract bool IsLocalDatabase { get; }
        public abstract bool IsServerDbms { get; }
        public abstract void CompactDatabase(LinkedList<KeyValuePair<string, string>> counters);
        public abstract void BackupDatabase();
        public abstract bool PingServer();

        public virtual void Disconnect()
        {
            // A transaction whose Connection is null can no longer be rolled back, so it is only
            // forgotten; rollback comes before the connection is disposed, because it needs the
            // connection.
            if (m_transaction != null && m_transaction.Connection != null)
            {
                m_transaction.Rollback();
            }
            m_transaction = null;
            InvalidateTableAdapter(String.Empty);
            InvalidateRowReaders();
            m_counters.Clear();

            if (m_connection != null && m_ownconnection)
            {
                m_connection.Dispose();
            }
            // Cleared even when the connection is not owned, so a borrowed connection stays open
            // but the engine forgets it.
            m_connection = null;
            m_ownconnection = true;
        }

        public virtual void CheckEngine()
        {
            if (!IsConnected)
                throw PnPException.Create(PnPCompletionStatus.DbNotConnected);
        }

        public abstract void HandleException(Exception ex);
        #endregion

        #region Transactions
        public abstract void StartTransaction();

        public void StartTransaction(IsolationLevel level)
        {
            CheckEngine();
            m_transaction = m_connection.BeginTransaction(level);
            // the cached adapters' commands hold the transaction they were made with
            InvalidateTableAdapter(String.Empty);
        }

        /// <summary>
        /// Requires a transaction begun through StartTransaction; EndTransaction then disposes it
        /// and drops the adapters built while it ran.
        /// </summary>
        public void CommitTransaction()
        {
            m_transaction.Commit();
            EndTransaction();
        }

        public void RollbackTransaction()
        {
            m_transaction.Rollback();
            EndTransaction();
        }

        void EndTransaction()
        {
            m_transaction.Dispose();
            m_transaction = null;
            InvalidateTableAdapter(String.Empty);
        }
        #endregion

        #region Tables
        public abstract void CreateTable(DataTable tab);
        public abstract void CreateTable(DataTable tab, DataTable basetable);
        public abstract void CreateViewDefinition(DataTable tab, DataTable basetable);
        public abstract void DropViewDefinition(DataTable tab, DataTable basetable);
        public abstract void DropTable(string tabname);
        public abstract void AlterTable(string tabname, DataColumn col);
        public abstract void AlterTable(string tabname, string colname);
        public abstract void CreateIndex(string idxname, string tabname, StringCollection cols);
        public abstract void DropIndex(string tabname, string idxname);
        public abstract bool TableExists(string tabname);
        public abstract bool ColumnExists(string tabname, string colname);
        public abstract bool IndexExists(string idxname, string tabname);
        public abstract bool TableHasRows(string tabname);
        public abstract string TypeToSQLString(DataColumn col);

        protected bool IsPrimaryKey(DataTable tab, DataColumn col)
        {
            // Compares by reference, since DataColumn does not override Equals: a same-named
            // column of another table, such as Pump's PnPID tested against Equipment, gives false.
            return Array.IndexOf(tab.PrimaryKey, col) >= 0;
        }
        #endregion

        #region Rows
        public abstract IDataReader GetReader(string tabname, string pkname, LinkedList<int> rowids, PnPSelectFilter filter, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy);
        public abstract IDataReader GetViewReader(string tabname, string pkname, LinkedList<int> rowids, PnPSelectFilter filter, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy);
        public abstract PnPDbSelectCommand CreateSelectCommand(string tabname, string condition, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy);
        public abstract void DeleteRows(string tabname, string pkname, LinkedList<int> rowids);
        public abstract bool SupportsBulkCopy { get; }
        public abstract void BulkCopy(DataTable tab, IDataReader reader);

        protected abstract DbDataAdapter CreatePnPGenericAdapter(DataTable tab);

        public int UpdateTable(DataTable tab)
        {
            CheckEngine();
            DbDataAdapter adapter;
            if (!m_adapters.TryGetValue(tab.TableName, out adapter))
            {
                adapter = CreatePnPGenericAdapter(tab);
                m_adapters[tab.TableName] = adapter;
            }
            // Returns DbDataAdapter.Update's result, the number of rows it updated successfully.
            return adapter.Update(tab);
        }

        protected void FireRowUpdated(RowUpdatedEventArgs e)
        {
            if (RowUpdated != null)
            {
                RowUpdated(this, e);
            }
        }

        protected void InvalidateTableAdapter(string tabname)
        {
            // Null or empty means every table; otherwise one name is removed, matched ignoring
            // case, and an unknown name is ignored.
            if (String.IsNullOrEmpty(tabname))
            {
                m_adapters.Clear();
            }
            else
            {
                m_adapters.Remove(tabname);
            }
        }

        /// <summary>
        /// Each command keeps its registration and its parameters and only loses its DbCommand,
        /// which its next ExecuteReader builds again.
        /// </summary>
        protected void InvalidateRowReaders()
        {
            foreach (PnPDbSelectCommand cmd in m_selectcommands)
            {
                cmd.Invalidate();
            }
        }
        #endregion

        #region Counters
        protected abstract PnPCounter CreatePnPCounter(string tabname, string colname);

        public PnPCounter GetCounter(string tabname, string colname)
        {
            CheckEngine();
            string name = PnPCounter.CounterName(tabname, colname);
            PnPCounter counter;
            // On a miss the counter is created and prepared before it is cached; if Prepare
            // throws, nothing is stored and the next call tries again, while later hits return the
            // same object.
            if (!m_counters.TryGetValue(name, out counter))
            {
                counter = CreatePnPCounter(tabname, colname);
                counter.Prepare();
                m_counters[name] = counter;
            }
            return counter;
        }
        #endregion

        #region SQL
        public abstract PnPSQLFormatter FilterFormatter { get; }
        public abstract DbCommand CreateCommand(string commandText);
        public abstract string ToIdentifier(string colname);
        public abstract string MakeViewName(string tabName);
        public abstract string MakeParameterName(string colname);
        public abstract DbParameter MakeParameter(string name, Type type, int len);
        public abstract string MakeQualifiedTableName(string tabname);
        public abstract object GetCurrentConnectionId();
        public abstract List<object> GetAllActiveConnectionIds();
        #endregion
    }
}
