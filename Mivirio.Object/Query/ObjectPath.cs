/*
 * Builds and parses the source part of an object query: each path node wraps the previous one and
 * exposes, through Correlations, the names visible so far, each mapped to a Correlation over
 * entity data. The static Parse methods read sources from a Scanner. Plain names become scans or
 * cross joins, dotted names become reference joins, bracketed names become collection joins and
 * parenthesised selects become subquery joins, and an optional where clause may follow. The
 * Intersect and Minus helpers pick the correlation to compare when the caller leaves it out.
 * Evaluation starts at the outermost node: a ScanPath first turns the relations its correlations
 * still need into partial JoinPath nodes, and a JoinPath hands itself to the evaluator's
 * EvaluateJoin.
 */
using System;
using System.Text;
using System.Data;
using System.Collections;
using System.Collections.Specialized;

using Mivirio.Object.Domain;
using Mivirio.Expression;

namespace Mivirio.Object.Query {
	/// <summary>
	/// This class implement cross join and dot navigation expression 
	/// used for setting source in SQL FROM clause and distinguishing records.
	/// <code>
	/// N1.bonus.employment -->
	/// 	Cross('bonus','target").Cross('employment','result)
	///		Join('result.employee').Join('target.employee')
	/// </code>
	/// </summary>
	public abstract class ObjectPath {
		public abstract ObjectDomain Domain { get; }
		/// <summary>
		/// Maps correlation names, the aliases visible in this source, to Correlation objects;
		/// Intersect and Minus read this dictionary, and Where adds to it.
		/// </summary>
		public abstract IDictionary Correlations { get; }
		public abstract void EvaluateFrom(IObjectPathEvaluator e);
		/// <summary>
		/// Navigates from the correlation named correlation through its reference role and exposes
		/// the target under alias; the JoinPath constructor resolves outer joins and reference
		/// filters.
		/// </summary>
		public virtual ObjectPath Join(bool isOuterJoin, string correlation, string role, string alias, string referenceFilter, JoinHint joinHint) {
			return new JoinPath(this, correlation, isOuterJoin, role, alias, referenceFilter, joinHint);
		}
		/// <summary>
		/// Parses text as further sources appended to this path, e.g. "e.department d" joins from
		/// correlation e; the text must be consumed to the end, or a syntax error with the scanner
		/// position is thrown.
		/// </summary>
		public virtual ObjectPath Join(string text) {
			Scanner s = new Scanner(text);
			s.Scan();
			return Parse(s, Domain, this);
		}
		public virtual ObjectPath Cross(string name) {
			// The name doubles as alias; there is no condition, the join is inner and no hint is
			// given.
			return Cross(name, name, null, false, JoinHint.None);
		}
		public virtual ObjectPath Cross(string name, string alias, ExpressionNode conditionNode, bool isOuterJoin, JoinHint joinHint) {
			return Cross(Domain.GetPath(name), alias, conditionNode, isOuterJoin, joinHint);
		}
		public virtual ObjectPath Cross(ObjectPath source2, string alias, ExpressionNode conditionNode, bool isOuterJoin, JoinHint joinHint) {
			return new CrossPath(this, source2, alias, conditionNode, isOuterJoin, joinHint);
		}
        public virtual ObjectPath CrossQuery(ObjectQuery query, string alias, ExpressionNode condition, bool isOuterJoin, JoinHint joinHint)
        {
            return new CrossPathQuery(this, query, alias, condition, isOuterJoin, joinHint);
        }

		public virtual ObjectPath Where(string condition, ExpressionParser parser, IDictionary additionalPath) {
			return Where(parser.ParseCondition(condition), additionalPath);
		}
		
		public virtual ObjectPath Where(string condition) {
			return Where(condition, new ExpressionParser(), null);
		}

		/// <summary>
		/// Correlations from additionalPath are added into this path's own dictionary before
		/// validation, so the condition may name them. This changes this path in place, and for
		/// ScanPath's hashtable and JoinPath's OrderedDictionary a name already present makes Add
		/// throw. The result is a FilterPath wrapping this path.
		/// </summary>
		public virtual ObjectPath Where(ExpressionNode condition, IDictionary additionalPath) {
			if (additionalPath != null) {
				foreach (DictionaryEntry e in additionalPath) {
					Correlations.Add(e.Key, e.Value);
				}
			}
			
			ExpressionValidator.Validate(this, condition);
			return new FilterPath(this, condition);
		}
		
