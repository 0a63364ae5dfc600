/*
 * Parses text in a SQL-like query language into an object model over an ObjectDomain. The
 * scanner's first token selects the select, insert, update or delete parser, and each parser fills
 * the fields read back through the properties, chiefly the ObjectPath of entities and
 * correlations. A select may chain branches with UNION ALL, and each finished branch is copied
 * into its own ObjectQuery. Subqueries met by the ExpressionParser raise an event and become
 * nested ObjectQuery objects. Path and QueryType parse the text lazily when no path exists yet.
 */
using System;
using System.Data;
using System.Collections;
using System.ComponentModel;
using System.Text;

using Mivirio;
using Mivirio.Expression;

namespace Mivirio.Object.Query
{
	public class ObjectQuery : System.ComponentModel.Component
	{
		Domain.EntityData virtualEntityData;
		/// <summary>
		/// This list holds the finished UNION ALL branches in source order, and stays empty when
		/// the select has no union.
		/// </summary>
		ArrayList alUnionAllObjectQueries;  

		ExpressionParser parser;
		Domain.ObjectDomain _domain;


		ObjectPath path;

		ObjectPath updatePath;
		/// <summary>
		/// The enclosing query's path, set only for a subquery that forwards correlations, is
		/// passed to ObjectPath.Parse.
		/// </summary>
		ObjectPath externalPath;

		SelectExpression[] selectColumns;
		GroupByExpression[] groupBy;

		HavingExpression having;

		bool distinct = false;
		SortExpression[] sortOrder = null;

		QueryType queryType;

		string modificationEntity;
		ExpressionName[] insertFields;
		object insertValues; //SubQuery or Array of ExpressionNode

		SetExpression[] setExpressions;

		public ObjectQuery()
		{
			parser = new ExpressionParser();			
			parser.ParseSubQuery += new ExpressionParser.ParseSubQueryEventHandler(this.ExpressionParser_ParseSubQuery);

			alUnionAllObjectQueries = new ArrayList();


			virtualEntityData = new Domain.EntityData();
		}

		/// <summary>
		/// The domain name as text; ParseSelect resolves it through ObjectDomain.Get only when no
		/// ObjectDomain object was supplied.
		/// </summary>
		string domain="";

		public ObjectQuery(Domain.ObjectDomain domain, string text)
			:this()
		{
			this._domain = domain;
			Text = text;
			// Empty text defers parsing; ParseInsert relies on this to build a blank query and
			// then drive ParseSelect on the shared scanner.
			if (text != "")
				Parse();
		}

		public ObjectQuery(ObjectPath path)
			:this(path, null)
		{}

		public ObjectQuery(ObjectPath path, SelectExpression[] selectColumns)
			: this(path, selectColumns, false, null, long.MaxValue, null, null )
		{
		}

		long topCount = long.MaxValue;

		public ObjectQuery(ObjectPath path, SelectExpression[] selectColumns, bool distinct, SortExpression[] sortOrder, long topCount, GroupByExpression[] groupBy, HavingExpression having)
			: this()
		{
			this.path = path;

			// path must not be null, because its Domain is read here.
			this._domain = path.Domain;
			this.selectColumns = selectColumns;
			this.distinct = distinct;
			this.sortOrder = sortOrder;
			this.topCount = topCount;
			this.having = having;
			this.groupBy = groupBy;
		}



		/// <summary>
		/// Clears the select parts and the text between UNION ALL branches. path and queryType are
		/// kept, and the union list is replaced by a new one, so callers save the list and restore
		/// it.
		/// </summary>
		private void reinit()
		{
			this.alUnionAllObjectQueries = new ArrayList();

			text = "";
			selectColumns = null;
			distinct = false;
			sortOrder = null;
			topCount = long.MaxValue;
			having = null;
			groupBy = null;

		}


		[DefaultValue("")]
		[RefreshProperties(RefreshProperties.All)]
		public string Domain
		{
			get
			{
				return domain;
			}
			set
			{
				domain = value;
			}
		}

		

		public Domain.EntityData VirtualEntityData
		{
			get
			{
				return virtualEntityData;
			}
		}

		string text = "";

