/*
 * Carries one expression tree as a filter; the tree is set once at construction.
 */
using System;

using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    public class PnPSelectFilter
    {
        public PnPSelectFilter(PnPExpression expression)
        {
            Expression = expression;
        }

        public PnPExpression Expression { get; }
    }
}