		public virtual ObjectPath Where(ExpressionNode condition) {
			return Where(condition, null);
		}

		/// <summary>
		/// Compares correlation1 of this path with correlation2 of source2; the overloads below
		/// fill in a missing name only when that source has exactly one correlation, otherwise they
		/// throw.
		/// </summary>
		public ObjectPath Intersect(string correlation1, ObjectPath source2, string correlation2) {
			return new IntersectPath(this, correlation1, source2, correlation2);
		}

		public ObjectPath Intersect(ObjectPath source2, string correlation2) {
			if (Correlations.Count != 1)
				throw new Exception("ambiguity in Intersect expression: choose a correlation name for source #1");
			// Copying into a one-slot array is how the single correlation is taken out of the
			// dictionary; the count check above guarantees it fits.
			Correlation[] q1 = new Correlation[1];
			Correlations.Values.CopyTo(q1, 0);
			return Intersect(q1[0].Name, source2, correlation2);
		}

		public ObjectPath Intersect(string correlation1, ObjectPath source2) {
			if (source2.Correlations.Count != 1)
				throw new Exception("ambiguity in Intersect expression: choose a correlation name for source #2");
			Correlation[] q2 = new Correlation[1];
			source2.Correlations.Values.CopyTo(q2, 0);
			return Intersect(correlation1, source2, q2[0].Name);
		}

		public ObjectPath Intersect(ObjectPath source2) {
			if (Correlations.Count != 1)
				throw new Exception("ambiguity in Intersect expression: choose a correlation name for source #1");
			Correlation[] q1 = new Correlation[1];
			Correlations.Values.CopyTo(q1, 0);
			return Intersect(q1[0].Name, source2);
		}

		/// <summary>
		/// Minus reuses IntersectPath with its extra flag set to true; both names must be resolved
		/// by now, since the overloads below pass null when their search finds no match.
		/// </summary>
		public ObjectPath Minus(string correlation1, ObjectPath source2, string correlation2) {
			if (correlation1 == null)
				throw new Exception("ambiguity in Minus expression: choose a correlation name for source #1");
			if (correlation2 == null)
				throw new Exception("ambiguity in Minus expression: choose a correlation name for source #2");

			return new IntersectPath(this, correlation1, source2, correlation2, true);
		}

		public ObjectPath Minus(ObjectPath source2, string correlation2) {
			if (Correlations.Count == 1) {
				Correlation[] q1 = new Correlation[1];
				Correlations.Values.CopyTo(q1, 0);
				return Minus(q1[0].Name, source2, correlation2);
			} else {
				// With several correlations here, the one chosen has correlation2's entity type or
				// a type derived from it; e.g. if correlation2 is typed Person and this path has
				// Employee and Order correlations, with Employee deriving from Person, Employee is
				// chosen. Two matches throw; no match leaves m1 null and the call below throws.
				Correlation m2 = (Correlation) source2.Correlations[correlation2];
				if (m2 == null)
					throw new Exception("correlation " + correlation2 + " not found");
				string m1 = null;
				foreach (Correlation c in Correlations.Values)
					if (m2.EntityData.EntityType.IsAssignableFrom(c.EntityData.EntityType)) {
						if (m1 != null)
							throw new Exception("ambiguity in Minus expression: choose a correlation for source #1");
						m1 = c.Name;
					}
				return Minus(m1, source2, correlation2);
			}
		}

		public ObjectPath Minus(string correlation1, ObjectPath source2) {
			if (source2.Correlations.Count == 1) {
				Correlation[] q2 = new Correlation[1];
				source2.Correlations.Values.CopyTo(q2, 0);
				return Minus(correlation1, source2, q2[0].Name);
			} else {
                // Mirror of the overload above: the correlation of source2 is chosen whose type is
                // m1's type or a base of it.
                Correlation m1 = (Correlation)Correlations[correlation1];
				if (m1 == null)
					throw new Exception("correlation name " + correlation1 + " not found");
				string m2 = null;
				foreach (Correlation c in source2.Correlations.Values)
                    if (c.EntityData.EntityType.IsAssignableFrom(m1.EntityData.EntityType))
					{
						if (m2 != null)
							throw new Exception("ambiguity in Minus expression: choose a correlation name for source #2");
						m2 = c.Name;
					}
				return Minus(correlation1, source2, m2);
			}
		}

