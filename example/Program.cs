/*
 * Creates and connects to a database, defines an Equipment table whose PnPID is flagged as a
 * counter and a Pump table derived from it, adds three pumps in one transaction, prints the pumps
 * above 10 by flow, largest first, and drops the database. Each pump's id is drawn once from the
 * Equipment counter and is used for both its Equipment row and its Pump row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace PnPDataObjects.Example
{
    // Keeps a few pumps in a SQL Server database through PnPMsSQLDbEngine.
    // Usage: dotnet run --project example -- <server, e.g. 127.0.0.1,14330>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Given to both CreateDatabase and Connect; args[0] is the server, so the program
            // needs one argument.
            Dictionary<string, object> pars = new Dictionary<string, object>
            {
                { "Data Source", args[0] },
                { "Initial Catalog", "PnPExample" },
                { "Integrated Security", false },
                { "User ID", "pnp" },
                { "Password", "pnp" }
            };
            PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
            engine.CreateDatabase(pars);
            engine.Connect(pars);

            // a base table whose ids come from a counter, and a derived table with its view
            DataTable equipment = new DataTable("Equipment");
            equipment.Columns.Add("PnPID", typeof(int)).ExtendedProperties[PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER] = true;
            equipment.Columns.Add("Tag", typeof(string)).MaxLength = 40;
            equipment.PrimaryKey = new DataColumn[] { equipment.Columns["PnPID"] };
            engine.CreateTable(equipment);
            engine.CreateViewDefinition(equipment, null);
            DataTable pump = new DataTable("Pump");
            pump.Columns.Add("PnPID", typeof(int));
            pump.Columns.Add("Flow", typeof(double));
            pump.PrimaryKey = new DataColumn[] { pump.Columns["PnPID"] };
            engine.CreateTable(pump, equipment);

            PnPCounter ids = engine.GetCounter("Equipment", "PnPID");
            engine.StartTransaction();
            foreach (double flow in new double[] { 12.5, 40.0, 7.25 })
            {
                int id = (int)ids.NextValue;
                // Example: id 3 gives the row (3, P-3) here and the row (3, flow) in Pump.
                equipment.Rows.Add(id, String.Format("P-{0}", id));
                pump.Rows.Add(id, flow);
            }
            engine.UpdateTable(equipment);
            engine.UpdateTable(pump);
            // Ending the transaction also drops the engine's cached adapters, including the two
            // that UpdateTable has just built.
            engine.CommitTransaction();

            // the pumps over 10 m3/h, largest first
            PnPSelectFilter filter = new PnPSelectFilter(new PnPCompareExpression("Flow", ">", 10.0));
            List<PnPSortItem> order = new List<PnPSortItem> { new PnPSortItem("Flow", ListSortDirection.Descending) };
            // The filter's PnPCompareExpression renders as the formatted column, then >, then the
            // literal for 10.0, which an invariant-culture formatter such as PnPMsSQLFormatter
            // writes as 10.
            using (IDataReader rdr = engine.GetViewReader("Pump", null, null, filter, null, false, order))
            {
                while (rdr.Read())
                {
                    Console.WriteLine(String.Format("{0} {1} {2} m3/h", rdr["PnPID"], rdr["Tag"], rdr["Flow"]));
                }
            }

            engine.DropDatabase();
        }
    }
}
