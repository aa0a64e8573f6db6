/*
 * Covers engine behaviour that needs no server. It checks the mapping from .NET column types to
 * SQL type names and how the two expression formatters write one expression tree. It also checks
 * that an unconnected engine refuses work with DbNotConnected.
 */
using System;
using System.Data;
using Autodesk.ProcessPower.DataObjects.DataTypes;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Autodesk.ProcessPower.DataObjects.Expression;
using Xunit;

namespace PnPDataObjects.Tests
{
    // What the engine does without a server
    public class EngineTests
    {
        [Fact]
        public void TypeToSQLStringMapsEachType()
        {
            PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
            // MaxLength is set only for strings; other types get -1, so their mapping depends on
            // DataType alone.
            Func<Type, int, string> sql = (type, len) => engine.TypeToSQLString(new DataColumn("c", type) { MaxLength = type == typeof(string) ? len : -1 });

            Assert.Equal("bit", sql(typeof(bool), 0));
            Assert.Equal("tinyint", sql(typeof(byte), 0));
            Assert.Equal("smallint", sql(typeof(short), 0));
            Assert.Equal("smallint", sql(typeof(char), 0));
            Assert.Equal("integer", sql(typeof(int), 0));
            Assert.Equal("bigint", sql(typeof(long), 0));
            Assert.Equal("float", sql(typeof(float), 0));
            Assert.Equal("double precision", sql(typeof(double), 0));
            Assert.Equal("double precision", sql(typeof(decimal), 0));
            // A string with MaxLength up to 4000 keeps its length, such as 80. A MaxLength of -1
            // becomes 4000, and anything above 4000, such as 5000, becomes NVarChar(max), written
            // without the space.
            Assert.Equal("NVarChar (80)", sql(typeof(string), 80));
            Assert.Equal("NVarChar (4000)", sql(typeof(string), -1));
            Assert.Equal("NVarChar(max)", sql(typeof(string), 5000));
            Assert.Equal("uniqueidentifier", sql(typeof(Guid), 0));
            Assert.Equal("rowversion", sql(typeof(RowVersion), 0));
            // DateTime has no mapping, and the engine throws PnPException with InvalidParameter.
            PnPException ex = Assert.Throws<PnPException>(() => sql(typeof(DateTime), 0));
            Assert.Equal(PnPCompletionStatus.InvalidParameter, ex.Status);
        }

        [Fact]
        public void FormattersWriteExpressionTrees()
        {
            PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
            PnPExpression expr = new PnPLogicalExpression("or",
                new PnPLogicalExpression("and", new PnPCompareExpression("Tag", "=", "P'1"), new PnPCompareExpression("Size", ">", 2.5)),
                new PnPCompareExpression("Open", "=", true));

            // PnPMsSQLFormatter built with true writes string literals with the N prefix, while
            // FilterFormatter writes them plainly quoted. Both double the embedded quote, bracket
            // column names, write true as 1 and parenthesize each nested logical group.
            Assert.Equal("(([Tag] = N'P''1' and [Size] > 2.5) or [Open] = 1)", expr.ToSQLString(new PnPMsSQLFormatter(engine, true)));
            Assert.Equal("(([Tag] = 'P''1' and [Size] > 2.5) or [Open] = 1)", expr.ToSQLString(engine.FilterFormatter));
        }

        [Fact]
        public void NotConnectedEngineRefusesWork()
        {
            PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
            Assert.False(engine.IsConnected);
            Assert.Equal(PnPCompletionStatus.DbNotConnected, Assert.Throws<PnPException>(() => engine.CheckEngine()).Status);
            Assert.Equal(PnPCompletionStatus.DbNotConnected, Assert.Throws<PnPException>(() => engine.GetCounter("Pipe", "PnPID")).Status);
        }
    }
}