		public ObjectPath Minus(ObjectPath source2) {
			// Tries a single correlation on this side first, then on source2's side, and lets the
			// overloads above search the other side by type.
			if (Correlations.Count == 1) {
				Correlation[] q1 = new Correlation[1];
				Correlations.Values.CopyTo(q1, 0);
				return Minus(q1[0].Name, source2);
			} else if (source2.Correlations.Count == 1) {
				Correlation[] q2 = new Correlation[1];
				source2.Correlations.Values.CopyTo(q2, 0);
				return Minus(source2, q2[0].Name);
			} else
				throw new Exception("ambiguity in Minus expression: choose a correlation name for source #1");
		}

		/// <summary>
		/// Entry point for a whole text: the first token is scanned before parsing, anything left
		/// after the sources and where clause is a syntax error, and every failure is rethrown with
		/// the scanner position added to the message.
		/// </summary>
		public static ObjectPath Parse(ObjectDomain domain, string s) {
			Scanner scanner = new Scanner(s);
			try { 
				scanner.Scan();
				ObjectPath q = Parse(domain, scanner);
				if(scanner.Token != ScannerToken.Eof)
					throw new Exception("syntax error");
				return q;
			} catch(Exception e) {
				throw new Exception(e.Message + " (pos = " + scanner.Pos + ")", e);
			}
		}
		
		public static ObjectPath Parse(ObjectDomain domain, Scanner scanner) {
			return Parse(domain, scanner, new ExpressionParser());
		}

        public static ObjectPath Parse(ObjectDomain domain, Scanner scanner, ExpressionParser parser)
        {
            return Parse(domain, scanner, parser, null);
        }

		/// <summary>
		/// additionalPath supplies correlations from an enclosing path, which are handed to Where
		/// so the where condition may reference them.
		/// </summary>
		public static ObjectPath Parse(ObjectDomain domain, Scanner scanner, ExpressionParser parser, ObjectPath additionalPath) {
			ObjectPath result = null;
			if (additionalPath == null)
				result = ParsePathList(scanner, domain, null, parser);
			else
				result = ParsePathList(scanner, domain, null, additionalPath.Correlations, parser);

			// parser.Tag holds the parsed path; after a where clause it is replaced by the
			// filtered path.
			parser.Tag = result;
			if (scanner.Token == ScannerToken.Where) {
				object oldTag = scanner.Tag;
				try {
					// While the condition is parsed, the scanner's Tag carries the root domain
					// name, or this domain's name when there is no root; the finally block
					// restores the caller's Tag even when parsing throws.
					scanner.Tag = (domain.RootDomain ?? domain).Name;
					scanner.Scan();
					ExpressionNode whereNode = parser.ParseSearchCondition(scanner);
					if (additionalPath != null)
						result = result.Where(whereNode, additionalPath.Correlations);
					else
						result = result.Where(whereNode);
					parser.Tag = result;
				} finally {
					scanner.Tag = oldTag;
				}
			}

			return result;
		}

		/// <summary>
		/// Used by Join(text): parsing continues from current instead of starting a new list, and
		/// the text must end after the sources, so a trailing where clause is a syntax error here.
		/// </summary>
		private static ObjectPath Parse(Scanner scanner, ObjectDomain domain, ObjectPath current) {
			return Parse(scanner, domain, current, new ExpressionParser());
		}

		private static ObjectPath Parse(Scanner scanner, ObjectDomain domain, ObjectPath current, ExpressionParser parser) {
			try {
				ObjectPath result = ParsePathList(scanner, domain, current, parser);
				if(scanner.Token != ScannerToken.Eof)
					throw new Exception("syntax error");
				return result;
			} catch(Exception e) {
				throw new Exception(e.Message + " (pos = " + scanner.Pos + ")", e);
			}
		}

