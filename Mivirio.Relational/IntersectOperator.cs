/*
 * Relates two operators through one named column on each side, each given as a correlation and a
 * column name. IsMinus marks a difference rather than an intersection. The six-argument
 * constructor chains to the seven-argument one with IsMinus false; RelationalOperator.Intersect
 * and Minus choose between them. Columns and Correlations are the first source's, so the second
 * source adds no names to the output. Both sources take this operator as Parent, and every field
 * is read-only after construction.
 */
namespace Mivirio.Relational
{
	using System.Collections;
	using System.Collections.Specialized;
	using System.Xml.Schema;
	using System.Xml.Serialization;

	using Mivirio.Expression;

	/// <summary>
	/// Summary description for IntersectOperator.
	/// </summary>
	public class IntersectOperator : RelationalOperator
	{
		private RelationalOperator source2;
		/// <summary>
		/// correlation1 and column1 name the column on the first source's side; correlation2 and
		/// column2 do the same for the second source.
		/// </summary>
		private string correlation1;
		private string column1;
		private RelationalOperator source1;
		private string correlation2;
		private string column2;
		private bool isMinus;

		public IntersectOperator(RelationalOperator source1, string correlation1, string column1, RelationalOperator source2, string correlation2, string column2)
			: this(source1, correlation1, column1, source2, correlation2, column2, false)
		{
		}
		
		/// <summary>
		/// Minus passes isMinus true here.
		/// </summary>
		public IntersectOperator(RelationalOperator source1, string correlation1, string column1, RelationalOperator source2, string correlation2, string column2, bool isMinus)
		{
			this.source1 = source1;

			if (this.source1 != null)
				this.source1.Parent = this;

			this.correlation1 = correlation1;
			this.column1 = column1;
			this.source2 = source2;

			if (this.source2 != null)
				this.source2.Parent = this;

			this.correlation2 = correlation2;
			this.column2 = column2;
			this.isMinus = isMinus;
		}

		public override ICollection Columns 
		{ 
			get
			{
				return this.Source1.Columns;
			}
		}

		public override StringCollection Correlations 
		{ 
			get
			{
				return this.Source1.Correlations;
			}
		}

		public RelationalOperator Source1
		{
			get
			{
				return source1;
			}
		}

		public string Correlation1
		{
			get
			{
				return correlation1;
			}
		}

		public string Column1
		{
			get
			{
				return column1;
			}
		}
		
		public RelationalOperator Source2
		{
			get
			{
				return source2;
			}
		}

		public string Correlation2
		{
			get
			{
				return correlation2;
			}
		}

		public string Column2
		{
			get
			{
				return column2;
			}
		}

		public bool IsMinus
		{
			get
			{
				return isMinus;
			}
		}

		public override void EvaluateFrom(IRelationalOperatorEvaluator e)
		{
			e.EvaluateIntersect(this);
		}
	}
}
