using System;
using System.Collections;

using Mivirio.Object;
using Mivirio.Object.Disconnected;
using Mivirio.Object.Query;
using Mivirio.Object.Entity;
using Mivirio.Object.Domain;


namespace Norvatro
{
    ///<summary>
    ///Interface devant être implementée pour pouvoir accéder à la couche métier
    ///</summary>

    public interface INorvatroContextStorage: Mivirio.Object.Disconnected.IContextStorage
    {
        /// <summary>
        /// Non-generic Stack holds plain objects, so callers must cast whatever they pop or peek.
        /// </summary>
        Stack ContextStack { get;}
        Type  DataSourceBuilderType
        {
            get;
            set;
        }
        string ConnectionString
        {
            get;
            set;
        }

    }
}
