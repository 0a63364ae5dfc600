/*
 * Inverse reference mapping that, on InitInverseReference, hands its own reference data to the
 * writer service of the back role instead of the reader used by the base mapping.
 */
using Mivirio.Object.Domain;
using Mivirio.Object.Entity;
using System.Xml;
using System;
namespace Mivirio.Object.Relational {
	public class InverseReferenceFactory : InverseReferenceMapping {
		public InverseReferenceFactory(ReferenceData referenceData, XmlNode metadata)
			: base(referenceData, metadata) {
		}
		public override void InitInverseReference() {
			// backRole was read from metadata by the base constructor and is looked up among the
			// target entity's references.
			ReferenceData backData = ReferenceData.TargetData.ReferenceInfos[backRole];
			IReferenceWriter writer = (IReferenceWriter)backData.GetService(typeof(IReferenceWriter));
			writer.InitInverseReferenceWriter(ReferenceData);
		}
		public IReferenceWriter InitInverseReferenceWriter(ReferenceData inverseReferenceData) {
			throw new NotSupportedException("InverseReferenceFactory.GetInverseReferenceWriter should never be called...");
		}
	}
}
