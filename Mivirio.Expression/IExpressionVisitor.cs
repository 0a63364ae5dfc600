/*
 * Declares one callback per expression node kind, so each node's Accept can call the matching
 * method and a visitor handles every kind without type checks; ExpressionNavigator implements it
 * with a default recursive walk.
 */
namespace Mivirio.Expression
{
    public interface IExpressionVisitor
    {
        void VisitName(ExpressionName n);
        void VisitEscape(ExpressionEscape e);
        void VisitParen(ExpressionParen p);
        void VisitPrimary(ExpressionPrimary p);
        void VisitUnary(ExpressionUnary u);
        void VisitBinary(ExpressionBinary b);
        void VisitIs(ExpressionIs i);
        void VisitIn(ExpressionIn i);
        void VisitInSubQuery(ExpressionInSubquery i);
        void VisitLike(ExpressionLike l);
        void VisitFunction(ExpressionFunction f);
        void VisitCorrelationFilteredNode(ExpressionCorrelationFilteredNode c);
        void VisitExistsSubQuery(ExpressionExistsSubquery i);
    }
}
