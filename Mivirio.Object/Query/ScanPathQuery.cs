/*
 * Uses a subquery as a scan source. Its only correlation, under the alias, covers the subquery's
 * virtual entity data. The domain is the root of the subquery path's domain, which is null if that
 * domain has no root.
 */
using System;
using System.Collections;

using Mivirio.Expression;
using Mivirio.Object.Domain;

namespace Mivirio.Object.Query
{
	public class ScanPathQuery : ObjectPath
	{
		private string alias;
		private ObjectQuery scanQuery;
		/// <summary>
		/// Keys ignore case.
		/// </summary>
		private IDictionary correlations = 
			System.Collections.Specialized.CollectionsUtil.CreateCaseInsensitiveHashtable();

		public ScanPathQuery(ObjectQuery scanQuery, string alias)
		{
			this.alias = alias;
			this.scanQuery = scanQuery;

			Correlation correlation = new Correlation(alias, scanQuery.VirtualEntityData);

			correlations[alias] = correlation;
		}

		public override ObjectDomain Domain
		{
			get {return scanQuery.Path.Domain.RootDomain;}
		}

		public override IDictionary Correlations
		{
			get { return correlations; }
		}

		public override void EvaluateFrom(IObjectPathEvaluator e)
		{
			e.EvaluateScanQuery(this);
		}

		public string Alias
		{
			get { return alias; }
			// The correlation stays under the alias given to the constructor.
			set { alias = value; }
		}

		public ObjectQuery ScanQuery
		{
			get { return scanQuery; }
			set { scanQuery = value; }
		}
	}
}
