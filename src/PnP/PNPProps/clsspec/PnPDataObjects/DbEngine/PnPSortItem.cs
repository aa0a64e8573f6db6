/*
 * One order-by column; PnPMsSQLSelectCommand writes desc only for Descending.
 */
using System;
using System.ComponentModel;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public class PnPSortItem
    {
        public PnPSortItem(string column, ListSortDirection direction)
        {
            SortColumn = column;
            SortDirection = direction;
        }

        public string SortColumn { get; }
        public ListSortDirection SortDirection { get; }
    }
}
