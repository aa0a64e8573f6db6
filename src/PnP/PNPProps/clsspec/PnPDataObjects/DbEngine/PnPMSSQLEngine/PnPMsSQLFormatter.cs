/*
 * Renders PnPCompareExpression's column and value for SQL Server; identifiers are left to the
 * engine.
 */
using System;
using System.Globalization;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    // T-SQL identifiers through the engine, values as T-SQL literals (N'...' when unicode)
    public class PnPMsSQLFormatter : PnPSQLFormatter
    {
        PnPDbEngine m_dbengine;
        bool        m_unicode;

        public PnPMsSQLFormatter(PnPDbEngine engine, bool unicode)
        {
            m_dbengine = engine;
            m_unicode = unicode;
        }

        public override string FormatIdentifier(string name)
        {
            return m_dbengine.ToIdentifier(name);
        }

        public override string FormatValue(object value)
        {
            if (value == null || value == DBNull.Value)
                return "NULL";
            if (value is bool)
                return (bool)value ? "1" : "0";
            if (value is string || value is char || value is Guid)
                return String.Format("{0}'{1}'", m_unicode ? "N" : "", value.ToString().Replace("'", "''"));
            // Numbers use invariant culture, so 7.25 keeps its dot and 10.0 is written 10 in every
            // locale.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