		public string Text
		{
			get
			{
				return text;
			}
			set
			{
				// New text does not clear path, so Path and QueryType keep the earlier result
				// until Parse is called directly.
				if (value == this.text)
					return;

				text = value;
			}
		}




		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ObjectPath Path
		{
			get
			{
				if (path == null && text != "")
					Parse();
				return path;
			}
			set
			{
				this.path = value;
			}
		}

		[Browsable(false)]
		public SelectExpression[] SelectColumns
		{
			get
			{
				return selectColumns;
			}
			set
			{
				selectColumns = value;
			}
		}

		[Browsable(false)]
		public HavingExpression Having
		{
			get
			{
				return having;
			}
			set
			{
				having = value;
			}
		}


		[Browsable(false)]
		public GroupByExpression[] GroupBy
		{
			get
			{
				return groupBy;
			}
			set
			{
				groupBy = value;
			}
		}



		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DefaultValue(false), Browsable(false)]
		public bool Distinct
		{
			get
			{
				return distinct;
			}
			set
			{
				distinct = value;
			}
		}

		[Browsable(false), DefaultValue(null),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public SortExpression[] SortOrder
		{
			get
			{
				return sortOrder;
			}
			set
			{
				sortOrder = value;
			}
		}


		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DefaultValue(long.MaxValue), Browsable(false)]
		public long TopCount
		{
			get
			{
				return topCount;
			}
			set
			{
				topCount = value;
			}
		}

		public ObjectQuery[] UnionAllObjectQueries
		{
			get
			{
				// Each call returns a new array, so changing it leaves the stored list alone.
				return (ObjectQuery[])alUnionAllObjectQueries.ToArray(typeof(ObjectQuery));
			}
		}

		

		public void Parse()
		{
			Scanner scanner = new Scanner(Text);

			try
			{
				scanner.Scan();
				Parse(scanner);
			}
			catch (Exception e)
			{
				// Up to 20 characters before the error position go into the message. With Pos 50
				// and a 45-character text, before is 30 and len is 20, and Min trims the slice to
				// characters 30 to 44. With Pos 8, the first 8 characters are used.
				int before = Math.Max(0, scanner.Pos - 20);
				int len = scanner.Pos - before;
				string sAfter = Text.Substring(before, Math.Min(len, Text.Length - before));
				throw new ParseException(e.Message + " after " + sAfter + "  (pos = " + scanner.Pos.ToString() + ")", e, scanner.Pos, scanner.Text);
			}
		}

		public void Parse(Scanner scanner, params ScannerToken[] endTokens)
		{

			switch (scanner.Token)
			{
				case ScannerToken.Select:
				// Any other first token, such as a bare entity name, is read as a select with no
				// column list, which leaves SelectColumns null.
				default:
					ParseSelect(scanner, endTokens);
					break;

				case ScannerToken.Insert:
					ParseInsert(scanner, endTokens);
					break;

				case ScannerToken.Update:
					ParseUpdate(scanner, endTokens);
					break;

				case ScannerToken.Delete:
					ParseDelete(scanner, endTokens);
					break;

			}
		}

