/*
 * Hands out 64-bit values for one table column on SQL Server from a per-counter table whose
 * identity column steps by s_increment. Each block is reserved by inserting a row and reading
 * max(cnt); values are then served from memory until m_currcnt reaches m_maxcnt. Prepare must run
 * first to create the table and reserve the first block. All commands use the engine's current
 * connection and transaction.
 */
using System;
using System.Data.SqlClient;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
	public class PnPMsSQLCounter : PnPCounter
	{
		internal PnPMsSQLCounter(PnPDbEngine engine, string tabname ,string colname):base(engine, tabname, colname)
		{
		}

		public override long NextValue
		{
			get
			{
				// Once the block is used up, a new identity value is fetched before any value is
				// returned.
				if ( m_currcnt >= m_maxcnt )
					GetNextSequence();

				return m_currcnt++;
			}
		}

		public override long CurrentValue 
		{
			get 
			{
				return m_currcnt++;
			}
		}

		public override void Prepare()
		{
			PnPMsSQLCounter.Create((PnPMsSQLDbEngine)m_dbengine, m_tabname, m_colname);
			GetNextSequence ();
		}

		protected void GetCurrentSequence()
		{
			using ( SqlCommand cmd = new SqlCommand () )
			{
				PnPMsSQLDbEngine msdb = (PnPMsSQLDbEngine) m_dbengine;
				cmd.Transaction = (SqlTransaction) m_dbengine.Transaction;
				cmd.Connection  = (SqlConnection) m_dbengine.Connection;
				cmd.CommandText = String.Format ("select max (cnt) from [{0}].{1}", msdb.Schema, m_dbengine.ToIdentifier ( CounterName () ) );
				object count = cmd.ExecuteScalar();
				m_currcnt = Convert.ToInt64 (count);
				// An empty block, so the next NextValue reserves a fresh one.
				m_maxcnt = m_currcnt;
			}
		}

		protected override void GetNextSequence()
		{
			using ( SqlCommand cmd = new SqlCommand () )
			{
				PnPMsSQLDbEngine msdb = (PnPMsSQLDbEngine) m_dbengine;
				cmd.Transaction = (SqlTransaction) m_dbengine.Transaction;
				cmd.Connection  = (SqlConnection) m_dbengine.Connection;

				string counterName = CounterName();
				// Deleting first keeps one row; the insert advances the identity and the same
				// batch reads it back.
				cmd.CommandText = String.Format ("delete from [{0}].[{1}];insert into [{0}].[{1}] (d) values (NULL);select max (cnt) from [{0}].[{1}]", msdb.Schema, counterName);

				object count = cmd.ExecuteScalar();
				m_currcnt = Convert.ToInt64 (count);
				// Example: with s_increment 100 and max(cnt) 201, values 201 to 300 are served
				// locally.
				m_maxcnt = m_currcnt + s_increment;
			}
		}

		public override void Seed( int value )
		{
			using ( SqlCommand cmd = new SqlCommand () )
			{
				PnPMsSQLDbEngine msdb = (PnPMsSQLDbEngine) m_dbengine;
				cmd.Transaction = (SqlTransaction) m_dbengine.Transaction;
				cmd.Connection  = (SqlConnection) m_dbengine.Connection;
				cmd.CommandText = String.Format ("dbcc checkident ('[{0}].[{1}]',RESEED,{2})", msdb.Schema, CounterName (), value);
				cmd.ExecuteNonQuery ();
			}
			// Reserves a new block from the reseeded identity.
			GetNextSequence ();
		}		

		public override void Allocate( int amount )
		{
			using ( SqlCommand cmd = new SqlCommand () )
			{
				PnPMsSQLDbEngine msdb = (PnPMsSQLDbEngine) m_dbengine;
				cmd.Transaction = (SqlTransaction) m_dbengine.Transaction;
				cmd.Connection  = (SqlConnection) m_dbengine.Connection;
				// Rounds down to a multiple of s_increment and adds one step: current 250, amount
				// 30, increment 100 gives 300.
				long seed = ((m_currcnt+amount) / s_increment) * s_increment + s_increment;
				cmd.CommandText = String.Format ("dbcc checkident ('[{0}].[{1}]',RESEED,{2})", msdb.Schema, CounterName (), seed );
				cmd.ExecuteNonQuery ();
				// Lets values up to the reseed point be served without another round trip.
				m_maxcnt = Math.Max (seed, m_maxcnt);
			}

		}

		internal static void Create( PnPMsSQLDbEngine dbengine,string tabname, string colname)
		{
			if (dbengine.TableExists (PnPCounter.CounterName(tabname,colname)))
				return;
			
			string sqlcmd = String.Format("Create table [{0}].{1}", dbengine.Schema, dbengine.ToIdentifier (PnPCounter.CounterName(tabname, colname)));
			// The identity step equals the block size, so blocks never overlap.
			sqlcmd += "(cnt bigint identity (1,"+ PnPCounter.s_increment.ToString() + "),d char (1))";
			using ( SqlCommand cmd = new SqlCommand() )
			{
				cmd.CommandText = sqlcmd;
				cmd.Connection = (SqlConnection) dbengine.Connection;
				cmd.Transaction = (SqlTransaction) dbengine.Transaction;
				cmd.ExecuteNonQuery();
			}
		}
	}
}
