/*
 * Tests table, view and index creation and removal on the engine, and the catalog queries that
 * check them. NewTable and Exec are also used by the other test classes. NewTable builds a
 * DataTable with an int PnPID primary key followed by the given columns, and Exec runs raw SQL
 * through the engine's CreateCommand.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using Autodesk.ProcessPower.DataObjects.DataTypes;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Xunit;

namespace PnPDataObjects.Tests
{
    // Tables, views, indexes and catalog checks
    [Collection("SqlServer")]
    public class TableTests
    {
        SqlServerFixture m_server;

        public TableTests(SqlServerFixture server)
        {
            m_server = server;
        }

        internal static DataTable NewTable(string name, params object[] columns)
        {
            DataTable tab = new DataTable(name);
            tab.Columns.Add("PnPID", typeof(int));
            // columns alternates names and types, e.g. ("Tag", typeof(string), "Size",
            // typeof(double)). An odd count fails on the missing type at columns[i + 1].
            for (int i = 0; i < columns.Length; i += 2)
            {
                tab.Columns.Add((string)columns[i], (Type)columns[i + 1]);
            }
            // PnPID is the primary key, which Rows.Find in RowTests relies on.
            tab.PrimaryKey = new DataColumn[] { tab.Columns[0] };
            return tab;
        }

        internal static void Exec(PnPDbEngine engine, string sql)
        {
            // The command is disposed after it runs and no result is read, so Exec suits inserts
            // and schema statements.
            using (IDbCommand cmd = engine.CreateCommand(sql))
            {
                cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void CreateTableWithKeyCounterAndUniqueIndex()
        {
            PnPMsSQLDbEngine engine = m_server.Connect();
            DataTable tab = NewTable("Pipe", "Tag", typeof(string), "Size", typeof(double), "Version", typeof(RowVersion));
            // The ISCOUNTER extended property makes CreateTable also create the counter table for
            // PnPID.
            tab.Columns["PnPID"].ExtendedProperties[PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER] = true;
            // CreateTable lowers this MaxLength of 300 to 255 and writes the new value back to the
            // DataTable.
            tab.Columns["Tag"].MaxLength = 300;
            // The UniqueConstraint becomes an index named TagKey, which rejects the duplicate Tag
            // inserted below.
            tab.Constraints.Add(new UniqueConstraint("TagKey", tab.Columns["Tag"]));
            engine.CreateTable(tab);

            Assert.Equal("Pipe", tab.TableName);
            Assert.True(engine.ColumnExists("Pipe", "Size"));
            Assert.True(engine.IndexExists("TagKey", "Pipe"));
            Assert.Equal(255, tab.Columns["Tag"].MaxLength);
            Assert.True(engine.TableExists(PnPCounter.CounterName("Pipe", "PnPID")));
            Exec(engine, "insert into [dbo].[Pipe] ([PnPID],[Tag]) values (1,'P-1')");
            Assert.ThrowsAny<Exception>(() => Exec(engine, "insert into [dbo].[Pipe] ([PnPID],[Tag]) values (2,'P-1')"));

            // a taken name gets a number, a long one is cut
            DataTable again = NewTable("Pipe");
            engine.CreateTable(again);
            // CreateTable renames the DataTable when the name is taken, appending 1 to give Pipe1.
            // A 60-character name is cut to 56.
            Assert.Equal("Pipe1", again.TableName);
            DataTable longtab = NewTable(new string('L', 60));
            engine.CreateTable(longtab);
            Assert.Equal(new string('L', 56), longtab.TableName);
            engine.Disconnect();
        }

        [Fact]
        public void DerivedTableGetsViewOverBaseView()
        {
            PnPMsSQLDbEngine engine = m_server.Connect();
            DataTable equip = NewTable("Equipment", "Class", typeof(string));
            engine.CreateTable(equip);
            // Passing null as the base gives Equipment its own view, Equipment_PNP.
            engine.CreateViewDefinition(equip, null);
            DataTable pump = NewTable("Pump", "Flow", typeof(double));
            // Passing the base table makes Pump derived from Equipment. In its view, rows sharing
            // PnPID 7 read back as one row with both Class and Flow.
            engine.CreateTable(pump, equip);
            Exec(engine, "insert into [dbo].[Equipment] values (7,'Pump')");
            Exec(engine, "insert into [dbo].[Pump] values (7,12.5)");

            using (IDataReader rdr = engine.GetViewReader("Pump", null, null, null, null, false, null))
            {
                Assert.True(rdr.Read());
                Assert.Equal(7, rdr["PnPID"]);
                Assert.Equal("Pump", rdr["Class"]);
                Assert.Equal(12.5, rdr["Flow"]);
            }

            // DropViewDefinition removes only the derived Pump_PNP view; Equipment_PNP stays.
            engine.DropViewDefinition(pump, equip);
            Assert.False(engine.TableExists("Pump_PNP"));
            Assert.True(engine.TableExists("Equipment_PNP"));
            engine.Disconnect();
        }

        [Fact]
        public void AlterAndDropTables()
        {
            PnPMsSQLDbEngine engine = m_server.Connect();
            DataTable tab = NewTable("Valve");
            engine.CreateTable(tab);
            engine.CreateViewDefinition(tab, null);

            engine.AlterTable("Valve", new DataColumn("Spec", typeof(string)));
            Assert.True(engine.ColumnExists("Valve", "Spec"));
            // AlterTable with a column name drops that column, while the DataColumn overload adds
            // one.
            engine.AlterTable("Valve", "Spec");
            Assert.False(engine.ColumnExists("Valve", "Spec"));

            // DropTable also removes the table's _PNP view.
            engine.DropTable("Valve");
            Assert.False(engine.TableExists("Valve"));
            Assert.False(engine.TableExists("Valve_PNP"));
            // Dropping a table that is gone, or a column of such a table, raises no error.
            engine.DropTable("Valve");
            engine.AlterTable("Valve", "Spec");
            engine.Disconnect();
        }

        [Fact]
        public void CreateAndDropIndexes()
        {
            PnPMsSQLDbEngine engine = m_server.Connect();
            engine.CreateTable(NewTable("Line", "Service", typeof(string)));
            engine.CreateTable(NewTable("Nozzle", "Service", typeof(string)));

            engine.CreateIndex("ServiceIdx", "Line", new StringCollection { "Service" });
            // The same index name is allowed on two tables, and IndexExists takes the table to
            // tell them apart.
            engine.CreateIndex("ServiceIdx", "Nozzle", new StringCollection { "Service" });
            Assert.True(engine.IndexExists("ServiceIdx", "Line"));
            // a failing index is tolerated
            engine.CreateIndex("ServiceIdx", "Line", new StringCollection { "Service" });

            // DropIndex takes the table first and then the index, the reverse order of IndexExists
            // and CreateIndex.
            engine.DropIndex("Line", "ServiceIdx");
            Assert.False(engine.IndexExists("ServiceIdx", "Line"));
            Assert.True(engine.IndexExists("ServiceIdx", "Nozzle"));
            engine.Disconnect();
        }

        [Fact]
        public void CatalogChecks()
        {
            PnPMsSQLDbEngine engine = m_server.Connect();
            DataTable tab = NewTable("Tank", "Volume", typeof(double));
            engine.CreateTable(tab);
            engine.CreateViewDefinition(tab, null);

            Assert.True(engine.TableExists("Tank"));
            Assert.True(engine.TableExists("Tank_PNP"));
            Assert.False(engine.TableExists("Vessel"));
            Assert.True(engine.ColumnExists("Tank", "Volume"));
            Assert.False(engine.ColumnExists("Tank", "Weight"));
            // TableHasRows is false right after creation and true after a single insert.
            Assert.False(engine.TableHasRows("Tank"));
            Exec(engine, "insert into [dbo].[Tank] values (1,3.5)");
            Assert.True(engine.TableHasRows("Tank"));
            engine.Disconnect();
        }
    }
}
