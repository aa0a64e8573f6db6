/*
 * Exercises the database lifecycle on the engine: CreateDatabase for new, existing and attached
 * databases, and Connect and Disconnect with connections the engine opens or the caller supplies.
 * It also covers DatabaseFileName lookups, DropDatabase and per-session connection ids. Parameters
 * are the fixture's dictionaries, adjusted per case with keys such as Schema, attach and
 * AttachDBFilename.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Xunit;

namespace PnPDataObjects.Tests
{
    // Databases, connections and their ids
    [Collection("SqlServer")]
    public class DatabaseTests
    {
        SqlServerFixture m_server;

        public DatabaseTests(SqlServerFixture server)
        {
            m_server = server;
        }

        [Fact]
        public void CreateDatabaseCreatesOnceAndAttachesFiles()
        {
            string name = m_server.NewName();
            Dictionary<string, object> pars = m_server.Params(name);
            pars["schema"] = "plant";
            PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
            // CreateDatabase returns false when it creates a plain new database, and again when
            // the name already exists. Only the attach case returns true.
            Assert.False(engine.CreateDatabase(pars));
            engine.Connect(pars);
            engine.CreateTable(TableTests.NewTable("Pipe"));
            engine.Disconnect();

            // an existing database is not created again: its table stays
            Assert.False(engine.CreateDatabase(m_server.Params(name)));
            engine.Connect(pars);
            Assert.True(engine.TableExists("Pipe"));
            // DatabaseFileName takes connection parameters, not the current connection, and gives
            // the data file path. The copy is written to the same folder under a new name.
            string file = engine.DatabaseFileName(m_server.Params(name));
            engine.Disconnect();

            string copy = Path.Combine(Path.GetDirectoryName(file), name + "Copy.mdf");
            File.Copy(file, copy);
            Dictionary<string, object> attach = m_server.Params(name + "Copy");
            attach["attach"] = true;
            attach["AttachDBFilename"] = copy;
            // With attach set, CreateDatabase registers the copied file as a new database named
            // name + "Copy" and returns true. The copy still holds the Pipe table under schema
            // plant.
            Assert.True(engine.CreateDatabase(attach));
            attach.Remove("attach");
            attach.Remove("AttachDBFilename");
            // The attach keys are removed before Connect. Schema is given again because the table
            // lives under plant rather than dbo.
            attach["Schema"] = "plant";
            engine.Connect(attach);
            Assert.True(engine.TableExists("Pipe"));
            engine.Disconnect();

            attach.Remove("Schema");
            attach["Attach"] = true;
            // Attach set to true with no AttachDBFilename is refused with InvalidParameter.
            Assert.Equal(PnPCompletionStatus.InvalidParameter, Assert.Throws<PnPException>(() => engine.CreateDatabase(attach)).Status);
        }

        [Fact]
        public void ConnectAndDisconnect()
        {
            string name = m_server.NewName();
            PnPMsSQLDbEngine engine = m_server.Connect(name);
            Assert.True(engine.IsConnected);
            Assert.True(engine.PingServer());
            // DbName ends with a backslash and the catalog name, so it carries a prefix before the
            // database name.
            Assert.EndsWith("\\" + name, engine.DbName);
            Assert.Equal(PnPCompletionStatus.DbAlreadyConnected, Assert.Throws<PnPException>(() => engine.Connect(m_server.Params(name))).Status);
            // The engine opened this connection itself, so Disconnect closes it.
            IDbConnection owned = engine.Connection;
            engine.Disconnect();
            Assert.False(engine.IsConnected);
            Assert.Equal(ConnectionState.Closed, owned.State);

            engine.Connect(m_server.Params(name), PnPConnectionMode.ReadWrite);
            Assert.True(engine.PingServer());
            engine.Disconnect();

            SqlConnectionStringBuilder csb = new SqlConnectionStringBuilder();
            foreach (KeyValuePair<string, object> entry in m_server.Params(name))
            {
                csb[entry.Key] = entry.Value;
            }
            using (SqlConnection conn = new SqlConnection(csb.ConnectionString))
            {
                conn.Open();
                // An already open SqlConnection passed in with false as the last argument stays
                // open after Disconnect, unlike the connection above.
                engine.Connect(conn, new Dictionary<string, object>(), PnPConnectionMode.ReadWrite, false);
                Assert.Equal(PnPCompletionStatus.DbAlreadyConnected, Assert.Throws<PnPException>(() => engine.Connect(conn, new Dictionary<string, object>(), PnPConnectionMode.ReadWrite, false)).Status);
                engine.Disconnect();
                Assert.Equal(ConnectionState.Open, conn.State);
            }

            // A SqliteConnection is not accepted, and Connect reports UnknownProvider.
            Assert.Equal(PnPCompletionStatus.UnknownProvider, Assert.Throws<PnPException>(() => engine.Connect(new Microsoft.Data.Sqlite.SqliteConnection(), new Dictionary<string, object>(), PnPConnectionMode.ReadWrite, true)).Status);
        }

        [Fact]
        public void DatabaseFileNameOfKnownAndUnknownDatabases()
        {
            // A name with a space and a hyphen exercises names that need bracketing in
            // CreateDatabase and DatabaseFileName.
            string name = m_server.NewName() + " Unit-1";
            PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
            engine.CreateDatabase(m_server.Params(name));

            string file = engine.DatabaseFileName(m_server.Params(name));
            Assert.True(File.Exists(file));
            // DatabaseFileName works without a connection. For an unknown database it returns an
            // empty string, not null or an exception.
            Assert.False(engine.IsConnected);
            Assert.Equal("", engine.DatabaseFileName(m_server.Params("NoSuchDatabase")));
        }

        [Fact]
        public void DropDatabaseEndsOtherSessions()
        {
            string name = m_server.NewName();
            PnPMsSQLDbEngine engine = m_server.Connect(name);
            PnPMsSQLDbEngine other = new PnPMsSQLDbEngine();
            other.Connect(m_server.Params(name));
            string file = engine.DatabaseFileName(m_server.Params(name));

            // Dropping a database under dbo disconnects this engine, removes the data file and
            // ends the other engine's session, so PingServer on that engine throws.
            engine.DropDatabase();
            Assert.False(engine.IsConnected);
            Assert.False(File.Exists(file));
            Assert.ThrowsAny<Exception>(() => other.PingServer());
            Assert.Equal("", engine.DatabaseFileName(m_server.Params(name)));

            // with a schema other than dbo nothing is dropped
            Dictionary<string, object> pars = m_server.Params(m_server.NewName());
            pars["Schema"] = "plant";
            engine.CreateDatabase(pars);
            engine.Connect(pars);
            engine.DropDatabase();
            Assert.True(engine.IsConnected);
            Assert.True(File.Exists(engine.DatabaseFileName(pars)));
        }

        [Fact]
        public void ConnectionIdsOfSessions()
        {
            string name = m_server.NewName();
            PnPMsSQLDbEngine first = m_server.Connect(name);
            PnPMsSQLDbEngine second = new PnPMsSQLDbEngine();
            second.Connect(m_server.Params(name));

            // GetCurrentConnectionId returns a Guid boxed as object, different for each session.
            // GetAllActiveConnectionIds includes the ids of both sessions.
            Guid id1 = (Guid)first.GetCurrentConnectionId();
            Guid id2 = (Guid)second.GetCurrentConnectionId();
            Assert.NotEqual(Guid.Empty, id1);
            Assert.NotEqual(id1, id2);
            List<object> all = first.GetAllActiveConnectionIds();
            Assert.Contains(id1, all);
            Assert.Contains(id2, all);
            first.Disconnect();
            second.Disconnect();
        }
    }
}