		private static ObjectPath ParsePathList(Scanner scanner, ObjectDomain domain, ObjectPath current, ExpressionParser parser) {
            return ParsePathList(scanner, domain, current, null, parser);
        }

        /// <summary>
        /// Reads sources separated by commas. A LEFT or RIGHT token right after a source starts
        /// another source without a comma, so "a x left join x.b y, c" gives a scan of a as x, an
        /// outer join x.b as y, then a cross join with c. Any other token ends the list and is left
        /// for the caller.
        /// </summary>
        private static ObjectPath ParsePathList(Scanner scanner, ObjectDomain domain, ObjectPath current, IDictionary additionalCorrelations, ExpressionParser parser)
        {
			ObjectPath result = current;
			while (scanner.Token == ScannerToken.Identifier
				|| scanner.Token == ScannerToken.LeftPar
				|| scanner.Token == ScannerToken.Right
				|| scanner.Token == ScannerToken.Left) {
				bool parse = false;
				bool isQuery = false;
				// An opening parenthesis starts either a subquery, when SELECT follows, or a
				// grouped path whose correlations are marked Excluded and which must end with ')'.
				if(scanner.Token == ScannerToken.LeftPar) {
					scanner.Scan();
					if (scanner.Token == ScannerToken.Select) {
						result = ParseJoinQuery(scanner, result, domain, false, parser, JoinHint.None);
						isQuery = true;
					} else
						parse = true;
				}
				if (!isQuery) {
					result = ParsePath(scanner, domain, result, parse, parser);
					if (parse) {
						if(scanner.Token != ScannerToken.RightPar) {
							throw new Exception("')' expected");
						}
						scanner.Scan();
					}
				}

				if (scanner.Token == ScannerToken.Right
					|| scanner.Token == ScannerToken.Left)
					continue;

				if (scanner.Token != ScannerToken.Comma)
					break;

				scanner.Scan();
			}

			return result;
		}

		/// <summary>
		/// Parses the rest of '(select ...) [outer] [as] alias [on condition]'. The inner query
		/// reads up to the closing parenthesis, which is then skipped. As the first source it
		/// becomes a ScanPathQuery with no condition; after another source an ON condition is
		/// required and the subquery is cross joined.
		/// </summary>
		private static ObjectPath ParseJoinQuery(Scanner scanner, ObjectPath current, ObjectDomain domain, bool isOuterJoin, ExpressionParser parser, JoinHint joinHint) {
			ObjectQuery innerQuery = new ObjectQuery(domain.RootDomain, "");
			innerQuery.Parse(scanner, new ScannerToken[] { ScannerToken.RightPar });
			scanner.Scan();

			if (scanner.Token == ScannerToken.Outer) {
				isOuterJoin = true;
				scanner.Scan();
			}

			if (scanner.Token == ScannerToken.As)
				scanner.Scan();

			if (scanner.Token != ScannerToken.Identifier)
				throw new Exception("alias expected");

			string alias = scanner.GetString();

            scanner.Scan();


			if (current == null)
				return new ScanPathQuery(innerQuery, alias);

            ExpressionNode n = null;
            if (scanner.Token != ScannerToken.On)
                throw new Exception(" 'on' expected");

            scanner.Scan();
            object oldTag = scanner.Tag;
            try
            {
                scanner.Tag = (domain.RootDomain ?? domain).Name;
                n = parser.ParseSearchCondition(scanner);
            }
            finally
            {
                scanner.Tag = oldTag;
            }


            return current.CrossQuery(innerQuery, alias, n , isOuterJoin, joinHint);

		}

