/*
 * Shared fixture for every test class in the SqlServer collection. It runs one TdsServer over a
 * SqlDatabaseHost in a new temp folder, started once and stopped after the whole collection.
 * Params builds connection settings for a catalog on that server, NewName hands out numbered
 * database names, and Connect uses both to return a connected engine on a new database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using SqlServerStub;
using Xunit;

namespace PnPDataObjects.Tests
{
    // Starts the SQL Server stand-in in-process on a free port, with its data in a new folder
    public class SqlServerFixture : IDisposable
    {
        TdsServer   m_server;
        string      m_folder;
        /// <summary>
        /// Counter behind NewName; it only increases, giving PnPTest1, PnPTest2 and so on for the
        /// life of the fixture.
        /// </summary>
        int         m_dbcount;

        public SqlServerFixture()
        {
            m_folder = Path.Combine(Path.GetTempPath(), "pnp-sqldata-" + Guid.NewGuid().ToString("N"));
            // The port is given as 0 here, and Params reads the port actually used back from
            // m_server.Port.
            m_server = new TdsServer(new SqlDatabaseHost(m_folder), 0);
            m_server.Start();
        }

        public Dictionary<string, object> Params(string dbname)
        {
            return new Dictionary<string, object>
            {
                { "Data Source", String.Format("127.0.0.1,{0}", m_server.Port) },
                { "Initial Catalog", dbname },
                { "Integrated Security", false },
                { "User ID", "pnp" },
                { "Password", "pnp" }
            };
        }

        public string NewName()
        {
            return String.Format("PnPTest{0}", ++m_dbcount);
        }

        // a new database, and an engine connected to it
        public PnPMsSQLDbEngine Connect(string dbname = null)
        {
            // Without a name a new one is taken, so each such call gets a separate database.
            dbname = dbname ?? NewName();
            PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
            engine.CreateDatabase(Params(dbname));
            engine.Connect(Params(dbname));
            return engine;
        }

        public void Dispose()
        {
            // SqlClient's pooled connections are closed first, then the server is stopped and its
            // data folder deleted with everything in it.
            SqlConnection.ClearAllPools();
            m_server.Stop();
            Directory.Delete(m_folder, true);
        }
    }

    /// <summary>
    /// Binds SqlServerFixture to the SqlServer collection, so xUnit creates one instance shared by
    /// every class marked with that collection. Tests in one collection do not run in parallel.
    /// </summary>
    [CollectionDefinition("SqlServer")]
    public class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
