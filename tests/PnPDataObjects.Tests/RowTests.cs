/*
 * Exercises row access: GetReader with id lists, filters, distinct columns and sorting, and
 * reusable select commands with parameters. It also covers DeleteRows, UpdateTable with change
 * counting and handling of rows gone on the server, transactions, and BulkCopy. Tables come from
 * TableTests.NewTable with PnPID as the first column, and rows are seeded with raw inserts through
 * TableTests.Exec.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Autodesk.ProcessPower.DataObjects.DataTypes;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Autodesk.ProcessPower.DataObjects.Expression;
using Xunit;

namespace PnPDataObjects.Tests
{
    // Reading, selecting, deleting, saving and copying rows, transactions
    [Collection("SqlServer")]
    public class RowTests
    {
        SqlServerFixture m_server;

        public RowTests(SqlServerFixture server)
        {
            m_server = server;
        }

        /// <summary>
        /// Builds a connected engine on a new database with three Instrument rows: ids 1 and 2 on
        /// Loop 10 tagged FT-1 and PT-2, and id 3 on Loop 20 tagged FT-3.
        /// </summary>
        static PnPMsSQLDbEngine Instruments(SqlServerFixture server)
        {
            PnPMsSQLDbEngine engine = server.Connect();
            engine.CreateTable(TableTests.NewTable("Instrument", "Tag", typeof(string), "Loop", typeof(int)));
            TableTests.Exec(engine, "insert into [dbo].[Instrument] values (1,'FT-1',10)");
            TableTests.Exec(engine, "insert into [dbo].[Instrument] values (2,'PT-2',10)");
            TableTests.Exec(engine, "insert into [dbo].[Instrument] values (3,'FT-3',20)");
            return engine;
        }

        // the values of a column, and the reader closed
        static List<object> Column(IDataReader rdr, string colname)
        {
            List<object> values = new List<object>();
            // using (rdr) disposes the reader even if Read throws, so each query's reader is
            // closed before the next query on the same engine.
            using (rdr)
            {
                while (rdr.Read())
                {
                    values.Add(rdr[colname]);
                }
            }
            return values;
        }

        /// <summary>
        /// Builds the LinkedList&lt;int&gt; id list that GetReader and DeleteRows take.
        /// </summary>
        static LinkedList<int> Ids(params int[] ids)
        {
            return new LinkedList<int>(ids);
        }

        [Fact]
        public void GetReaderSelectsFiltersAndSorts()
        {
            PnPMsSQLDbEngine engine = Instruments(m_server);
            List<PnPSortItem> desc = new List<PnPSortItem> { new PnPSortItem("Tag", ListSortDirection.Descending) };
            PnPSelectFilter ft = new PnPSelectFilter(new PnPCompareExpression("Tag", "like", "FT%"));

            // With no id list, filter or column list, all three rows come back in PnPID order.
            Assert.Equal(new object[] { 1, 2, 3 }, Column(engine.GetReader("Instrument", null, null, null, null, false, new List<PnPSortItem>()), "PnPID"));
            // Listing only Loop with distinct true turns the three rows into one row per loop
            // value, 10 and 20.
            Assert.Equal(new object[] { 10, 20 }, Column(engine.GetReader("Instrument", null, null, null, new System.Collections.Specialized.StringCollection { "Loop" }, true, null), "Loop"));
            // The id list keeps ids 2 and 3, and the descending Tag sort puts PT-2 before FT-3.
            Assert.Equal(new object[] { "PT-2", "FT-3" }, Column(engine.GetReader("Instrument", "PnPID", Ids(2, 3), null, null, false, desc), "Tag"));
            Assert.Equal(new object[] { "FT-3", "FT-1" }, Column(engine.GetReader("Instrument", null, null, ft, null, false, desc), "Tag"));
            // The id list and the filter combine: of ids 2 and 3, only FT-3 matches FT%.
            Assert.Equal(new object[] { "FT-3" }, Column(engine.GetReader("Instrument", "PnPID", Ids(2, 3), ft, null, false, null), "Tag"));
            // An empty id list gives null instead of a reader, so callers must check before
            // reading.
            Assert.Null(engine.GetReader("Instrument", "PnPID", Ids(), null, null, false, null));
            // An unknown column in the filter fails on the server, and the SqlException comes
            // through as is.
            Assert.Throws<SqlException>(() => engine.GetReader("Instrument", null, null, new PnPSelectFilter(new PnPCompareExpression("NoSuchColumn", "=", 1)), null, false, null));
            engine.Disconnect();
        }

        [Fact]
        public void SelectCommandRunsAgainWithNewValues()
        {
            PnPMsSQLDbEngine engine = Instruments(m_server);
            List<PnPSortItem> asc = new List<PnPSortItem> { new PnPSortItem("Tag", ListSortDirection.Ascending) };
            // The condition embeds the name from MakeParameterName, which has to match the name
            // AddParameter gives the Loop parameter.
            using (PnPDbSelectCommand cmd = engine.CreateSelectCommand("Instrument", "[Loop] = " + engine.MakeParameterName("Loop"), null, false, asc))
            {
                DbParameter loop = cmd.AddParameter("Loop", typeof(int), 0);
                // Setting Value and calling ExecuteReader again reruns the same command: 10 gives
                // FT-1 and PT-2, and 20 gives FT-3.
                loop.Value = 10;
                Assert.Equal(new object[] { "FT-1", "PT-2" }, Column(cmd.ExecuteReader(), "Tag"));
                loop.Value = 20;
                Assert.Equal(new object[] { "FT-3" }, Column(cmd.ExecuteReader(), "Tag"));

                // After AlterTable adds Spec, the next run of the same command returns the new
                // column, null for FT-3.
                engine.AlterTable("Instrument", new DataColumn("Spec", typeof(string)));
                Assert.Equal(new object[] { DBNull.Value }, Column(cmd.ExecuteReader(), "Spec"));
            }

            string condition = new PnPCompareExpression("Tag", "=", "PT-2").ToSQLString(engine.FilterFormatter);
            using (PnPDbSelectCommand cmd = engine.CreateSelectCommand("Instrument", condition, null, true, null))
            {
                Assert.Equal(new object[] { 2 }, Column(cmd.ExecuteReader(), "PnPID"));
            }
            engine.Disconnect();
        }

        [Fact]
        public void SavedRowsReadBackWithTheirTypes()
        {
            PnPMsSQLDbEngine engine = m_server.Connect();
            DataTable tab = TableTests.NewTable("Typed", "Open", typeof(bool), "Size", typeof(byte), "Schedule", typeof(short),
                "Length", typeof(long), "Weight", typeof(double), "Tag", typeof(string), "Uid", typeof(Guid));
            engine.CreateTable(tab);
            // Values are listed in column order with PnPID first. Assert.Equal on the arrays
            // compares each value with its type, so byte 2 and short 3 must not come back widened
            // to int.
            object[] values = { 1, true, (byte)2, (short)3, 4L, 5.5, "P-1", Guid.NewGuid() };
            tab.Rows.Add(values);
            engine.UpdateTable(tab);

            using (IDataReader rdr = engine.GetReader("Typed", null, null, null, null, false, null))
            {
                object[] read = new object[values.Length];
                Assert.True(rdr.Read());
                rdr.GetValues(read);
                Assert.Equal(values, read);
            }
            engine.Disconnect();
        }

        [Fact]
        public void DeleteRowsByIdsOrAll()
        {
            PnPMsSQLDbEngine engine = Instruments(m_server);
            engine.DeleteRows("Instrument", "PnPID", Ids(1, 3));
            Assert.Throws<SqlException>(() => engine.DeleteRows("Instrument", "NoSuchColumn", Ids(2)));
            Assert.Equal(new object[] { 2 }, Column(engine.GetReader("Instrument", null, null, null, null, false, null), "PnPID"));
            engine.DeleteRows("Instrument", "PnPID", null);
            Assert.False(engine.TableHasRows("Instrument"));
            engine.Disconnect();
        }

        [Fact]
        public void UpdateTableSavesRowsAndPassesOverGoneOnes()
        {
            PnPMsSQLDbEngine engine = m_server.Connect();
            DataTable tab = TableTests.NewTable("Pipe", "Tag", typeof(string), "Version", typeof(RowVersion));
            engine.CreateTable(tab);
            int updated = 0;
            // RowUpdated fires once per row sent: three inserts in the first UpdateTable, then one
            // change and one delete, five in all.
            engine.RowUpdated += (sender, e) => updated++;

            tab.Rows.Add(1, "P-1");
            tab.Rows.Add(2, "P-2");
            tab.Rows.Add(3, "P-3");
            engine.UpdateTable(tab);
            tab.Rows.Find(1)["Tag"] = "P-1a";
            tab.Rows.Find(2).Delete();
            engine.UpdateTable(tab);
            Assert.Equal(5, updated);
            Assert.Equal(new object[] { "P-1a", "P-3" }, Column(engine.GetReader("Pipe", null, null, null, null, false, null), "Tag"));
            // The rowversion column reads back as the server-set 8-byte array.
            Assert.Equal(8, ((byte[])Column(engine.GetReader("Pipe", null, null, null, null, false, null), "Version")[0]).Length);

            // gone meanwhile: a change and a delete are passed over
            engine.DeleteRows("Pipe", "PnPID", Ids(1, 3));
            tab.Rows.Find(1)["Tag"] = "P-1b";
            tab.Rows.Find(3).Delete();
            engine.UpdateTable(tab);
            // Row 2 was deleted earlier and rows 1 and 3 on the server just now, so the table is
            // empty.
            Assert.False(engine.TableHasRows("Pipe"));
            engine.Disconnect();
        }

        [Fact]
        public void BatchedUpdatePassesOverOnlyGoneDeletedRows()
        {
            string name = m_server.NewName();
            PnPMsSQLDbEngine engine = m_server.Connect(name);
            DataTable tab = TableTests.NewTable("Pipe", "Tag", typeof(string));
            engine.CreateTable(tab);
            PnPMsSQLDbEngine batch = new PnPMsSQLDbEngine();
            batch.Connect(m_server.Params(name));
            // With UpdateBatchSize 10, all changes go in one batch. The other engine shares the
            // database, so it can delete rows the DataTable still holds.
            batch.UpdateBatchSize = 10;

            for (int i = 1; i <= 4; i++)
            {
                tab.Rows.Add(i, "P-" + i);
            }
            batch.UpdateTable(tab);
            Assert.Equal(new object[] { 1, 2, 3, 4 }, Column(engine.GetReader("Pipe", null, null, null, null, false, null), "PnPID"));

            engine.DeleteRows("Pipe", "PnPID", Ids(1, 2, 3));
            tab.Rows.Find(1).Delete();
            tab.Rows.Find(2).Delete();
            // In batch mode, deleting rows that are already gone is passed over as well.
            batch.UpdateTable(tab);
            tab.Rows.Find(3)["Tag"] = "gone";
            tab.Rows.Find(4)["Tag"] = "P-4a";
            // A change to a row that is gone, id 3, is not passed over in batch mode: UpdateTable
            // throws DBConcurrencyException even though the change to row 4 is valid.
            Assert.Throws<DBConcurrencyException>(() => batch.UpdateTable(tab));
            batch.Disconnect();
            engine.Disconnect();
        }

        [Fact]
        public void RollbackUndoesAndCommitKeeps()
        {
            PnPMsSQLDbEngine engine = m_server.Connect();
            DataTable tab = TableTests.NewTable("Pipe", "Tag", typeof(string));
            engine.CreateTable(tab);
            tab.Rows.Add(1, "before");
            engine.UpdateTable(tab);

            // The row saved between StartTransaction and RollbackTransaction disappears, and the
            // row saved before CommitTransaction stays, so ids 1 and 3 remain.
            engine.StartTransaction();
            tab.Rows.Add(2, "undone");
            engine.UpdateTable(tab);
            engine.RollbackTransaction();
            engine.StartTransaction();
            tab.Rows.Add(3, "kept");
            engine.UpdateTable(tab);
            engine.CommitTransaction();

            Assert.Equal(new object[] { 1, 3 }, Column(engine.GetReader("Pipe", null, null, null, null, false, null), "PnPID"));
            engine.Disconnect();
        }

        [Fact]
        public void BulkCopyCopiesMatchingColumns()
        {
            PnPMsSQLDbEngine engine = m_server.Connect();
            DataTable tab = TableTests.NewTable("Bolt", "Size", typeof(double), "Tag", typeof(string));
            engine.CreateTable(tab);
            DataTable source = TableTests.NewTable("Source", "Size", typeof(double), "Tag", typeof(string), "Extra", typeof(string));
            source.Rows.Add(5, 1.5, "B-5", "x");
            source.Rows.Add(9, null, null, "y");

            // The source's Extra column has no match in Bolt and is left out. The other columns
            // are copied, and the null Size and Tag of row 9 arrive as DBNull.
            engine.BulkCopy(tab, source.CreateDataReader());
            Assert.Equal(new object[] { 5, 9 }, Column(engine.GetReader("Bolt", null, null, null, null, false, null), "PnPID"));
            Assert.Equal(new object[] { "B-5", DBNull.Value }, Column(engine.GetReader("Bolt", null, null, null, null, false, null), "Tag"));
            Assert.Equal(new object[] { 1.5, DBNull.Value }, Column(engine.GetReader("Bolt", null, null, null, null, false, null), "Size"));
            engine.Disconnect();
        }
    }
}
