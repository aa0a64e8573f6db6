/*
 * A boolean reader for column extended properties, and the key that flags counter columns.
 */
using System;
using System.Data;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public static class PnPHelpers
    {
        // a column's extended property as a boolean
        public static bool GetBoolXProperty(DataColumn col, string name, bool defvalue)
        {
            object value = col.ExtendedProperties[name];
            if (value == null)
                return defvalue;
            // Any set value goes through Convert.ToBoolean, so true or a nonzero number gives
            // true.
            return Convert.ToBoolean(value);
        }
    }

    public static class PnPInformationSchema
    {
        public static class PROPERTIES_TABLE
        {
            public const string ISCOUNTER = "ISCOUNTER";
        }
    }
}
