using System;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    // Writes the parts of an expression in a database's SQL dialect
    public abstract class PnPSQLFormatter
    {
        public abstract string FormatIdentifier(string name);
        public abstract string FormatValue(object value);
    }
}
