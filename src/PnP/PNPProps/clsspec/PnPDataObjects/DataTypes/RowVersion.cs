using System;

namespace Autodesk.ProcessPower.DataObjects.DataTypes
{
    // The type of a column that the database stamps with a new version on each insert and update
    public class RowVersion
    {
    }
}