		/// <summary>
		/// The grammar is INSERT INTO name ( field [AS alias], ... ), followed by either a SELECT
		/// or VALUES ( expr, ... ). The path is the target entity name alone.
		/// </summary>
		public void ParseInsert(Scanner scanner, params ScannerToken[] endTokens)
		{
			queryType = QueryType.Insert;

			scanner.Scan();

			if(scanner.Token!= ScannerToken.Into)
				throw new Exception("Into expected");

			scanner.Scan();

			if(scanner.Token!=ScannerToken.Identifier)
				throw new Exception("Name expected");

			modificationEntity = scanner.GetString();

			path = _domain.ParsePath(modificationEntity);

			scanner.Scan();

			if(scanner.Token!=ScannerToken.OpenParen)
				throw new Exception("'(' Expected");

			ArrayList alInsertFields = new ArrayList();
	
			do
			{
				scanner.Scan();
				if(scanner.Token!=ScannerToken.Identifier)
					throw new Exception("Name expected");

				string value = scanner.GetString();
				scanner.Scan();

				// Without AS, the field is qualified by the target entity name; with AS, the field
				// name and the alias become the two arguments.
				if(scanner.Token==ScannerToken.As)
				{
					scanner.Scan();
					if(scanner.Token!=ScannerToken.Identifier)
						throw new Exception("name expected");
					string alias = scanner.GetString();
					scanner.Scan();

					alInsertFields.Add(new ExpressionName(value, alias) );
				}
				else
					alInsertFields.Add(new ExpressionName(modificationEntity, value) );
			}
			while(scanner.Token==ScannerToken.Comma);

			if(scanner.Token!=ScannerToken.CloseParen)
				throw new Exception("')' Expected");
						
			scanner.Scan();

			insertFields = (ExpressionName[])alInsertFields.ToArray(typeof(ExpressionName));

			if(scanner.Token==ScannerToken.Select)
			{

				// The query is built with empty text so nothing is parsed yet. ParseSelect then
				// continues on the shared scanner and requires the text to end there, since no end
				// tokens are passed.
				ObjectQuery oql = new ObjectQuery(_domain,string.Empty);

				oql.ParseSelect(scanner);

				insertValues = oql;
			}
			else
			{
				if(scanner.Token!=ScannerToken.Values)
					throw new Exception(" Values or select expected ");

				scanner.Scan();

				if(scanner.Token!=ScannerToken.OpenParen)
					throw new Exception("'(' Expected");

				ArrayList alValues = new ArrayList();

				do
				{
					scanner.Scan();

					ExpressionNode node = parser.ParseRowValueConstructor(scanner);

					alValues.Add(node);
				}
				while(scanner.Token==ScannerToken.Comma);

				if(scanner.Token!=ScannerToken.CloseParen)
					throw new Exception("')' Expected");
						
				scanner.Scan();

				insertValues = alValues.ToArray(typeof(ExpressionNode));

				// The VALUES form must finish the text.
				if(scanner.Token!=ScannerToken.End)
					throw new Exception("Unexpected token");

			}

		}


		/// <summary>
		/// The grammar is UPDATE name SET assignments, optionally followed by FROM or a filter.
		/// updatePath holds only the target entity. path is parsed again from text rebuilt out of
		/// the remaining input.
		/// </summary>
		public void ParseUpdate(Scanner scanner, params ScannerToken[] endTokens)
		{

			queryType = QueryType.Update;


			scanner.Scan();

			if(scanner.Token!=ScannerToken.Identifier)
				throw new Exception("Name expected");
			
			modificationEntity=scanner.GetString();

			
			updatePath = _domain.ParsePath(modificationEntity);

			scanner.Scan();

			if(scanner.Token!=ScannerToken.Set)
				throw new Exception("'Set' Expected");

			setExpressions = SetExpression.ParseSetExpressions(scanner, parser);

			string expOQL = modificationEntity;
			
			// With FROM, the text from the scanner position onward forms the path. Otherwise the
			// entity name, the current token's text and the rest are joined with spaces, so a
			// trailing clause is attached to the target entity. End leaves just the entity name.
			if(scanner.Token==ScannerToken.From)
			{
				expOQL =  scanner.GetString(scanner.Pos, scanner.Text.Length-scanner.Pos-1);
			}
			else if (scanner.Token != ScannerToken.End)
				expOQL = modificationEntity + " " + scanner.GetString() + " " + scanner.GetString(scanner.Pos, Math.Max( scanner.Text.Length-scanner.Pos-1, 0));

			path = _domain.ParsePath(expOQL);


		}

		public void ParseDelete(Scanner scanner, params ScannerToken[] endTokens)
		{


			queryType = QueryType.Delete;


			scanner.Scan();

			if(scanner.Token!=ScannerToken.Identifier)
				throw new Exception("Name expected");
			
			modificationEntity=scanner.GetString();
			// Unlike ParseUpdate, the token after the name is read before updatePath is parsed;
			// the path text is then rebuilt in the same way.
			scanner.Scan();

			updatePath = _domain.ParsePath(modificationEntity);

			string expOQL = modificationEntity;
			if(scanner.Token==ScannerToken.From)
			{
				expOQL =  scanner.GetString(scanner.Pos, scanner.Text.Length-scanner.Pos-1);
			}
			else if (scanner.Token != ScannerToken.End)
				expOQL = modificationEntity + " " + scanner.GetString() + " " + scanner.GetString(scanner.Pos, Math.Max( scanner.Text.Length-scanner.Pos-1, 0));

			path = _domain.ParsePath(expOQL);


		}

