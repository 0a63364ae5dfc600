using Norvatro.Common;
using Norvatro.Acces.Managers.Configuration;

namespace Norvatro.Acces.Managers
{
    /// <summary>
    /// Base pour les pilotes point de controle
    /// Points de controle : lecteur dilax, automate ...
    /// </summary>
    public abstract class PointControleManagerBase
    {
        #region Methods

        /// <summary>
        /// traite les entrees en attente
        /// </summary>
        public virtual void ProcessNewEntries()
        {
        }

        #endregion
    }
}
