/*
 * Visitor contract with one Evaluate method per query path node type, plus a settable outer-join
 * flag.
 */
namespace Mivirio.Object.Query {

	public interface IObjectPathEvaluator {
		void EvaluateScan( ScanPath a );
		void EvaluateJoin( JoinPath j );
		void EvaluateCross( CrossPath j );
		void EvaluateCrossQuery( CrossPathQuery j );
		void EvaluateFilter( FilterPath f );
		void EvaluateIntersect( IntersectPath i );
		void EvaluateScanQuery( ScanPathQuery s );
		bool InOuterJoin { get; set; }
	}
}
