/*
 * Contract with one Evaluate method per relational operator type, covering alias, join, cross,
 * cross-query, filter, sort, intersect, group-by and scan operators.
 */
namespace Mivirio.Relational
{
	public interface IRelationalOperatorEvaluator
	{
		void EvaluateAlias(AliasOperator a);
		
		void EvaluateJoin(JoinOperator j);
		
		void EvaluateCross(CrossOperator c);
		
		void EvaluateCrossQuery(CrossQueryOperator c);
		
		void EvaluateFilter(FilterOperator f);
		
		void EvaluateSort(SortOperator s);
		
		void EvaluateIntersect(IntersectOperator i);
		
		void EvaluateGroupBy(GroupByOperator g);
		
		void EvaluateScanQueryOperator(ScanQueryOperator s);
	}
}