		/// <summary>
		/// Parses one source with an optional join prefix: LEFT [OUTER] [LOOP|MERGE|HASH] JOIN sets
		/// an outer join, and RIGHT [LOOP|MERGE|HASH] JOIN sets only the hint. The name that
		/// follows decides the form: name.role is a reference join, name[ starts a collection join,
		/// and anything else is a cross join or, with no current path, the first scan.
		/// </summary>
		private static ObjectPath ParsePath(Scanner scanner, ObjectDomain domain, ObjectPath current, bool addToExcludedList, ExpressionParser parser) {
			bool isOuterJoin = false;

			JoinHint joinHint = JoinHint.None;
			if (scanner.Token == ScannerToken.Left) {
				isOuterJoin = true;
				scanner.Scan();
				if (scanner.Token == ScannerToken.Outer) {
					scanner.Scan();
				}

				if (scanner.Token == ScannerToken.Loop || scanner.Token == ScannerToken.Merge || scanner.Token == ScannerToken.Hash) {
					switch (scanner.Token) {
						case ScannerToken.Loop:
							joinHint = JoinHint.Loop;
							break;
						case ScannerToken.Merge:
							joinHint = JoinHint.Merge;
							break;
						case ScannerToken.Hash:
							joinHint = JoinHint.Hash;
							break;
					}					
					scanner.Scan();
					
				}

				if (scanner.Token != ScannerToken.Join) {
					throw new Exception("Join expected");
				}
				scanner.Scan();
			}

			if (scanner.Token == ScannerToken.Right) {
				isOuterJoin = false;
				scanner.Scan();
				if (scanner.Token == ScannerToken.Loop || scanner.Token == ScannerToken.Merge || scanner.Token == ScannerToken.Hash) {
					switch (scanner.Token) {
						case ScannerToken.Loop:
							joinHint = JoinHint.Loop;
							break;
						case ScannerToken.Merge:
							joinHint = JoinHint.Merge;
							break;
						case ScannerToken.Hash:
							joinHint = JoinHint.Hash;
							break;
					}					
					scanner.Scan();
					
				}

				if (scanner.Token != ScannerToken.Join) {
					throw new Exception("Join expected");
				}
				scanner.Scan();
			}

			


			if (scanner.Token == ScannerToken.LeftPar) {
				scanner.Scan();
				if (scanner.Token == ScannerToken.Select) {
					return ParseJoinQuery(scanner, current, domain, isOuterJoin, parser, joinHint);
				} else
					throw new Exception("select expected");
			}

			if (scanner.Token != ScannerToken.Identifier)
				throw new Exception("name expected");

			// Square brackets around a name are stripped, so "[Order]" becomes "Order"; a name
			// with a bracket at only one end is kept as is.
			string id1 = scanner.GetString();
			if (id1.StartsWith("[") && id1.EndsWith("]"))
				id1 = id1.Substring(1, id1.Length - 2);
			scanner.Scan();

			if (scanner.Token == ScannerToken.Dot) {
				scanner.Scan();
				return ParseRefPath(scanner, current, id1, isOuterJoin, addToExcludedList);
			} else if (scanner.Token == ScannerToken.LeftBracket) {
				scanner.Scan();
				return ParseListPath(scanner, current, id1, addToExcludedList);
			} else {
				string alias1 = id1;

				if (scanner.Token == ScannerToken.As)
					scanner.Scan();

				if (scanner.Token == ScannerToken.Identifier) {
					alias1 = scanner.GetString();
					if (alias1.StartsWith("[") && alias1.EndsWith("]"))
						alias1 = alias1.Substring(1, alias1.Length - 2);
					scanner.Scan();
				}
				ObjectPath result = ParseCrossPath(current, domain, id1, alias1, addToExcludedList, null, isOuterJoin, joinHint);
				// Only a CrossPath takes an ON condition, and the parser's Tag points at it while
				// the condition is parsed; JoinCondition is assigned even without ON, leaving it
				// null.
				if(result is CrossPath) {
					CrossPath cp = (CrossPath) result;
					ExpressionNode n = null;
					if (scanner.Token == ScannerToken.On) {
						object oldTag = scanner.Tag;
						try {
							scanner.Tag = (domain.RootDomain ?? domain).Name;
							scanner.Scan();
							parser.Tag = cp;       
							n = parser.ParseSearchCondition(scanner);
						} finally {
							scanner.Tag = oldTag;				
						}
					}

					cp.JoinCondition = n;
				}
				return result;
			}
		}

