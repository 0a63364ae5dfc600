/*
 * Renders an expression tree back into SQL-like text by visiting the nodes in source order and
 * appending to one StringBuilder. Grouping appears only where the tree holds Paren nodes, because
 * binary nodes are written without brackets of their own. Subquery nodes throw
 * NotSupportedException, and a correlation-filtered node prints only its default expression, so
 * the text need not parse back to the same tree. Evaluate is the usual entry point; Result keeps
 * growing across visits if Accept is called directly.
 */
using System;
using System.Text;

namespace Mivirio.Expression
{
    public class ExpressionStringizer : IExpressionVisitor
    {
        /// <summary>
        /// For example, Binary(And, Binary(Eq, t.a, 1), Unary(Not, Paren(b))) gives "t.a = 1 and
        /// not (b)".
        /// </summary>
        public static string Evaluate(ExpressionNode en)
        {
            ExpressionStringizer visitor = new ExpressionStringizer();
            en.Accept(visitor);
            return visitor.Result.ToString();
        }

        public StringBuilder Result = new StringBuilder(200);

        #region IExpressionVisitor Members

        public virtual void VisitName(ExpressionName n)
        {
            // An empty qualifier, as the parser gives to unqualified names, prints the value
            // alone.
            if (n.Qualifier != "")
            {
                Result.Append(n.Qualifier);
                Result.Append('.');
            }
            Result.Append(n.Value);
        }

        public virtual void VisitEscape(ExpressionEscape e)
        {
            // Escape content is written back inside braces unchanged.
            Result.Append('{');
            Result.Append(e.Content);
            Result.Append('}');
        }

        public virtual void VisitParen(ExpressionParen p)
        {
            Result.Append('(');
            p.Exp.Accept(this);
            Result.Append(')');
        }

        public virtual void VisitPrimary(ExpressionPrimary p)
        {
            // The value is written as stored, so a literal keeps the text the scanner gave it.
            Result.Append(p.Value);
        }

        public virtual void VisitIs(ExpressionIs i)
        {
            i.Exp.Accept(this);
            Result.Append(" is");
            if (i.IsNot)
            {
                Result.Append(" not");
            }
            // Any other What value appends nothing after "is".
            switch (i.What)
            {
                case ScannerToken.Null: Result.Append(" null"); break;
                case ScannerToken.True: Result.Append(" true"); break;
                case ScannerToken.False: Result.Append(" false"); break;
            }
        }

        public virtual void VisitIn(ExpressionIn j)
        {
            j.Exp.Accept(this);
            // Items are separated by ", " and the list closes with " )", as in "x in (1, 2 )".
            Result.Append(" in (");
            for (int i = 0; i < j.Nodes.Length; i++)
            {
                if (i != 0)
                {
                    Result.Append(", ");
                }
                j.Nodes[i].Accept(this);
            }
            Result.Append(" )");
        }

        public virtual void VisitInSubQuery(ExpressionInSubquery j)
        {
            throw new NotSupportedException();
        }

        public virtual void VisitExistsSubQuery(ExpressionExistsSubquery j)
        {
            throw new NotSupportedException();
        }

        public virtual void VisitUnary(ExpressionUnary u)
        {
            // Operators other than these four print nothing, so only the operand is written.
            switch (u.Op)
            {
                case ScannerToken.PlusSign: Result.Append('+'); break;
                case ScannerToken.MinusSign: Result.Append('-'); break;
                case ScannerToken.BitWiseNot: Result.Append('~'); break;
                case ScannerToken.Not: Result.Append("not "); break;
            }
            u.Exp.Accept(this);
        }

        public virtual void VisitBinary(ExpressionBinary b)
        {
            b.Exp1.Accept(this);
            // An operator outside this table leaves the two operands joined with nothing between
            // them.
            switch (b.Op)
            {
                case ScannerToken.Asterisk: Result.Append(" * "); break;
                case ScannerToken.PlusSign: Result.Append(" + "); break;
                case ScannerToken.MinusSign: Result.Append(" - "); break;
                case ScannerToken.Solidus: Result.Append(" / "); break;
                case ScannerToken.Eq: Result.Append(" = "); break;
                case ScannerToken.Ne: Result.Append(" <> "); break;
                case ScannerToken.Gt: Result.Append(" > "); break;
                case ScannerToken.Ge: Result.Append(" >= "); break;
                case ScannerToken.Lt: Result.Append(" < "); break;
                case ScannerToken.Le: Result.Append(" <= "); break;
                case ScannerToken.And: Result.Append(" and "); break;
                case ScannerToken.Or: Result.Append(" or "); break;
                case ScannerToken.Is: Result.Append(" is "); break;
                case ScannerToken.BitWiseAnd: Result.Append(" & "); break;
                case ScannerToken.BitWiseOr: Result.Append(" | "); break;
                case ScannerToken.Modulo: Result.Append(" % "); break;
            }
            b.Exp2.Accept(this);

        }

        public virtual void VisitLike(ExpressionLike l)
        {
            l.Exp1.Accept(this);
            if (l.IsNotLike)
            {
                Result.Append(" not");
            }
            Result.Append(" like ");
            l.Exp2.Accept(this);
        }

        public virtual void VisitFunction(ExpressionFunction f)
        {
            Result.Append(f.Name);
            Result.Append('(');
            bool comma = false;
            foreach (ExpressionNode en in f.Parameters)
            {
                if (comma)
                {
                    Result.Append(", ");
                }
                en.Accept(this);
                comma = true;
            }
            Result.Append(')');
        }

        public virtual void VisitCorrelationFilteredNode(ExpressionCorrelationFilteredNode c)
        {
            // Only the default branch is printed; the named entries in Nodes are left out.
            c.DefaultNode.Accept(this);
        }

        #endregion
    }
}
