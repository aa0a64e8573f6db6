/*
 * Subclasses turn the table, condition, select list, distinct flag and order kept here into a
 * DbCommand; this class attaches the parameters and the engine's current transaction and runs it.
 * The constructor registers the object with the engine and Dispose unregisters it, which is how
 * the engine's InvalidateRowReaders reaches it. Parameters are kept apart from the command so that
 * a rebuilt command gets the same ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    // A select that runs again and again with new parameter values.
    // Its command is made once, and again after the engine invalidates its row readers.
    public abstract class PnPDbSelectCommand : IDisposable
    {
        protected PnPDbEngine       m_dbengine;
        protected string            m_tabname;
        protected string            m_condition;
        protected StringCollection  m_sellist;
        protected bool              m_distinct;
        protected List<PnPSortItem> m_orderby;
        List<DbParameter>           m_parameters = new List<DbParameter>();
        DbCommand                   m_command;

        protected PnPDbSelectCommand(PnPDbEngine engine, string tabname, string condition, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy)
        {
            m_dbengine = engine;
            m_tabname = tabname;
            m_condition = condition;
            m_sellist = sellist;
            m_distinct = bDistinct;
            m_orderby = orderBy;
            engine.m_selectcommands.Add(this);
        }

        protected abstract DbCommand CreateCommand();

        public DbParameter AddParameter(string name, Type type, int len)
        {
            DbParameter par = m_dbengine.MakeParameter(name, type, len);
            m_parameters.Add(par);
            // Joins the live command at once if there is one; otherwise it is added when the
            // command is next built.
            if (m_command != null)
            {
                m_command.Parameters.Add(par);
            }
            return par;
        }

        public IDataReader ExecuteReader()
        {
            m_dbengine.CheckEngine();
            if (m_command == null)
            {
                m_command = CreateCommand();
                m_command.Parameters.AddRange(m_parameters.ToArray());
            }
            // Set on every run because the engine's transaction can begin or end between runs of
            // the same command.
            m_command.Transaction = (DbTransaction)m_dbengine.Transaction;
            return m_command.ExecuteReader();
        }

        internal void Invalidate()
        {
            if (m_command != null)
            {
                // Cleared before disposing so the DbParameter objects are free to join the next
                // command.
                m_command.Parameters.Clear();
                m_command.Dispose();
                m_command = null;
            }
        }

        public void Dispose()
        {
            Invalidate();
            m_dbengine.m_selectcommands.Remove(this);
        }
    }
}
