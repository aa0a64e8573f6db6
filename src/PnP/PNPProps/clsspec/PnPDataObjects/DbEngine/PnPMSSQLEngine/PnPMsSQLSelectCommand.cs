/*
 * Builds the select text for PnPDbSelectCommand from its stored parts and has the engine make the
 * command; columns go through the engine's ToIdentifier and the table through
 * MakeQualifiedTableName. The condition is appended as given and must already be SQL. Example:
 * list Tag, Flow, distinct, condition Flow > 10 and order Flow descending give select distinct T,F
 * from Q where Flow > 10 order by F desc, where T, F and Q are the engine's renderings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data.Common;
using System.Text;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public class PnPMsSQLSelectCommand : PnPDbSelectCommand
    {
        /// <summary>
        /// The base constructor registers the new command with the engine.
        /// </summary>
        internal PnPMsSQLSelectCommand(PnPMsSQLDbEngine engine, string tabname, string condition, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy)
            : base(engine, tabname, condition, sellist, bDistinct, orderBy)
        {
        }

        protected override DbCommand CreateCommand()
        {
            StringBuilder sqlstr = new StringBuilder("select ");
            if (m_distinct)
            {
                sqlstr.Append("distinct ");
            }
            if (m_sellist == null || m_sellist.Count == 0)
            {
                sqlstr.Append("*");
            }
            else
            {
                for (int i = 0; i < m_sellist.Count; i++)
                {
                    if (i > 0)
                    {
                        sqlstr.Append(",");
                    }
                    sqlstr.Append(m_dbengine.ToIdentifier(m_sellist[i]));
                }
            }
            sqlstr.Append(" from ");
            sqlstr.Append(m_dbengine.MakeQualifiedTableName(m_tabname));
            if (!String.IsNullOrEmpty(m_condition))
            {
                sqlstr.Append(" where ");
                sqlstr.Append(m_condition);
            }
            if (m_orderby != null && m_orderby.Count > 0)
            {
                sqlstr.Append(" order by ");
                for (int i = 0; i < m_orderby.Count; i++)
                {
                    if (i > 0)
                    {
                        sqlstr.Append(",");
                    }
                    sqlstr.Append(m_dbengine.ToIdentifier(m_orderby[i].SortColumn));
                    // Ascending adds nothing and relies on SQL's default order.
                    if (m_orderby[i].SortDirection == ListSortDirection.Descending)
                    {
                        sqlstr.Append(" desc");
                    }
                }
            }
            return m_dbengine.CreateCommand(sqlstr.ToString());
        }
    }
}
