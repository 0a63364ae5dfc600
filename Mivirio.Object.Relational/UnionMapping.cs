using System;
using System.Xml;

using log4net;
using Mivirio.Object;
using Mivirio.Object.Entity;
using Mivirio.Object.Domain;

namespace Mivirio.Object.Relational
{
    public class UnionMapping :
        RelationalEntityFactory
    {
        /// <summary>
        /// The mapped type is abstract, so no implementation type may be given, and passing one
        /// throws.
        /// </summary>
        public UnionMapping(EntityData entityData, Type implementationType, XmlNode metadata, XmlNamespaceManager nsmgr)
            : base(entityData, metadata, nsmgr)// purement abstract
        {
            if (implementationType != null)
                throw new Exception("abstract type should not have an implementation type");
            // on ne met pas le implementationType a jour... le type est forcement abstract
        }
    }
}
