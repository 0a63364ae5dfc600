/*
 * Base for mappings of a reference that is the inverse of another role. The constructor reads the
 * back role name from metadata and registers the mapping as IInverseReference. Initialize then
 * adds it as IReferenceMapping. InitInverseReference asks the back role's reader service to set
 * itself up against this reference.
 */
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using System.Xml;
using System;
namespace Mivirio.Object.Relational {
	public abstract class InverseReferenceMapping : IService, IReferenceMapping, IInverseReference {
		private ReferenceData referenceData;
		protected string backRole;
		public InverseReferenceMapping(ReferenceData referenceData, XmlNode metadata) {
			this.referenceData = referenceData;
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
			nsmgr.AddNamespace("typing", "urn:xmd-typing");
			nsmgr.AddNamespace("mapping", "urn:xmd-mapping");
			// The back role is the parent attribute of a typing:reference element under the
			// metadata's parent node; if that node is absent, SelectSingleNode returns null and
			// reading Value throws NullReferenceException.
			backRole = metadata.ParentNode.SelectSingleNode("typing:reference/@parent", nsmgr).Value;
			ReferenceData.RegisterService(typeof(IInverseReference), this);
		}
		public void Initialize() {
			ReferenceData.RegisterService(typeof(IReferenceMapping), this);
		}
		public virtual void InitInverseReference() {
			ReferenceData backData = ReferenceData.TargetData.ReferenceInfos[backRole];
			IReferenceReader reader = (IReferenceReader)backData.GetService(typeof(IReferenceReader));
			reader.InitInverseReferenceReader(ReferenceData);
		}
		public ReferenceData ReferenceData {
			get {
				return referenceData;
			}
		}
		public IReferenceReader InitInverseReferenceReader(ReferenceData inverseReferenceData) {
			throw new NotSupportedException("InverseReferencMapping.GetInverseReferenceReader should never be called...");
		}
		public void InsertDataColumn(System.Collections.IList dataColumns) {
		}
	}
}
