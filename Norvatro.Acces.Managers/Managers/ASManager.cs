using System;

using Norvatro.Acces.Managers.Configuration;
using Norvatro.Common;

namespace Norvatro.Acces.Managers.Managers
{
    /// <summary>
    /// Association des memorisations puis des envois vers AS500
    /// </summary>
    public class ASManager : PointControleManagerBase, IDisposable
    {
        public void Dispose()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }

}
