namespace Mivirio.Relational.SqlDriver
{
	using System;

	using Mivirio.Expression;

	/// <summary>
	/// Implements a Sql driver for Transact/Sql.
	/// </summary>
	public class TransactSqlDriver : CommonSqlDriver
	{
		/// <summary>
		/// Constructs a new Transact/Sql driver.  Set the paramCount to the number of params to use
		/// for the driver, with 0 meaning convert all constants to params.  Setting paramCount to
		/// other values attempts to optimize ASPNET caching behavior of the compiled sql driver.
		/// </summary>
		/// <param name=paramCount>Number of params to convert (0 = all, negative = none)</param>
		public TransactSqlDriver(int paramCount) : base(paramCount)
		{
		}

		/// <summary>
		/// Constructs a new Transact/Sql driver.
		/// </summary>
		public TransactSqlDriver() : this(0)
		{
		}

		/// <summary>
		/// Overridden to clone properly
		/// </summary>
		/// <returns>Cloned object</returns>
		protected override CommonSqlDriver Clone()
		{
			return new TransactSqlDriver(this.paramCount);
		}

		/// <summary>
		/// Escapes the given name as a valid Transact/Sql identifier.
		/// </summary>
		/// <param name="name">Identifier to escape.</param>
		/// <returns>The escaped identifier.</returns>
		public static string EscapeTsql(string name)
		{
			// The name is wrapped in brackets, for example Order Details becomes [Order Details].
			return "[" + name + "]";
		}

		/// <summary>
		/// Escapes the given name as a valid Transact/Sql identifier.
		/// </summary>
		/// <param name="name">Identifier to escape.</param>
		/// <returns>The escaped identifier.</returns>
		protected override string Escape(string name)
		{
			return EscapeTsql(name);
		}

		/// <summary>
		/// Generates a Transact/Sql expression for the given object ie.  An
		/// object implementing the CommonSqlDriver.IArgEmitter.EmitSql() interface
		/// </summary>
		/// <param name="en">Node of style ellipsis[] or ellipsis="", which specify
		/// this object's parameters</param>
		/// <returns>String which can be substituted as the emitted Transact/Sql
		/// for the given instance</returns>
		protected override string GenerateExpression(ExpressionNode en)
		{
			return TsqlExpressionStringizer.Evaluate(this, en);
		}

		/// <summary>
		/// Names are written with a bracketed qualifier. A few functions get T-SQL-specific forms.
		/// </summary>
		private class TsqlExpressionStringizer : CommonExpressionStringizer
		{
			public static string Evaluate(TransactSqlDriver driver, ExpressionNode n)
			{
				TsqlExpressionStringizer es = new TsqlExpressionStringizer(driver);
				n.Accept(es);

				return es.Result.ToString();
			}

			protected TsqlExpressionStringizer(TransactSqlDriver driver) : base(driver)
			{
			}

			public override void VisitName(ExpressionName n)
			{
				if (n.Qualifier != "")
				{
					// Only the qualifier is escaped. The column value is appended as given.
					this.Result.Append(TransactSqlDriver.EscapeTsql(n.Qualifier));
					this.Result.Append('.');
					this.Result.Append(n.Value);
				}
				else
				{
					this.Result.Append(n.Value);
				}
			}

			/// <summary>
			/// Implements reasonable cross db sql equivalence for key functions.
			/// </summary>
			public override void VisitFunction(ExpressionFunction f)
			{
				// The function name is matched without regard to case. Any name not listed falls
				// back to the base stringizer.
				string lowerName = f.Name.ToLower();
				
				switch (lowerName)
				{
					case "concat":
						VisitFunctionConcat(f);
						break;
					case "convert":						
						VisitFunctionConvert(f);						
						break;
					case "datepart":						
						VisitFunctionDatepart(f);						
						break;
					case "datediff":						
						VisitFunctionDatediff(f);						
						break;
					case "dateadd":						
						VisitFunctionDateadd(f);						
						break;
					default:
						base.VisitFunction (f);
						break;
				}
                             
			}