		/// <summary>
		/// Parses the rest of 'id1.role [outer] [reference filter name] [as] alias'. The alias
		/// defaults to the role name, is replaced by the filter name when one is given, and finally
		/// by an explicit alias; e.g. "e.manager" gets alias manager. A dotted path needs an
		/// earlier source that holds correlation id1.
		/// </summary>
		private static ObjectPath ParseRefPath(Scanner scanner, ObjectPath current, string id1, bool isOuterJoin, bool addToExcludedList) {
			if (scanner.Token != ScannerToken.Identifier)
				throw new Exception("name expected");

			string alias = scanner.GetString();
			if (alias.StartsWith("[") && alias.EndsWith("]"))
				alias = alias.Substring(1, alias.Length - 2);
			scanner.Scan();

			// OUTER after the role is read only when no LEFT JOIN has already made the join outer.
			if (!isOuterJoin) {
				if (scanner.Token == ScannerToken.Outer) {
					isOuterJoin = true;
					scanner.Scan();
				}
			}

			string id2 = alias;
			string referenceFilter = null;
			if (scanner.Token == ScannerToken.ReferenceFilter) {
				scanner.Scan();
				if (scanner.Token != ScannerToken.Identifier)
					throw new Exception("name missing");
				referenceFilter = scanner.GetString();
				scanner.Scan();
				id2 = referenceFilter;
			}

			if (scanner.Token == ScannerToken.As)
				scanner.Scan();

			if (scanner.Token == ScannerToken.Identifier) {
				id2 = scanner.GetString();
				if (id2.StartsWith("[") && id2.EndsWith("]"))
					id2 = id2.Substring(1, id2.Length - 2);
				scanner.Scan();
			}

			if (current == null)
				throw new Exception("invalid path " + id1 + "." + alias);

			ObjectPath result = current.Join(isOuterJoin, id1, alias, id2, referenceFilter, JoinHint.None);
			if(addToExcludedList) 
				AddExcluded(result, id2);

			return result;
		}

		/// <summary>
		/// Without a current path the name starts a new scan from the domain; otherwise it is cross
		/// joined onto the current path.
		/// </summary>
		private static ObjectPath ParseCrossPath(ObjectPath current, ObjectDomain domain, string id, string alias, bool addToExcludedList, ExpressionNode conditionNode, bool isOuter, JoinHint joinHint) {
			ObjectPath q;
			if (current == null) {
				q = domain.GetPath(id, alias);
			} else {
				q = current.Cross(id, alias, conditionNode, isOuter, joinHint);
			}
			if (addToExcludedList)
				AddExcluded(q, alias);
			return q;

		}

		/// <summary>
		/// Reads a collection name, a dot and a role, then optional OUTER and reference filter.
		/// Here id1 becomes the alias of the joined target, and the collection name is the existing
		/// correlation the join starts from; e.g. for "o.items" after "i[", the join starts at
		/// correlation o, follows role items and is named i.
		/// </summary>
		private static ObjectPath ParseListPath(Scanner scanner, ObjectPath current, string id1, bool addToExcludedList) {
			if (scanner.Token != ScannerToken.Identifier)
				throw new Exception("name expected");

			bool isOuterJoin = false;
			string collectionName = scanner.GetString();
			scanner.Scan();

			if (scanner.Token != ScannerToken.Dot)
				throw new Exception("excepting '.'");

			scanner.Scan();

			isOuterJoin = false;
			if (scanner.Token != ScannerToken.Identifier)
				throw new Exception("name expected");

			string id2 = scanner.GetString();

			scanner.Scan();

			if (!isOuterJoin) {
				if (scanner.Token == ScannerToken.Outer) {
					scanner.Scan();
					isOuterJoin = true;
				}
			}

            string referenceFilter = null;
            if (scanner.Token == ScannerToken.ReferenceFilter)
            {
                scanner.Scan();
                if (scanner.Token != ScannerToken.Identifier)
                    throw new Exception("name missing");
                referenceFilter = scanner.GetString();
                scanner.Scan();
            }

			if (current == null)
				throw new Exception("invalid source " + collectionName + "." + id2);

            ObjectPath result = current.Join(isOuterJoin, collectionName, id2, id1, referenceFilter, JoinHint.None);
			if(addToExcludedList) 
				AddExcluded(result, id1);

			return result;
		}