		/// <summary>
		/// Each pass of the loop parses one branch: an optional SELECT [DISTINCT] [TOP n] columns
		/// FROM, then the path, then GROUP BY with an optional HAVING, then ORDER BY. HAVING is
		/// recognized only after GROUP BY.
		/// </summary>
		public void ParseSelect(Scanner scanner, params ScannerToken[] endTokens)
		{
			queryType = QueryType.Select;

			bool bUnion;
			
			do
			{
				bUnion = false;

				// These four are reset for every branch, while GroupBy and Having are cleared only
				// by reinit between branches.
				SelectColumns  = null;
				Distinct =false;
				TopCount = long.MaxValue;
				SortOrder = null;

				if(scanner.Token==ScannerToken.Select)
				{

					scanner.Scan();

					if(scanner.Token==ScannerToken.Distinct)
					{
						Distinct = true;
						scanner.Scan();
					}

					if(scanner.Token==ScannerToken.Top)
					{
						scanner.Scan();
						if(scanner.Token!=ScannerToken.Integer)
							throw new Exception("syntax error");
					
						TopCount = Int64.Parse(scanner.GetString());
						scanner.Scan();
					}


					ArrayList alSelectColumns = new ArrayList();

					alSelectColumns.Add(SelectExpression.ParseSelectExpression(scanner));

					while (scanner.Token == ScannerToken.Comma)
					{
						scanner.Scan();
						alSelectColumns.Add(SelectExpression.ParseSelectExpression(scanner));
					}

					if(scanner.Token!=ScannerToken.From)
						throw new Exception("syntax error");

					scanner.Scan();

					SelectColumns = (SelectExpression[]) alSelectColumns.ToArray(typeof(SelectExpression));

				}

				// A subquery arrives with only its Domain name set, so the ObjectDomain is looked
				// up here.
				if(_domain == null)
					_domain = Mivirio.Object.Domain.ObjectDomain.Get(domain);

				Path = ObjectPath.Parse(_domain, scanner,parser, externalPath);


				if(scanner.Token==ScannerToken.Group)
				{
					scanner.Scan();
					if(scanner.Token!=ScannerToken.By)
						throw new Exception("'by' expected");

					GroupBy = GroupByExpression.ParseGroupBy(scanner);

					if(scanner.Token==ScannerToken.Having)
					{
							Having = HavingExpression.ParseHavingExpression(scanner);
					}
				}


				if(scanner.Token==ScannerToken.Order)
				{
					scanner.Scan();
					if(scanner.Token!=ScannerToken.By)
						throw new Exception("'by' expected");

					SortOrder = SortExpression.ParseSortOrder(scanner); 
				}


				if(scanner.Token==ScannerToken.Union)
				{
					scanner.Scan();

					if(scanner.Token!=ScannerToken.All)
						throw new Exception("'all' expected");

					scanner.Scan();
				
					bUnion = true;

					if(SelectColumns!=null)
					foreach(SelectExpression se in this.SelectColumns)
					{
						CheckSelectExpression(Path, se);
					}
					
					// The branch is copied into a new query because reinit clears these fields on
					// this instance next. The list is held aside because reinit replaces it.
					ObjectQuery oq = new ObjectQuery(Path, this.SelectColumns, this.Distinct, this.SortOrder, this.TopCount, this.GroupBy, this.Having);
					oq.queryType = QueryType.Select;
					oq.Path = this.Path;
					ArrayList alAux = alUnionAllObjectQueries;
					reinit();
					alUnionAllObjectQueries=alAux;

					alUnionAllObjectQueries.Add(oq);
				}
			}
			while(bUnion);




			// A subquery passes CloseParen so it can stop at its closing parenthesis, while a
			// query parsed through Parse() must consume all of the text.
			if( scanner.Token != ScannerToken.End && Array.IndexOf(endTokens, scanner.Token) == -1 )
				throw new Exception("syntax error");



			if(SelectColumns!=null)
				foreach(SelectExpression se in this.SelectColumns)
				{
					CheckSelectExpression(Path, se);
				}


			// With unions, the last branch is appended as well, so the list holds every branch.
			// The first branch's columns define the virtual entity's properties. This instance
			// keeps only the last branch's path and the list.
			if(alUnionAllObjectQueries.Count>0)
			{
				ObjectQuery oq = new ObjectQuery(Path, this.SelectColumns, this.Distinct, this.SortOrder, this.TopCount, this.GroupBy, this.Having);
				oq.Path = this.Path;
				ArrayList alAux = alUnionAllObjectQueries;
				alAux.Add(oq);


				foreach(SelectExpression se in ((ObjectQuery)this.alUnionAllObjectQueries[0]).SelectColumns)
				{
					new Domain.PropertyData(VirtualEntityData, se);
				}


				reinit();
				alUnionAllObjectQueries = alAux;

			}
			else if(SelectColumns!=null)
			foreach(SelectExpression se in this.SelectColumns)
			{
				// Each PropertyData is constructed against VirtualEntityData, and the new object
				// is not kept here.
				new Domain.PropertyData(VirtualEntityData, se);
			}

		}

