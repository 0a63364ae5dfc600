/*
 * Defines the handler delegate and argument type for a validation event. The arguments carry the
 * entity metadata, the DataTable being checked and the ObjectContext, all set once in the
 * constructor and exposed read-only.
 */
using System;

using Mivirio.Object.Domain;
using Mivirio.Object.Disconnected;

using Mivirio.Expression;
using Mivirio.Object.Query;


namespace Mivirio.Object.Relational
{
    public delegate void ValidateEventHandler(object sender, ValidateEventArgs e);

    /// <summary>
    /// Validation d'une table d'entités avant sa mise à jour (EntityTableFactory.ValidateEntity).
    /// </summary>
    public class ValidateEventArgs : EventArgs
    {
        private EntityData entityData;
        private System.Data.DataTable table;
        private ObjectContext context;

        public ValidateEventArgs(EntityData entityData, System.Data.DataTable table, ObjectContext context)
        {
            this.entityData = entityData;
            this.table = table;
            this.context = context;
        }

        public EntityData EntityData { get { return entityData; } }
        public System.Data.DataTable Table { get { return table; } }
        public ObjectContext Context { get { return context; } }
    }
}
