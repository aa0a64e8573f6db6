/*
 * Checks the engine's command and parameter helpers and how a server timeout is reported.
 * CreateCommand reads the PlantSqlCommandTimeout environment variable each time it builds a
 * command. The tests therefore set the variable and clear it in finally blocks, so it cannot leak
 * into later commands.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Xunit;

namespace PnPDataObjects.Tests
{
    // SQL helpers and error mapping
    [Collection("SqlServer")]
    public class HelperTests
    {
        SqlServerFixture m_server;

        public HelperTests(SqlServerFixture server)
        {
            m_server = server;
        }

        [Fact]
        public void SqlHelpers()
        {
            PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
            try
            {
                Environment.SetEnvironmentVariable("PlantSqlCommandTimeout", "7");
                // A number in PlantSqlCommandTimeout becomes CommandTimeout. Text that does not
                // parse, such as "soon", falls back to 30, the same value as when the variable is
                // unset.
                Assert.Equal(7, engine.CreateCommand("select 1").CommandTimeout);
                Environment.SetEnvironmentVariable("PlantSqlCommandTimeout", "soon");
                Assert.Equal(30, engine.CreateCommand("select 1").CommandTimeout);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PlantSqlCommandTimeout", null);
            }
            Assert.Equal(30, engine.CreateCommand("select 1").CommandTimeout);

            SqlParameter par = (SqlParameter)engine.MakeParameter("Line No", typeof(string), 40);
            // MakeParameter prefixes @ and turns the space into an underscore: "Line No" becomes
            // @Line_No. A string keeps the given size, while a Guid maps to UniqueIdentifier with
            // Size 0.
            Assert.Equal("@Line_No", par.ParameterName);
            Assert.Equal(SqlDbType.NVarChar, par.SqlDbType);
            Assert.Equal(40, par.Size);
            par = (SqlParameter)engine.MakeParameter("Id", typeof(Guid), 0);
            Assert.Equal(SqlDbType.UniqueIdentifier, par.SqlDbType);
            Assert.Equal(0, par.Size);

            Dictionary<string, object> pars = m_server.Params(m_server.NewName());
            pars["Schema"] = "plant";
            engine.CreateDatabase(pars);
            engine.Connect(pars);
            // MakeQualifiedTableName uses the schema given at connect time and brackets both
            // parts.
            Assert.Equal("[plant].[Pipe]", engine.MakeQualifiedTableName("Pipe"));
            engine.Disconnect();
        }

        [Fact]
        public void TimeoutBecomesDbServerNotFound()
        {
            string name = m_server.NewName();
            PnPMsSQLDbEngine holder = m_server.Connect(name);
            holder.CreateTable(TableTests.NewTable("Pipe"));
            // The holder deletes row 1 inside an open transaction, so its lock on the row is held
            // until the rollback.
            TableTests.Exec(holder, "insert into [dbo].[Pipe] values (1)");
            holder.StartTransaction();
            holder.DeleteRows("Pipe", "PnPID", new LinkedList<int>(new int[] { 1 }));

            PnPMsSQLDbEngine waiter = new PnPMsSQLDbEngine();
            waiter.Connect(m_server.Params(name));
            try
            {
                Environment.SetEnvironmentVariable("PlantSqlCommandTimeout", "1");
                // With a one-second timeout, the waiter's delete of all rows blocks on that lock
                // and times out. The engine reports the timeout as a PnPException with
                // DbServerNotFound.
                PnPException ex = Assert.Throws<PnPException>(() => waiter.DeleteRows("Pipe", "PnPID", null));
                Assert.Equal(PnPCompletionStatus.DbServerNotFound, ex.Status);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PlantSqlCommandTimeout", null);
            }
            // Rolling back releases the lock before both engines disconnect.
            holder.RollbackTransaction();
            holder.Disconnect();
            waiter.Disconnect();
        }
    }
}
