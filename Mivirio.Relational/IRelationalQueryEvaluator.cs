/*
 * Companion contract with one method per query type: scans, unions, unqualifiers, projections and
 * the insert, update and delete statements.
 */
namespace Mivirio.Relational
{
	public interface IRelationalQueryEvaluator
	{
		void EvaluateScan(ScanQuery s);
		
		void EvaluateUnion(UnionQuery u);
		
		void EvaluateUnqualifier(UnqualifierQuery u);
		
		void EvaluateProject(ProjectQuery p);
		
		void EvaluateInsert(InsertQuery p);
		
		void EvaluateUpdate(UpdateQuery p);
		
		void EvaluateDelete(DeleteQuery p);
	}
}
