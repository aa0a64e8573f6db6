/*
 * Status codes and an exception that carries one. The private constructor leaves the two Create
 * methods as the only way to build one, with an optional inner exception. The message is the
 * status name after a prefix, e.g. PnPDataObjects: DbNotConnected.
 */
using System;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public enum PnPCompletionStatus
    {
        InvalidParameter,
        UnknownProvider,
        DbNotConnected,
        DbAlreadyConnected,
        DbConnFailed,
        DbConnBroken,
        DbServerNotFound
    }

    public class PnPException : Exception
    {
        PnPCompletionStatus m_status;

        PnPException(PnPCompletionStatus status, Exception inner)
            : base(String.Format("PnPDataObjects: {0}", status), inner)
        {
            m_status = status;
        }

        public PnPCompletionStatus Status { get { return m_status; } }

        public static PnPException Create(PnPCompletionStatus status)
        {
            return new PnPException(status, null);
        }

        public static PnPException Create(PnPCompletionStatus status, Exception inner)
        {
            return new PnPException(status, inner);
        }
    }
}