			/// <summary>
			/// T-SQL "+" concatenates strings, so each argument is cast to varchar(max) first.
			/// concat(a,b) gives "( CAST( a as varchar(max) ) + CAST( b as varchar(max) ) )". With
			/// no arguments the output is "()".
			/// </summary>
			public virtual void VisitFunctionConcat(ExpressionFunction f)
			{
				bool any = false;
				this.Result.Append("(");

				foreach (ExpressionNode en in f.Parameters)
				{
					if (any) this.Result.Append("+");
					this.Result.Append(" CAST( ");					
					en.Accept(this);
					this.Result.Append(" as varchar(max) ) ");
					any = true;
				}
				this.Result.Append(")");
			}

			public virtual void VisitFunctionConvert(ExpressionFunction f)
			{
				this.Result.Append(" ");
				this.Result.Append(f.Name);
				this.Result.Append("(");

				// The first argument must be an ExpressionPrimary, or the cast throws. Stripping
				// the quotes changes the node itself, so a later pass over the same tree sees the
				// value already unquoted. For example 'int' becomes int.
				ExpressionPrimary tmp = (ExpressionPrimary)f.Parameters[0];
				//remove quotes around type, otherwise convert won't work in T-SQL
				tmp.Value = tmp.Value.Replace("\'","");
				tmp.Accept(this);				

				for (int i = 1; i < f.Parameters.Length; i++)
				{
					this.Result.Append(",");
					f.Parameters[i].Accept(this);
				}

				this.Result.Append(")");
			}

			public virtual void VisitFunctionDatepart(ExpressionFunction f)
			{
				this.Result.Append(" ");
				this.Result.Append(f.Name);
				this.Result.Append("(");

				// DATEPART takes its part name as a bare keyword, not a string literal, so the
				// quotes are removed as in VisitFunctionConvert.
				ExpressionPrimary tmp = (ExpressionPrimary)f.Parameters[0];
				//remove quotes around type, otherwise convert won't work in T-SQL
				tmp.Value = tmp.Value.Replace("\'","");
				tmp.Accept(this);				

				for (int i = 1; i < f.Parameters.Length; i++)
				{
					this.Result.Append(",");
					f.Parameters[i].Accept(this);
				}

				this.Result.Append(")");
			}

			public virtual void VisitFunctionDatediff(ExpressionFunction f)
			{
				this.Result.Append(" ");
				this.Result.Append(f.Name);
				this.Result.Append("(");

				// Same rule as VisitFunctionDatepart: the first argument becomes a bare keyword,
				// and the rest are copied comma-separated.
				ExpressionPrimary tmp = (ExpressionPrimary)f.Parameters[0];
				//remove quotes around type, otherwise convert won't work in T-SQL
				tmp.Value = tmp.Value.Replace("\'","");
				tmp.Accept(this);				

				for (int i = 1; i < f.Parameters.Length; i++)
				{
					this.Result.Append(",");
					f.Parameters[i].Accept(this);
				}

				this.Result.Append(")");
			}

			public virtual void VisitFunctionDateadd(ExpressionFunction f)
			{
				this.Result.Append(" ");
				this.Result.Append(f.Name);
				this.Result.Append("(");

				// Same rule as VisitFunctionDatepart for the interval name. Like the others, it
				// throws if there are no parameters.
				ExpressionPrimary tmp = (ExpressionPrimary)f.Parameters[0];
				//remove quotes around type, otherwise convert won't work in T-SQL
				tmp.Value = tmp.Value.Replace("\'","");
				tmp.Accept(this);				

				for (int i = 1; i < f.Parameters.Length; i++)
				{
					this.Result.Append(",");
					f.Parameters[i].Accept(this);
				}

				this.Result.Append(")");
			}
		}
	}
}
