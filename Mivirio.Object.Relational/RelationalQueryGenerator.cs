/*
 * Translates object queries into relational query trees for one mapping strategy. GenerateQuery
 * dispatches on the query type. Select, update and delete build their FROM side through
 * GenerateOperator. GenerateOperator creates a fresh generator and lets the object path call back
 * into its Evaluate* methods. Each callback leaves the operator built so far in the shared result
 * field, and scans and joins also record a per-alias operator that ends up as the operator's Tag.
 * Conditions become column expressions through the nested ConditionMapper, which recurses into
 * GenerateQuery for subqueries. GenerateArgs turns parameter values such as entities, keys, enums
 * and arrays into plain values.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;

using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using Mivirio.Object.Query;
using Mivirio.Relational;
using Mivirio.Expression;

namespace Mivirio.Object.Relational
{
	/// <summary>
	/// A new instance is created for each path evaluation in GenerateOperator, so its result and
	/// alias table describe exactly one FROM tree.
	/// </summary>
	public class RelationalQueryGenerator : IObjectPathEvaluator
	{
		/// <summary>
		/// holds the mapping from correlation alias to the relational operator or query associated with it
		/// </summary>
		private Hashtable htCorrelationOperator = CollectionsUtil.CreateCaseInsensitiveHashtable();

		/// <summary>
		/// Selects which strategy each entity's IEntityMappingStrategyProvider returns; every
		/// mapping lookup made during evaluation uses it.
		/// </summary>
		protected MappingStrategyEnum mappingKind;
		/// <summary>
		/// Operator built so far during a path traversal; scans replace it, while joins, crosses
		/// and filters combine or wrap the previous value.
		/// </summary>
		protected RelationalOperator result;

		public RelationalQueryGenerator(MappingStrategyEnum mappingKind)
		{
			this.result = null;
			this.mappingKind = mappingKind;
		}

		/// <summary>
		/// Also called recursively for insert-from-select values, union branches, scan-query
		/// sources and IN or EXISTS subqueries; any query type outside the four handled throws
		/// NotImplementedException.
		/// </summary>
		public static RelationalQuery GenerateQuery(MappingStrategyEnum mappingKind, ObjectQuery query)
		{
			switch (query.QueryType)
			{
				case QueryType.Select:
					return GenerateQuerySelect(mappingKind, query);
				case QueryType.Update:
					return GenerateQueryUpdate(mappingKind, query);
				case QueryType.Insert:
					return GenerateQueryInsert(mappingKind, query);
				case QueryType.Delete:
					return GenerateQueryDelete(mappingKind, query);
				default:
					throw new NotImplementedException();
			}
		}

		/**
		 * map the update query contained in query
		 **/
		public static RelationalQuery GenerateQueryUpdate(MappingStrategyEnum mappingKind,
			ObjectQuery query)
		{
			// The update target must be a plain ScanPath, otherwise the cast throws; its entity's
			// mapping strategy supplies the hierarchy to fan out over.
			ScanPath targetQuery = (ScanPath) query.UpdatePath;
			IEntityMappingStrategyProvider mProvider =
				(IEntityMappingStrategyProvider) targetQuery.EntityData.GetService(
				typeof(IEntityMappingStrategyProvider));
			IEntityMappingStrategy entityMappingStrategy = mProvider.GetMappingStrategy(mappingKind);

			// Abstract entities in this collection are skipped, and each concrete one gets its own
			// set of update statements, all gathered into one UpdateQuery.
			ICollection allChilds = entityMappingStrategy.AllChildsArray;

			ArrayList toReturn = new ArrayList();
			bool first = true;
			foreach(EntityData ed in allChilds)
			{
				if (ed.IsAbstract)
					continue;
				// first is true only for the first concrete entity, so multi-valued reference
				// statements are emitted once and not per subclass; with concrete B then C, only
				// B's call adds them.
				toReturn.AddRange(generateQueryUpdate(mappingKind, query, ed, first));
				first = false;
			}
			return new UpdateQuery(toReturn);
		}

		/**
		 * map the update query contained in query
		 **/
		private static ICollection generateQueryUpdate(MappingStrategyEnum mappingKind, ObjectQuery query, EntityData ed, bool first)
		{
			// Builds up to three kinds of statements for entity ed: link or inverse-key updates
			// for multi-valued references, one update of ed's own table, and one update per target
			// table of single references.
			UpdateQuery rquery = null;
			// Keyed by target EntityData, so several sets aimed at the same target table are
			// merged into one statement.
			Hashtable htRefUpdate = new Hashtable();
			ArrayList appendUpdate = new ArrayList();

			// FROM operator over query.Path, shared by the own-table and single-reference
			// statements built here.
			RelationalOperator rop = GenerateOperator(mappingKind, query.Path);

			SetExpression inheritanceSE = null;

			IEntityMappingStrategyProvider mProvider = (IEntityMappingStrategyProvider) ed.GetService(typeof(IEntityMappingStrategyProvider));
			IEntityMappingStrategy entityMappingStrategy = mProvider.GetMappingStrategy(mappingKind);
			// The OID column of the modification entity, wrapped with a null value, is placed
			// first in every UpdateQuery this method creates.
			ExpressionName oidColumn = entityMappingStrategy.KeyMappingStrategy.GetOidExpression(query.ModificationEntity);
			inheritanceSE = new SetExpression(oidColumn, null, SetExpressionModes.Set);

			foreach(SetExpression se in query.SetExpressions)
			{
				ExpressionName seLeft = (ExpressionName) se.SetExpressionName;

				// Left and right sides are each mapped to relational names and then expanded; the
				// projection columns returned through dummy are ignored.
				ExpressionNode enMappedLeft = ExpressionMapper.Evaluate(se.SetExpressionName, query.Path);
				ExpressionName enExpandedLeft = (ExpressionName)ExpressionExpander.Evaluate(enMappedLeft, query.Path, mappingKind, out IList dummy);
				ExpressionNode eTranslatedRight = ExpressionMapper.Evaluate(se.ValueExpression, query.Path);
				ExpressionNode eExpandedRight = ExpressionExpander.Evaluate(eTranslatedRight, query.Path, mappingKind, out dummy);
				eExpandedRight = ExpressionReplace.ReplaceNameQualifer(eExpandedRight, enExpandedLeft.Qualifier, ""); // the alias exists only in the subquery
				SetExpression newSe = new SetExpression(enExpandedLeft, eExpandedRight, se.SetExpressionMode);

				// Only properties declared on ed go into its own statement; a property belonging
				// to a sibling subclass matches neither branch and is left out for this ed.
				if(ed.PropertyInfos.Contains(seLeft.Value))
				{
					// The own-table statement is created lazily on the first matching set, and
					// later sets are appended to it.
					if(rquery == null)
					{
						mProvider = (IEntityMappingStrategyProvider) ed.GetService(typeof(IEntityMappingStrategyProvider));
						entityMappingStrategy = mProvider.GetMappingStrategy(mappingKind);
						ScanQuery properInstances = (ScanQuery) entityMappingStrategy.ProperInstancesQuery;
						rquery = new UpdateQuery(properInstances.SourceName, new SetExpression[] { inheritanceSE, newSe }, UpdateQuery.UpdateQueryTypes.UPDATE, rop);
					}
					else
					{
						rquery.SetExpressions.Add(newSe);
					}
				}
				else if (ed.ReferenceInfos.Contains(seLeft.Value))
				{
					ReferenceData rd = ed.ReferenceInfos[seLeft.Value];

					if(rd.IsSingleReference)
					{
						// When ed is the source of a single reference, the foreign key sits on
						// ed's table, so the set joins ed's own statement like a plain property.
						if(rd.SourceData == ed)
						{
							if(rquery == null)
							{
								mProvider = (IEntityMappingStrategyProvider) ed.GetService(typeof(IEntityMappingStrategyProvider));
								entityMappingStrategy = mProvider.GetMappingStrategy(mappingKind);
								ScanQuery properInstances = (ScanQuery) entityMappingStrategy.ProperInstancesQuery;
								rquery = new UpdateQuery(properInstances.SourceName, new SetExpression[] { inheritanceSE, newSe }, UpdateQuery.UpdateQueryTypes.UPDATE, rop);
							}
							else
							{
								rquery.SetExpressions.Add(newSe);
							}
						}
						else
						{
							// Otherwise the key lives on the target entity's table, and the set is
							// grouped into that target's statement.
							UpdateQuery htRefRDUpdate = (UpdateQuery) htRefUpdate[rd.TargetData];

							if(htRefRDUpdate == null)
							{
								mProvider = (IEntityMappingStrategyProvider) rd.TargetData.GetService(typeof(IEntityMappingStrategyProvider));
								entityMappingStrategy = mProvider.GetMappingStrategy(mappingKind);
								ScanQuery properInstances = (ScanQuery) entityMappingStrategy.ProperInstancesQuery;
								htRefRDUpdate = new UpdateQuery(properInstances.SourceName, new SetExpression[] { inheritanceSE, newSe}, UpdateQuery.UpdateQueryTypes.UPDATE, rop);
								htRefUpdate[rd.TargetData] = htRefRDUpdate;
							}
							else
							{
								htRefRDUpdate.SetExpressions.Add(newSe);
							}
						}
					}
					else
					{
						if(first) //to add only once this part
						{
							// Multi-valued references accept only += or -=; a plain assignment
							// throws here.
							if(newSe.SetExpressionMode != SetExpressionModes.PlusSet && newSe.SetExpressionMode != SetExpressionModes.MinusSet)
								throw new Exception (" use += or -= for reference " + seLeft.Value);

							Correlation cor = (Correlation) query.UpdatePath.Correlations[seLeft.Value];

							// If no correlation carries the reference's name, the relation is
							// registered once on the modification entity's correlation, keyed by
							// the reference and mapped to the expanded left name.
							if(cor == null)
							{
								cor = (Correlation) query.UpdatePath.Correlations[query.ModificationEntity];
								if(!cor.NeededRelations.Contains(rd))
								{
									cor.NeededRelations.Add(rd, enExpandedLeft);
								}
							}

							IReferenceMappingStrategy refMapStrategy = (IReferenceMappingStrategy) rd.GetService(typeof(IReferenceMappingStrategy));
							// The qualifier of this relational expression names the table the
							// statement below updates.
							ExpressionName seRightExpanded = (ExpressionName) refMapStrategy.GetRelationalExpression(null, enExpandedLeft.Value, string.Empty);

							RelationalOperator ropRef = GenerateOperator(mappingKind, query.Path);

							// += becomes a SET statement and -= a SUBSTRACT statement.
							UpdateQuery.UpdateQueryTypes updateQueryType = UpdateQuery.UpdateQueryTypes.SET;
							if(se.SetExpressionMode == SetExpressionModes.MinusSet)
								updateQueryType = UpdateQuery.UpdateQueryTypes.SUBSTRACT;

							MultipleReferenceMapping linkMapping = refMapStrategy as MultipleReferenceMapping;
							// For a link-table mapping the assigned name becomes
							// SourceForeignKey.TargetForeignKey; otherwise its qualifier becomes
							// the inverse role. This changes newSe in place.
							newSe.SetExpressionName.Qualifier = linkMapping != null ? linkMapping.SourceForeignKey : rd.InverseRole;
							if (linkMapping != null)
								newSe.SetExpressionName.Value = linkMapping.TargetForeignKey;

							mProvider = (IEntityMappingStrategyProvider) rd.TargetData.GetService(typeof(IEntityMappingStrategyProvider));
							entityMappingStrategy = mProvider.GetMappingStrategy(mappingKind);
							ScanQuery properInstances = (ScanQuery) entityMappingStrategy.ProperInstancesQuery;
							appendUpdate.Add(new UpdateQuery(seRightExpanded.Qualifier, new SetExpression[] { inheritanceSE, newSe }, updateQueryType, ropRef));
						}
					}
				}
			}

			// Order of the returned list: multi-reference statements first, then ed's own update
			// if any set matched, then the single-reference target updates.
			ArrayList rValue = new ArrayList();
			rValue.AddRange(appendUpdate);
			if(rquery != null)
			{
				rValue.Add(rquery);
			}
			rValue.AddRange(htRefUpdate.Values);
			return rValue;
		}

		public static RelationalQuery GenerateQueryInsert(MappingStrategyEnum mappingKind, ObjectQuery query)
		{
			// Inserts target the proper-instances table of query.Path's scanned entity, not
			// UpdatePath.
			ScanPath properties = (ScanPath) query.Path;
			IEntityMappingStrategyProvider mProvider = (IEntityMappingStrategyProvider) properties.EntityData.GetService(
				typeof(IEntityMappingStrategyProvider));
			IEntityMappingStrategy entityMappingStrategy = mProvider.GetMappingStrategy(mappingKind);

			ScanQuery properInstances = (ScanQuery) entityMappingStrategy.ProperInstancesQuery;

			ArrayList insertFieldColumns = new ArrayList();
			// Each insert field is mapped and expanded, and only the resulting column name is
			// kept; its qualifier is dropped.
			foreach(ExpressionName propertyName in query.InsertFields)
			{
				ExpressionNode enMapped = ExpressionMapper.Evaluate(propertyName, properties);
				ExpressionName enExpanded = (ExpressionName)ExpressionExpander.Evaluate(enMapped, properties, mappingKind, out IList dummy);
				DataColumnInfo dci = new DataColumnInfo();
				dci.ColumnName = enExpanded.Value;

				insertFieldColumns.Add(dci);
			}

			// InsertValues is either an expression array for a VALUES list or an ObjectQuery for
			// insert-from-select; any other object fails the cast in the else branch.
			object o = query.InsertValues;
			if(o is ExpressionNode[])
			{
				ExpressionNode[] values = (ExpressionNode[]) o;
				for(int i = 0; i < values.Length; i++)
				{
					// Values are mapped in place, so the query's own array holds the relational
					// forms afterwards.
					values[i] = ExpressionMapper.Evaluate(values[i], properties);
				}
				return new InsertQuery(
					properInstances.SourceName, insertFieldColumns, (ExpressionNode[]) o);
			}
			else
			{
				ObjectQuery oq = (ObjectQuery) o;

				RelationalQuery rop;
				// The source query is generated recursively with the same mapping kind.
				rop = RelationalQueryGenerator.GenerateQuery(mappingKind, oq);

				return new InsertQuery(
					properInstances.SourceName, insertFieldColumns, rop);
			}
		}

		public static RelationalQuery GenerateQueryDelete(MappingStrategyEnum mappingKind, ObjectQuery query)
		{
			// Same fan-out as updates: one DeleteQuery per concrete entity in the target's
			// hierarchy, collected into one DeleteQuery.
			ScanPath targetQuery = (ScanPath) query.UpdatePath;
			IEntityMappingStrategyProvider mProvider =
				(IEntityMappingStrategyProvider) targetQuery.EntityData.GetService(
				typeof(IEntityMappingStrategyProvider));
			IEntityMappingStrategy entityMappingStrategy = mProvider.GetMappingStrategy(mappingKind);

			ICollection allChilds = entityMappingStrategy.AllChildsArray;

			ArrayList toReturn = new ArrayList();
			bool first = true;
			foreach(EntityData ed in allChilds)
			{
				if (ed.IsAbstract)
					continue;
				toReturn.Add(generateQueryDelete(mappingKind, query, ed, first));
				first = false;
			}
			return new DeleteQuery(toReturn);
		}

		private static DeleteQuery generateQueryDelete(MappingStrategyEnum mappingKind, ObjectQuery query, EntityData ed, bool first)
		{
			// Deletes from ed's proper-instances table, choosing rows through the FROM operator
			// over query.Path and the modification entity's OID column.
			IEntityMappingStrategyProvider mProvider = (IEntityMappingStrategyProvider) ed.GetService(
				typeof(IEntityMappingStrategyProvider));
			IEntityMappingStrategy entityMappingStrategy = mProvider.GetMappingStrategy(mappingKind);
			ScanQuery properInstances = (ScanQuery) entityMappingStrategy.ProperInstancesQuery;
			RelationalOperator rop = GenerateOperator(mappingKind, query.Path);			

			mProvider = (IEntityMappingStrategyProvider) ed.GetService(
				typeof(IEntityMappingStrategyProvider));
			entityMappingStrategy = mProvider.GetMappingStrategy(mappingKind);
			ExpressionName oidColumn = entityMappingStrategy.KeyMappingStrategy.GetOidExpression(query.ModificationEntity);

			return new DeleteQuery(properInstances.SourceName,
				rop,
				oidColumn);

		}

		public static RelationalQuery GenerateQuerySelect(MappingStrategyEnum mappingKind, ObjectQuery query)
		{
			ObjectPath path = query.Path;
			// If union branches exist, this query's own path is ignored. The branches fold left,
			// so three branches give ((q0 union q1) union q2), each union using the first branch's
			// DataColumns.
			ObjectQuery[] querys = query.UnionAllObjectQueries;
			if(querys.Length > 0)
			{
				RelationalQuery rquery = null;
				for(int i=0;i<querys.Length;i++)
				{
					ObjectQuery q = querys[i];
					RelationalQuery uquery = RelationalQueryGenerator.GenerateQuery(mappingKind, q);
					if(rquery == null)
						rquery = uquery;
					else
						rquery = new UnionQuery(rquery, uquery,rquery.DataColumns);
				}
				return rquery;
			}
			// The sort is applied to the FROM operator before projection and grouping.
			RelationalOperator rop = GenerateOperator(mappingKind, path);
			if(query.SortOrder != null)
			{
				rop = EvaluateSort(rop, query.SortOrder, path, mappingKind);
			}

			ICollection selectCols = query.SelectColumns;
			if(selectCols == null) //select *
			{
				ArrayList selectColumns = new ArrayList();
				// One correlation.* selection is produced for each correlation in the path.
				foreach(Correlation cor in query.Path.Correlations.Values)
				{
					selectColumns.Add(new SelectExpression(new ExpressionName(cor.Name, "*"), ""));
				}
				selectCols = selectColumns;
			}

			ArrayList selectedExpressions = new ArrayList();
			foreach(SelectExpression el in selectCols)
			{
				ExpressionNode ee = el.Expr;
				string alias = el.Alias;
				// The alias table GenerateOperator stored as Tag lets the mapper resolve names
				// against per-alias operators.
				ExpressionNode ee2 = ExpressionMapper.Evaluate(ee, path, rop.Tag as Hashtable);
				// Expansion can emit extra projection columns, for example when a star becomes
				// columns. They are added ahead of the expression, and a null result adds only
				// them.
				ee = ExpressionExpander.Evaluate(ee2, path, mappingKind, out IList projCols);
				foreach(SelectExpression sel in projCols)
				{
					selectedExpressions.Add(sel);
				}

				if(ee != null)
				{
					selectedExpressions.Add(new SelectExpression(alias, ee));
				}
			}
			if(query.GroupBy != null)
			{
				// Grouping receives the complete expanded select list, and its group-by and having
				// are mapped inside EvaluateGroupBy.
				rop = EvaluateGroupBy(rop, (SelectExpression[]) selectedExpressions.ToArray(typeof(SelectExpression))
					, query.GroupBy, query.Having, path, mappingKind);
			}

			// Project builds the final query; Distinct and TopCount are copied from the object
			// query.
			RelationalQuery rq = rop.Project(selectedExpressions);
			rq.Distinct = query.Distinct;
			rq.TopCount = query.TopCount;
			return rq;

		}

		public static RelationalOperator GenerateOperator(MappingStrategyEnum mappingKind, ObjectPath path)
		{
			// The path drives the traversal by calling this instance's Evaluate* methods, and the
			// finished operator is read from result afterwards.
			RelationalQueryGenerator rqg = new RelationalQueryGenerator(mappingKind); 
			path.EvaluateFrom(rqg);
			RelationalOperator ro = rqg.result;
			// The case-insensitive alias table travels with the operator as Tag;
			// GenerateQuerySelect reads it back as a Hashtable.
			ro.Tag = rqg.htCorrelationOperator;
			return ro;
		}

		public static object GenerateArgs(object args)
		{
			// null yields an empty object array. IDictionary is tested before ICollection because
			// every IDictionary is also an ICollection. Any other type throws
			// NotSupportedException.
			if (args == null)
				return new object[] {};
			else if (args is IDictionary)
				return GenerateArgs((IDictionary) args);
			else if (args is ICollection)
				return GenerateArgs((ICollection) args);
			else
				throw new NotSupportedException();
		}

		public static ICollection GenerateArgs(ICollection args)
		{
			// A null collection yields an empty list; otherwise each element is converted with
			// getValue, keeping its order.
			IList sqlArgs = new ArrayList();

			if (args != null)
			{
				foreach (object arg in args)
				{
					sqlArgs.Add(getValue(arg));
				}
			}

			return sqlArgs;
		}

		public static IDictionary GenerateArgs(IDictionary args)
		{
			// Unlike the collection overload, a null dictionary returns null; keys are kept and
			// only values are converted.
			Hashtable sqlArgs = null;

			if (args != null)
			{
				sqlArgs = new Hashtable(args.Count);

				IDictionaryEnumerator denum = args.GetEnumerator();

				while (denum.MoveNext())
				{
					sqlArgs.Add(denum.Key, getValue(denum.Value));
				}
			}

			return sqlArgs;
		}

		private static object getValue(object arg)
		{
			// An entity becomes its key: a scalar for a single-column key, for example key {42}
			// gives 42, and the whole object array for a compound key.
			if(arg is IEntity)
			{
				object[] keys = ((IRelationalEntityState)((IEntity) arg).State).Key.Values;
				if(keys.Length == 1)
				{
					return keys[0];
				}
				else
				{
					return keys; //compound key
				}
			}
			else if(arg is KeyValue)
			{
				return ((KeyValue) arg).Values;
			}
			else if(arg is Enum)
			{
				// Enums are passed as their Int32 value.
				return Convert.ToInt32(arg);
			}
			else //array of keys or enums
			{
				if(arg is Array)
				{
					// Arrays are converted element by element and recursively, so an array of
					// entities becomes an object array of their keys.
					Array array = (Array) arg;
					object[] oaValues = new object[array.Length];
					for(int i = 0; i < array.Length; i++)
					{
						oaValues[i] = getValue(array.GetValue(i));
					}
					return oaValues;
				}
				else
				{
					return arg;
				}//else
			}//else
		}//end getValue

		#region IObjectPathEvaluator Members

		public virtual void EvaluateScan(ScanPath a)
		{
			IEntityMappingStrategyProvider mProvider =
				(IEntityMappingStrategyProvider) a.EntityData.GetService(
				typeof(IEntityMappingStrategyProvider));
			IEntityMappingStrategy entityMappingStrategy = mProvider.GetMappingStrategy(mappingKind);
			// The all-instances query is renamed to the scan alias. Because the alias table
			// ignores case, a repeated alias replaces the earlier entry.
			result = entityMappingStrategy.AllInstancesQuery.Rename(a.Alias);
			htCorrelationOperator[a.Alias] = result;
		}

		public virtual void EvaluateJoin(JoinPath j)
		{
			// The outer-join flag is saved and restored in finally so nested joins see their own
			// setting even if evaluation throws.
			bool ioj = this.InOuterJoin;
			this.InOuterJoin = j.IsOuterJoin;
			try
			{
				// The inner path is evaluated first, leaving the left side in result before it is
				// joined.
				j.InnerQuery.EvaluateFrom(this);

				IEntityMappingStrategyProvider mProvider =
					(IEntityMappingStrategyProvider) j.ReferenceData.TargetData.GetService(
					typeof(IEntityMappingStrategyProvider));

				IEntityMappingStrategy entityMappingStrategy = mProvider.GetMappingStrategy(mappingKind);

				IReferenceMappingStrategyProvider rmsp =
					(IReferenceMappingStrategyProvider) j.ReferenceData.GetService(typeof(IReferenceMappingStrategyProvider));

				RelationalQuery newRel = entityMappingStrategy.AllInstancesQuery;
				// The alias table stores the target's all-instances query as is, without renaming
				// it to the join alias.
				htCorrelationOperator[j.Alias] = newRel;
				IKeyMappingStrategy rightRM = entityMappingStrategy.KeyMappingStrategy;
				// The reference's mapping strategy builds the join from the left operator, the
				// target query, the target key strategy, both aliases, the partial flag and the
				// translated hint.
				result = rmsp.GetMappingStrategy(mappingKind).Join(
					j.IsOuterJoin,
					result,
					newRel,
					rightRM,
					j.Correlation.Name,
					j.Alias,
					j.Partial,
					j.Correlation.EntityData,
					GetJoinHint(j.JoinHint));
			}
			finally
			{
				this.InOuterJoin = ioj;
			}
		}

		private static Mivirio.Relational.JoinHint GetJoinHint(Mivirio.Object.Query.JoinHint joinHint)
		{
			// Maps each query-level hint to the relational hint of the same name; an unlisted
			// value throws NotSupportedException.
			switch(joinHint)
			{
				case Mivirio.Object.Query.JoinHint.None:
					return Mivirio.Relational.JoinHint.None;
				case Mivirio.Object.Query.JoinHint.Loop:
					return Mivirio.Relational.JoinHint.Loop;
				case Mivirio.Object.Query.JoinHint.Merge:
					return Mivirio.Relational.JoinHint.Merge;
				case Mivirio.Object.Query.JoinHint.Hash:
					return Mivirio.Relational.JoinHint.Hash;
				case Mivirio.Object.Query.JoinHint.Remote1:
					return Mivirio.Relational.JoinHint.Remote1;
				default:
					throw new NotSupportedException();
			}
		}

		/// <summary>
		/// True while a subtree of an outer join or outer cross is evaluated; each such callback
		/// restores the previous value when it ends.
		/// </summary>
		private bool inOuterJoin;

		public bool InOuterJoin
		{
			get { return inOuterJoin; }
			set { inOuterJoin = value; }
		}

		public void EvaluateCross(CrossPath c)
		{
			System.Collections.IList dummy;
			bool tmpInOuterJoin = this.InOuterJoin;
			this.InOuterJoin = c.IsOuterJoin;
			try
			{
				ExpressionNode enCondition = null;
				// The join condition is mapped and expanded with Remote2, whatever this
				// generator's mapping kind is, before either source is evaluated.
				if(c.JoinCondition != null)
				{
					ExpressionNode enConditionMapped = RelationalQueryGenerator.ConditionMapper.Evaluate(c.JoinCondition, c, MappingStrategyEnum.Remote2);
					enCondition = ExpressionExpander.Evaluate(enConditionMapped, c, MappingStrategyEnum.Remote2, out dummy);
				}

				c.Source1.EvaluateFrom(this);

				// Source1's operator is kept because evaluating Source2 overwrites result.
				RelationalOperator result1 = result;

				// A scanned second source takes the cross alias, which changes the path object
				// itself.
				if(c.Source2 is ScanPath)
				{
					((ScanPath) c.Source2).Alias = c.Alias;
				}
				c.Source2.EvaluateFrom(this);


				result = result1.Cross(result, c.Alias, enCondition, c.IsOuterJoin, GetJoinHint(c.JoinHint));
			}
			finally
			{
				this.InOuterJoin = tmpInOuterJoin;
			}
		}

		public void EvaluateScanQuery(ScanPathQuery s)
		{
			// The nested query is generated on its own with Remote2 and wrapped under the alias;
			// it adds no entry to the alias table.
			RelationalQuery query = RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, s.ScanQuery);
			result = new ScanQueryOperator(query, s.Alias);
		}

		public void EvaluateCrossQuery(CrossPathQuery c)
		{
			bool tmpInOuterJoin = this.InOuterJoin;
			this.InOuterJoin = c.IsOuterJoin;
			try
			{
				c.Source1.EvaluateFrom(this);

				IList dummy;
				// This condition goes through ExpressionMapper rather than ConditionMapper and is
				// then expanded with Remote2.
				ExpressionNode enConditionMapped = ExpressionMapper.Evaluate(c.JoinCondition, c);
				ExpressionNode enCondition = ExpressionExpander.Evaluate(enConditionMapped, c, MappingStrategyEnum.Remote2, out dummy);

				RelationalOperator result1 = result;

				RelationalQuery query = RelationalQueryGenerator.GenerateQuery(MappingStrategyEnum.Remote2, c.Source2Query);

				result = result1.CrossQuery(query, c.Alias, enCondition, c.IsOuterJoin, GetJoinHint(c.JoinHint));
			}
			finally
			{
				this.InOuterJoin = tmpInOuterJoin;
			}
		}

		public void EvaluateFilter(FilterPath f)
		{
			f.InnerQuery.EvaluateFrom(this);
			// The condition is resolved against the inner path with this generator's mapping kind,
			// and Filter wraps the inner operator.
			ExpressionNode en = RelationalQueryGenerator.ConditionMapper.Evaluate(f.Condition, f.InnerQuery, mappingKind);
			result = result.Filter(en);
		}

		#endregion

		private static RelationalOperator EvaluateSort(RelationalOperator result, SortExpression[] sortOrder, ObjectPath path, MappingStrategyEnum mappingKind)
		{
			ArrayList projCols = new ArrayList();
			IList dummy;

			foreach(SortExpression se in sortOrder)
			{
				ExpressionNode n = se.Expr;
				// A bare unqualified name is treated as a correlation and replaced by its OID
				// expression, so ordering by correlation c sorts by c's OID column; an unknown
				// name throws.
				if(n is ExpressionName && ((ExpressionName)n).Qualifier == "")
				{
					string value = ((ExpressionName) se.Expr).Value;
					Correlation correlation = (Correlation) path.Correlations[value];
					if (correlation == null)
					{
						throw new Exception("illegal use of unqualified identifier: " + value);
					}
					IEntityMappingStrategyProvider mProvider = (IEntityMappingStrategyProvider)
						correlation.EntityData.GetService(typeof(IEntityMappingStrategyProvider));
					n = mProvider.GetMappingStrategy(mappingKind).KeyMappingStrategy.GetOidExpression(value);
				}
				else
				{
					// Other sort expressions are expanded first and mapped second, the reverse of
					// the select-list order.
					n = ExpressionExpander.Evaluate(se.Expr, path, mappingKind, out dummy);
					n = ExpressionMapper.Evaluate(n, path);
				}
				projCols.Add(new SortExpression(n, se.SortType));
			}

			SortExpression[] ses = new SortExpression[projCols.Count];
			projCols.CopyTo(ses);
			result = result.Sort(ses);
			return result;
		}

		private static RelationalOperator EvaluateGroupBy(RelationalOperator result, SelectExpression[] select, GroupByExpression[] groupBy, HavingExpression having, ObjectPath path, MappingStrategyEnum mappingKind)
		{
			// Group-by elements and the having expression are rewritten in place in the objects
			// passed in.
			for(int i = 0; i < groupBy.Length; i++)
			{
				ExpressionNode n = ExpressionMapper.Evaluate(groupBy[i].Expr, path);
				IList dummy;
				ExpressionNode n2 = ExpressionExpander.Evaluate(n, path, mappingKind, out dummy);
				groupBy[i].Expr = n2;
			}
			if(having != null)
			{
				having.Expr = RelationalQueryGenerator.ConditionMapper.Evaluate(having.Expr, path, mappingKind);
			}

			return result.GroupBy(result, select, groupBy, having);
		}

		/// <summary>
		/// first implementation
		/// </summary>
		/// <param name="i"></param>
		public void EvaluateIntersect(IntersectPath i)
		{
			// Equal correlation names are rejected because the operator tells its two sides apart
			// by name.
			if(i.Correlation1 == i.Correlation2)
				throw new Exception ("Both correlations have the same name: alias one of them");
			i.Source1.EvaluateFrom(this);
			RelationalOperator nextOp = result;
			// result is cleared so that Source2 builds its own tree rather than extending
			// Source1's.
			result = null;
			i.Source2.EvaluateFrom(this);
			Correlation c1 = (Correlation) i.Source1.Correlations[i.Correlation1];
			if(c1 == null)
				throw new Exception("correlation " + i.Correlation1 + " not found");
			Correlation c2 = (Correlation) i.Source2.Correlations[i.Correlation2];
			if(c2 == null)
				throw new Exception("correlation " + i.Correlation2 + " not found");

			IEntityMappingStrategyProvider mProvider1 = (IEntityMappingStrategyProvider)
				c1.EntityData.GetService(typeof(IEntityMappingStrategyProvider));
			IEntityMappingStrategyProvider mProvider2 = (IEntityMappingStrategyProvider)
				c2.EntityData.GetService(typeof(IEntityMappingStrategyProvider));

			// Both sides are combined on their entities' primary keys, and IsMinus is passed
			// through unchanged to the operator.
			result = new IntersectOperator(nextOp, 
				i.Correlation1,
				mProvider1.GetMappingStrategy(mappingKind).KeyMappingStrategy.PrimaryKey,
				result,
				i.Correlation2,
				mProvider2.GetMappingStrategy(mappingKind).KeyMappingStrategy.PrimaryKey,
				i.IsMinus);
		}

		#region Nested type: ConditionMapper

		/// <summary>
		/// Maps all occurences of ExpressionName
		/// </summary>
		private class ConditionMapper : ExpressionCloner
		{
			/// <summary>
			/// Path whose correlations resolve the qualifiers and bare names met during the walk.
			/// </summary>
			private Mivirio.Object.Query.ObjectPath context;
			private MappingStrategyEnum mappingKind;
			/// <summary>
			/// While true, names are copied unchanged; set only inside correlation-filtered nodes.
			/// </summary>
			private bool inCorrelationFilteredNode;

			public static ExpressionNode Evaluate(ExpressionNode n, ObjectPath context, MappingStrategyEnum mappingKind)
			{
				// A new visitor is used for each call, and the mapped copy is read from the
				// visitor's result.
				RelationalQueryGenerator.ConditionMapper visitor = new RelationalQueryGenerator.ConditionMapper(context, mappingKind);
				n.Accept(visitor);
				return visitor.result;
			}

			public ConditionMapper(ObjectPath context, MappingStrategyEnum mappingKind)
			{
				this.context = context;
				this.mappingKind = mappingKind;
				this.inCorrelationFilteredNode = false;
			}

			public override void VisitName(ExpressionName n)
			{
				// Names starting with @ are copied as they are instead of being resolved.
				if(n.Value.StartsWith("@") || inCorrelationFilteredNode) //feature using @
				{
					result = new ExpressionName(n.Qualifier, n.Value);
					return;
				}

				// Qualified names resolve their qualifier as a correlation. A star, or a visitor
				// without a context, copies the name unchanged.
				if(n.Qualifier != "")
				{
					if(context != null && n.Value != "*")
					{
						string qualifier = n.Qualifier;
						Correlation cor = (Correlation) context.Correlations[qualifier];
						if(cor == null)
						{
							throw new Exception("qualifier " + n.Qualifier + " not found");
						}

						string value = n.Value;
						if(cor.EntityData.PropertyInfos.Contains(value))
						{
							PropertyData pd = cor.EntityData.PropertyInfos[value];
							IPropertyMappingStrategy pMappingProvider = (IPropertyMappingStrategy) pd.GetService(typeof(IPropertyMappingStrategy));
							// A property without a mapping strategy keeps its object-level name.
							if(pMappingProvider != null)
							{
								result = pMappingProvider.GetRelationalExpression(n.Qualifier);
							}
							else
							{
								result = new ExpressionName(n.Qualifier, n.Value);
							}
						}
						else if(cor.EntityData.ReferenceInfos.Contains(value))
						{
							ReferenceData rd = cor.EntityData.ReferenceInfos[value];
							if(rd == null)
							{
								throw new Exception("qualifier " + n.Qualifier + " not found");
							}

							// When the reference links this correlation to another one, the
							// expression runs from the qualifier to it; a reversed link swaps the
							// arguments, and with neither, the member name serves for both.
							Correlation leftCorrelation = (Correlation) cor.LinkedCorrelations[rd];
							Correlation rightCorrelation = (Correlation) cor.ReversedLinkedCorrelations[rd];

							IReferenceMappingStrategy rMappingProvider =
								(IReferenceMappingStrategy) rd.GetService(typeof(IReferenceMappingStrategy));

							if(leftCorrelation != null)
							{
								result = rMappingProvider.GetRelationalExpression(n.Qualifier, value, leftCorrelation.Name);
							}
							else if(rightCorrelation != null)
							{
								result = rMappingProvider.GetRelationalExpression(rightCorrelation.Name, value, n.Qualifier);
							}
							else //Navigation ...
							{
								result = rMappingProvider.GetRelationalExpression(n.Qualifier, n.Value, n.Value);
							}
						}
						else
						{
							// For x.y where y is neither a property nor a reference of x's entity,
							// y is read as a correlation or entity name and x as a reference on
							// it, and y is recorded once as a needed inverse relation.
							if(!cor.NeededInverseRelations.Contains(value))
							{
								cor.NeededInverseRelations.Add(value);
							}

							ReferenceData rd = null;

							if (context.Correlations.Contains(value))
							{
								Correlation corFromValue = (Correlation) context.Correlations[value];
								rd = corFromValue.EntityData.ReferenceInfos[n.Qualifier];
							}

							if (rd == null)
							{
								// If no correlation supplies the reference, the entity named by
								// the value is looked up in the root domain, or in the path's
								// domain when there is none.
								EntityData ed = (context.Domain.RootDomain ?? context.Domain).EntityInfos[value];
								if(ed != null)
								{
									 rd = ed.ReferenceInfos[n.Qualifier];
								}
							}
        
							if (rd == null)
							{
								// With no matching reference the name is cloned by the base
								// visitor.
								base.VisitName(n);
								return;
							}
							IReferenceMappingStrategy rMappingProvider =
								(IReferenceMappingStrategy) rd.GetService(typeof(IReferenceMappingStrategy));

							result = rMappingProvider.GetRelationalExpression(n.Qualifier, n.Value, n.Value);
						}
					}
					else
					{
						result = new ExpressionName(n.Qualifier, n.Value);
					}
					return;
				}

				// An unqualified name must be a correlation; it becomes that correlation's key
				// column, and a key made of more than one column throws.
				string oid = n.Value;
				Correlation corOid = (Correlation) context.Correlations[oid];
				if(corOid == null)
				{
					throw new Exception("correlation " + oid + " not found");
				}
				IEntityMappingStrategyProvider mProvider = (IEntityMappingStrategyProvider)
					corOid.EntityData.GetService(typeof(IEntityMappingStrategyProvider));
				ExpressionNode[] eCol = mProvider.GetMappingStrategy(mappingKind).KeyMappingStrategy.GetKeyExpression(oid);
				if(eCol.Length != 1)
				{
					throw new Exception("OID composed of multiple columns cannot be used in a where clause");
				}
				result = eCol[0];
			}

			public override void VisitInSubQuery(ExpressionInSubquery j)
			{
				// The tested expression is mapped before the subquery is generated with the same
				// mapping kind.
				j.Exp.Accept(this); //accept is specific whereas visit is generic
				ObjectQuery query = (ObjectQuery) j.SubQuery;

				result = new ExpressionInSubquery(result, RelationalQueryGenerator.GenerateQuery(mappingKind, query));
			}

			public override void VisitExistsSubQuery(ExpressionExistsSubquery j)
			{
				ObjectQuery query = (ObjectQuery) j.SubQuery;
				result = new ExpressionExistsSubquery(RelationalQueryGenerator.GenerateQuery(mappingKind, query));
			}

			public override void VisitCorrelationFilteredNode(ExpressionCorrelationFilteredNode c)
			{
				// Each keyed node and the default node are visited with the flag set, so names
				// inside them are copied verbatim. The flag is restored in finally so nested nodes
				// keep working.
				bool tmp = this.inCorrelationFilteredNode;
				try
				{
					this.inCorrelationFilteredNode = true;
					Hashtable resulted = CollectionsUtil.CreateCaseInsensitiveHashtable();
					foreach(DictionaryEntry de in c.Nodes)
					{
						ExpressionNode n = (ExpressionNode) de.Value;
						n.Accept(this);

						resulted[de.Key] = result;
					}
					c.DefaultNode.Accept(this);

					result = new ExpressionCorrelationFilteredNode(c.Qualifier, resulted, result);
				}
				finally
				{
					this.inCorrelationFilteredNode = tmp;
				}
			}
		}

		#endregion
	}
}
