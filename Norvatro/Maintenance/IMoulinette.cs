using Norvatro;
using System.Windows.Forms;

namespace Norvatro.Maintenance
{
    /// <summary>
    /// Summary description for IMoulinette.
    /// </summary>
    public interface IMoulinette
    {
        /// <summary>
        /// categorie de la tache (a choisire avec cognito) (ex: Contrôle/Déclaration/Reporting/Maintenance)
        /// </summary>
        string Categorie
        {
            get;
        }
        /// <summary>
        /// description de la tache
        /// </summary>
        string Nom
        {
            get;
        }
        /// <summary>
        /// rendu du controle
        /// </summary>
        Control MainControl
        {
            // This is a Windows Forms control, so it should be created and touched only on the
            // thread that owns its handle.
            get;
        }
        /// <summary>
        /// description de la tache (ex: Ce controle permet de....)
        /// </summary>
        string Description
        {
            get;
        }
    }
}
