/*
 * Filter trees rendered to SQL by ToSQLString, with a formatter giving the dialect's identifiers
 * and literals. Logical nodes render both children and add parentheses, so nesting keeps its
 * grouping.
 */
using System;

using Autodesk.ProcessPower.DataObjects.DbEngine;

namespace Autodesk.ProcessPower.DataObjects.Expression
{
    public abstract class PnPExpression
    {
        public abstract string ToSQLString(PnPSQLFormatter formatter);
    }

    // column op value, e.g. [Name] = N'P-101'
    public class PnPCompareExpression : PnPExpression
    {
        string  m_column;
        string  m_op;
        object  m_value;

        public PnPCompareExpression(string column, string op, object value)
        {
            m_column = column;
            m_op = op;
            m_value = value;
        }

        public override string ToSQLString(PnPSQLFormatter formatter)
        {
            // The operator goes in as given; with PnPMsSQLFormatter, (Flow, >, 10.0) gives F > 10,
            // F being the engine's identifier.
            return String.Format("{0} {1} {2}", formatter.FormatIdentifier(m_column), m_op, formatter.FormatValue(m_value));
        }
    }

    // (left op right), e.g. and, or
    public class PnPLogicalExpression : PnPExpression
    {
        string          m_op;
        PnPExpression   m_left;
        PnPExpression   m_right;

        public PnPLogicalExpression(string op, PnPExpression left, PnPExpression right)
        {
            m_op = op;
            m_left = left;
            m_right = right;
        }

        public override string ToSQLString(PnPSQLFormatter formatter)
        {
            // Example: and over that and Tag = P-1 gives (F > 10 and T = N'P-1') when unicode.
            return String.Format("({0} {1} {2})", m_left.ToSQLString(formatter), m_op, m_right.ToSQLString(formatter));
        }
    }
}