		/// <summary>
		/// The correlation must exist under that name in result; it is flagged Excluded.
		/// </summary>
		private static void AddExcluded(ObjectPath result, string correlation) {
			Correlation c = (Correlation) result.Correlations[correlation];
			c.Excluded = true;
		}
	}

	/// <summary>
	/// A single-entity source whose case-insensitive dictionary starts with one entry mapping the
	/// alias to a Correlation over the entity data.
	/// </summary>
	public class ScanPath : ObjectPath {
		private EntityData entityData;
		private string alias;
		private IDictionary correlations = CollectionsUtil.CreateCaseInsensitiveHashtable();

		public ScanPath(EntityData entityData, string alias) {
			this.entityData = entityData;
			this.alias = alias;
			correlations[alias] = new Correlation(this.alias, this.entityData);
		}

		public EntityData EntityData { get { return entityData; } }
		public string Alias {
			get { return alias; }
			// Renaming moves the same Correlation object to the new key and updates its Name.
			set {
				Correlation old = (Correlation) correlations[alias];
				correlations.Remove(alias);
				alias = value;
				old.Name = alias;
				correlations[alias] = old;
			}
		}
		public override ObjectDomain Domain { get { return entityData.Domain; } }
		public override IDictionary Correlations { get { return correlations; } }
		/// <summary>
		/// Before the scan is handed over, the relations recorded on the correlations are turned
		/// into join nodes stacked above this scan; the evaluator then receives either this scan or
		/// the outermost join.
		/// </summary>
		public override void EvaluateFrom(IObjectPathEvaluator e) {
			ObjectPath p = this;
			foreach (DictionaryEntry entry in Correlations) {
				Correlation c = (Correlation) entry.Value;

				// Each needed inverse relation id names an entity whose reference called Alias
				// points back to this scan. The reference is looked up on a correlation of that
				// name if this path has one; when that gives null, the domain entity of that name
				// is used, and a reverse Correlation is registered under both the name and the
				// reference.
				foreach (string id in c.NeededInverseRelations) {
					ReferenceData reference = null;
					if (Correlations.Contains(id))
					{
						Correlation c2 = (Correlation)Correlations[id];
						reference = c2.EntityData.ReferenceInfos[Alias];
					}

					if (reference == null)
					{
						EntityData ed = (Domain.RootDomain ?? Domain).EntityInfos[id];
						if (ed == null)
							throw new Exception("unknown reference " + id);

						reference = ed.ReferenceInfos[Alias];
						Correlation reverseCorrelation = new Correlation(id, c, reference, true);
						c.ReversedLinkedCorrelations.Add(id, reverseCorrelation);
						c.ReversedLinkedCorrelations.Add(reference, reverseCorrelation);
					}
	
					if (reference == null) {
						throw new Exception("unknown reference " + id + "." + Alias);
					}
					
					
						// The inverse relation is recorded as an ordinary needed relation keyed by
						// the reference; the ExpressionName's Value is used as the alias of the
						// join built below.
						ExpressionName source = new ExpressionName(Alias, id);
						c.NeededRelations.Add(reference, source);
				}
				// Clearing the list means a later call does not process these inverse relations
				// again.
				c.NeededInverseRelations.Clear();

				// Each needed relation wraps p in a partial JoinPath whose inner path is the
				// previous p, so two relations give Join(Join(scan)). Both branches of
				// IsSingleReference build the same node, and outer joining follows the evaluator's
				// InOuterJoin.
				foreach (DictionaryEntry entry2 in c.NeededRelations) {
					ReferenceData reference = entry2.Key as ReferenceData;
					
					ExpressionName source = entry2.Value as ExpressionName;
					if (!reference.IsSingleReference) {
						JoinPath q = new JoinPath(c, p, reference, source.Value, e.InOuterJoin);
						p = q;
					} else {
						JoinPath q = new JoinPath(c, p, reference, source.Value, e.InOuterJoin);
						p = q;
					}
				}
			}
			
			// With no needed relations p is still this scan and goes to EvaluateScan; otherwise
			// the outermost JoinPath's EvaluateFrom runs.
			if(p is ScanPath)
				e.EvaluateScan((ScanPath) p);
			else
				p.EvaluateFrom(e);
		}
	}

