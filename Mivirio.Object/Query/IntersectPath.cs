/*
 * Combines two paths by matching one named correlation from each. The IsMinus flag is handed to
 * the evaluator through EvaluateIntersect. Correlations and Domain come only from source1, so
 * names that exist only in source2 are not visible to expressions over this path.
 */
using System;
using System.Collections;

using Mivirio.Object.Domain;

namespace Mivirio.Object.Query
{
	public class IntersectPath : ObjectPath
	{
		private ObjectPath source1;
		private string correlation1;
		private ObjectPath source2;
		private string correlation2;
		private bool isMinus;

		/// <summary>
		/// IsMinus stays false with this overload.
		/// </summary>
		public IntersectPath(ObjectPath source1, string correlation1, ObjectPath source2, string correlation2)
		{
			this.source1 = source1;
			this.correlation1 = correlation1;
			this.source2 = source2;
			this.correlation2 = correlation2;
		}

		public IntersectPath(ObjectPath source1, string correlation1, ObjectPath source2, string correlation2, bool isMinus)
		{
			this.source1 = source1;
			this.correlation1 = correlation1;
			this.source2 = source2;
			this.correlation2 = correlation2;
			this.isMinus = isMinus;
		}

		public override IDictionary Correlations
		{
			get {return source1.Correlations;}
		}

		public override ObjectDomain Domain
		{
			get {return source1.Domain;}
		}

		public override void EvaluateFrom(IObjectPathEvaluator e)
		{
			e.EvaluateIntersect(this);
		}

		public ObjectPath Source1
		{
			get {return source1;}
		}

		public string Correlation1
		{
			get {return correlation1;}
		}

		public ObjectPath Source2
		{
			get {return source2;}
		}

		public string Correlation2
		{
			get {return correlation2;}
		}

		public bool IsMinus
		{
			get {return isMinus;}
		}
	}
}