		/// <summary>
		/// Checks a plain-name column against the path's correlations. An unqualified name or Q.*
		/// returns without error whether or not it matches. For Q.V, an unknown Q throws and a
		/// property of Q's entity is accepted. A multi-valued reference is recorded once in
		/// NeededRelations, and any other name is recorded once in NeededInverseRelations. For
		/// example, with correlation p, a multi-valued reference p.Orders goes to NeededRelations,
		/// while p.Foo goes to NeededInverseRelations.
		/// </summary>
		private static void CheckSelectExpression(ObjectPath path, SelectExpression se)
		{
			if(se.Expr is ExpressionName)
			{
				ExpressionName en = (ExpressionName)se.Expr;
				string name;
				
				if(en.Qualifier =="")
				{
					name = en.Value;
					Correlation cor = (Correlation)path.Correlations[name];
										
					if(cor!=null)
					{
						return;
					}
					
				}
				else
				{
					if(en.Value == "*")
					{
						
						name = en.Qualifier + ".*";

						Correlation cor = (Correlation)path.Correlations[en.Qualifier];
										
						if(cor!=null)
						{
							return;
						}


					}
					else
					{
						name = en.Qualifier + "." + en.Value;

						Correlation cor = (Correlation)path.Correlations[en.Qualifier];
										
						if(cor==null)
							throw new Exception("Unknown correlation " + name);
						
						if(cor.EntityData.PropertyInfos.Contains(en.Value))
						{
						
							return;
						}

						if(cor.EntityData.ReferenceInfos.Contains(en.Value))
						{
							Domain.ReferenceData ri = cor.EntityData.ReferenceInfos[en.Value];

							// A single reference needs no entry and returns at once.
							if(!ri.IsSingleReference && !cor.NeededRelations.Contains(ri))
							{
								cor.NeededRelations.Add(ri, en);
							}
							return;
						}


						if(!cor.NeededInverseRelations.Contains(en.Value))
							cor.NeededInverseRelations.Add(en.Value);
					}

				}

			}
		}








		public SetExpression[] SetExpressions
		{
			get
			{
				return setExpressions;
			}
		}

		public ExpressionName[] InsertFields
		{
			get
			{
				return insertFields;
			}
		}

		public object InsertValues
		{
			get
			{
				return insertValues;
			}
		}

		public string ModificationEntity
		{
			get
			{
				return modificationEntity;
			}
		}

		public QueryType QueryType
		{
			get
			{
				// Reading the type may trigger the lazy parse, so the value reflects the parsed
				// text rather than the field's default.
				if (path == null && text != "")
					Parse();
				return queryType;
			}
		}

		public ObjectPath UpdatePath
		{
			get
			{
				return updatePath;
			}
		}

		/// <summary>
		/// Runs for each subquery the expression parser meets. The new query shares the scanner and
		/// takes its domain name from the scanner's Tag. When correlations are forwarded, it also
		/// takes the outer path from the parser's Tag. It stops at ')'.
		/// </summary>
		void ExpressionParser_ParseSubQuery(object sender, ExpressionParser.ParseSubQueryEventArgs e)
		{
			e.SourceQuery=this;
			ObjectQuery oq = new ObjectQuery();
			if(e.ForwardCorrelations)
			{
				ExpressionParser parser = (ExpressionParser)sender;
				oq.externalPath = parser.Tag as ObjectPath;
			}
			oq.Domain = (string) e.Scanner.Tag;
			oq.Parse(e.Scanner, ScannerToken.CloseParen);
		
			e.SubQuery = oq;
		}

	}

}