	/// <summary>
	/// Navigates a reference from an existing correlation. A full join carries the inner
	/// correlations plus the new one, while a partial one only links a correlation to one of its
	/// needed relations.
	/// </summary>
	public class JoinPath : ObjectPath {
		private JoinHint m_joinHint;
		private ObjectPath innerQuery;
		private bool isOuterJoin;
		private string alias;
		private Correlation correlation;
		private ReferenceData referenceData;
		private string referenceFilter = null;
		private bool partial = false;
		private IDictionary correlations = new OrderedDictionary(StringComparer.CurrentCultureIgnoreCase); // correlations in the order of the OQL (the select * columns follow it)

		/// <summary>
		/// Copies the inner correlations in order and resolves role on the named correlation's
		/// entity, optionally narrowing it to a child entity. It then registers the target under
		/// alias, overwriting any inner correlation of the same name.
		/// </summary>
		public JoinPath(ObjectPath innerQuery, string correlation, bool isOuterJoin, string role, string alias, string referenceFilter, JoinHint joinHint) {
			this.innerQuery = innerQuery;
			this.alias = alias;

			foreach(object key in innerQuery.Correlations.Keys) 
				correlations[key] = this.innerQuery.Correlations[key];

			this.correlation = (Correlation) correlations[correlation];
			if (this.correlation == null)
				throw new Exception("correlation \"" + correlation + "\" not found");


			referenceData = this.correlation.EntityData.ReferenceInfos[role];

            m_joinHint = joinHint;

			this.referenceFilter = referenceFilter;

			
			if (ReferenceFilter != null) {
				// The filter names a child of the reference's target entity, looked up in lower
				// case; the reference is then cloned for that child.
				EntityData childData = ReferenceData.TargetData.FindChild(ReferenceFilter.ToLower());
				if (childData == null) {
					throw new Exception("child \"" + ReferenceFilter + "\" not found for role " + role);
				}
				referenceData = ReferenceData.Clone(childData);
			}



			// A join from a correlation that is itself outer joined is made outer, whatever was
			// asked.
			if (this.correlation.IsOuterJoin)
				this.isOuterJoin = true;
			else
				this.isOuterJoin = isOuterJoin;
			correlations[alias] = new Correlation(alias, this.correlation, referenceData, this.isOuterJoin);
		}

		/// <summary>
		/// Partial form built by ScanPath.EvaluateFrom: correlations stay empty, no reference
		/// filter or hint is set, and isOuterJoin ends as the parameter's value.
		/// </summary>
		public JoinPath(Correlation c, ObjectPath innerQuery, ReferenceData refData, string alias, bool isOuterJoin) {
			partial = true;
			correlation = c;
			referenceData = refData;
			this.isOuterJoin = false;
			this.innerQuery = innerQuery;
			this.alias = alias;
			this.isOuterJoin = isOuterJoin;
		}

		public override IDictionary Correlations { get { return correlations; } }
		public override ObjectDomain Domain { get { return innerQuery.Domain; } }
		/// <summary>
		/// The reference's target role, which after a reference filter comes from the cloned
		/// reference rather than the role name parsed.
		/// </summary>
		public string Role { get { return referenceData.TargetRole; } }
		public ObjectPath InnerQuery { get { return innerQuery; } }
		public bool IsOuterJoin { get { return isOuterJoin; } }
		public Correlation Correlation { get { return correlation; } }
		public string Alias { get { return alias; } }
		public string ReferenceFilter { get { return referenceFilter; } }
		public ReferenceData ReferenceData { get { return referenceData; } }
        public bool Partial { get { return partial; } }
        public JoinHint JoinHint { get{ return m_joinHint;} }

		/// <summary>
		/// The relation is removed from the correlation's needed list before the evaluator is
		/// called, so it is no longer listed as needed while this join is evaluated.
		/// </summary>
		public override void EvaluateFrom(IObjectPathEvaluator e) {
			Correlation.NeededRelations.Remove(ReferenceData);
			e.EvaluateJoin(this);
		}
	}
}
