/*
 * Base for per-column counters: PnPDbEngine.GetCounter creates one through CreatePnPCounter, calls
 * Prepare once, and caches it under CounterName until Disconnect. Subclasses supply the values;
 * this class only keeps the engine, the table, the column and two long positions for them.
 */
using System;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public abstract class PnPCounter
    {
        // values are taken from the database in blocks of this size
        public static readonly int s_increment = 100;

        protected PnPDbEngine   m_dbengine;
        protected string        m_tabname;
        protected string        m_colname;
        protected long          m_currcnt;
        protected long          m_maxcnt;

        protected PnPCounter(PnPDbEngine engine, string tabname, string colname)
        {
            m_dbengine = engine;
            m_tabname = tabname;
            m_colname = colname;
        }

        public string CounterName()
        {
            return CounterName(m_tabname, m_colname);
        }

        public static string CounterName(string tabname, string colname)
        {
            // Example: Equipment and PnPID give Equipment_PnPID_Counter.
            return String.Format("{0}_{1}_Counter", tabname, colname);
        }

        public abstract long NextValue { get; }
        public abstract long CurrentValue { get; }
        public abstract void Prepare();
        protected abstract void GetNextSequence();
        public abstract void Seed(int value);
        public abstract void Allocate(int amount);
    }
}
