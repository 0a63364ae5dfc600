/*
 * Represents a named range variable in a query over one EntityData. A root correlation has no
 * source. A derived one is reached from a source correlation through a ReferenceData and links
 * itself into that source's table. ExpressionValidator fills NeededRelations and
 * NeededInverseRelations as it checks names used in expressions.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

using Mivirio.Expression;
using Mivirio.Object;
using Mivirio.Object.Query;
using Mivirio.Object.Domain;

namespace Mivirio.Object.Query
{
	public class Correlation
	{
		private string name;
		private Correlation source;
		private Domain.ReferenceData referenceData;
		private bool isOuterJoin;
		private Domain.EntityData entityData;
		private bool excluded;

		/// <summary>
		/// Maps multi-valued ReferenceData to the first name node that used it.
		/// </summary>
		private Hashtable neededRelations = 
			System.Collections.Specialized.CollectionsUtil.CreateCaseInsensitiveHashtable();
		private StringCollection neededInverseRelations = new StringCollection();

		private Hashtable htLinkedCorrelations = 
			System.Collections.Specialized.CollectionsUtil.CreateCaseInsensitiveHashtable();
		private Hashtable reversedLinkedCorrelations = 
			System.Collections.Specialized.CollectionsUtil.CreateCaseInsensitiveHashtable();

		/// <summary>
		/// Root correlation: no source, no reference and an inner join.
		/// </summary>
		public Correlation(string name, Domain.EntityData entityData)
		{
			this.name = name;
			this.source = null;
			this.referenceData = null;
			this.isOuterJoin = false;
			this.entityData = entityData;
		}

		/// <summary>
		/// Derived correlation. Its entity data is the reference's target.
		/// </summary>
		public Correlation(string name,
						   Correlation root,
						   ReferenceData referenceData,
						   bool isOuterJoin)
		{
			this.name = name;
			this.source = root;
			this.referenceData = referenceData;
			this.isOuterJoin = isOuterJoin;
			this.entityData = referenceData.TargetData;

			// Only the first correlation created for a given reference is linked on the source.
			// Later ones still point back to it through Source.
			if (!root.htLinkedCorrelations.ContainsKey(referenceData))
				root.htLinkedCorrelations.Add(referenceData, this);
			// When the target declares the inverse role, that inverse reference is mapped back to
			// the source correlation in this correlation's own table.
			if (referenceData.TargetData.ReferenceInfos.Contains(referenceData.InverseRole))
			{
				ReferenceData inverseReferenceInfo = referenceData.TargetData.
					ReferenceInfos[referenceData.InverseRole];	

				reversedLinkedCorrelations.Add(inverseReferenceInfo, root);
			}
		}

		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public Correlation Source
		{
			get {return source;}
		}

		public ReferenceData ReferenceData
		{
			get {return referenceData;}
		}

		public bool IsOuterJoin
		{
			get {return isOuterJoin;}
		}

		public EntityData EntityData
		{
			get {return entityData;}
		}

		public bool Excluded
		{
			get {return excluded;}
			set {excluded = value;}
		}

		public Hashtable NeededRelations
		{
			get {return neededRelations;}
		}

		public StringCollection NeededInverseRelations
		{
			get {return neededInverseRelations;}
		}

		public Hashtable LinkedCorrelations
		{
			get {return htLinkedCorrelations;}
		}

		public Hashtable ReversedLinkedCorrelations
		{
			get {return reversedLinkedCorrelations;}
		}
	}
}
