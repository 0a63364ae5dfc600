/*
 * Describes one navigable role of an association from a source EntityData to a target EntityData.
 * It holds the inverse role name, the multiplicity strings and whether the role is single-valued.
 * It also keeps a per-Type service table and an Update event that callers raise with a transaction
 * object.
 */
using System;
using System.Collections;

using Mivirio.Object.Query;

namespace Mivirio.Object.Domain
{
	public class ReferenceData
	{
		/// <summary>
		/// Holds at most one service per Type key.
		/// </summary>
		private IDictionary services = new Hashtable();
		private string targetRole;
		private string inverseRole;
		private EntityData sourceData;
		private EntityData targetData;
		private bool isSingleReference;
		private string sourceToTargetMultiplicity;
		private string targetToSourceMultiplicity;
				
		public event UpdateEventHandler Update;

		public ReferenceData(string targetRole, 
							 string inverseRole,
							 EntityData sourceData,
							 EntityData targetData,
							 bool isSingleReference,
							 string sourceToTargetMultiplicity,
							 string targetToSourceMultiplicity)
		{
			this.targetRole = targetRole;
			this.inverseRole = inverseRole;
			this.sourceData = sourceData;
			this.targetData = targetData;
			this.isSingleReference = isSingleReference;
			this.sourceToTargetMultiplicity = sourceToTargetMultiplicity;
			this.targetToSourceMultiplicity = targetToSourceMultiplicity;
		}

		public object GetService(Type type)
		{
			// Returns null when no service is registered for the type.
			return services[type];
		}

		/// <summary>
		/// A second registration for the same type throws. The message names the source entity, the
		/// role, the type and both service classes.
		/// </summary>
		public void RegisterService(Type type, object service)
		{
			if (services.Contains(type))
				throw new Exception(string.Format("ReferenceData {0}.{1} already contains service {2} ({3}) when registering {4}", 
				    this.SourceData.EntityType.Name,
					this.TargetRole,
					type.Name,
					services[type].GetType().Name,
					service.GetType().Name));
			services.Add(type, service);
		}

		public string SourceToTargetMultiplicity
		{
			get { return sourceToTargetMultiplicity; }
		}

		public string TargetToSourceMultiplicity
		{
			get { return targetToSourceMultiplicity; }
		}

		public string TargetRole
		{
			get { return targetRole; }
		}

		public string InverseRole
		{
			get { return inverseRole; }
		}

		public EntityData SourceData
		{
			get { return sourceData; }
		}

		public EntityData TargetData
		{
			get { return targetData; }
		}

		public bool IsSingleReference
		{
			get { return isSingleReference; }
		}

		/// <summary>
		/// Copies everything except the target. The service table gets a new Hashtable holding the
		/// same service objects. Update subscribers are not carried over.
		/// </summary>
		public ReferenceData Clone(EntityData targetData)
		{
			var refData = new ReferenceData(TargetRole, InverseRole, SourceData, targetData,
				IsSingleReference, SourceToTargetMultiplicity, TargetToSourceMultiplicity);

			refData.services = new Hashtable(services);

			return refData;
		}

		public void RaiseUpdateEvent(object transaction)
		{
			// Does nothing when nobody has subscribed.
			if (Update != null) Update(this, new UpdateEventArgs(transaction));
		}
	}
}
