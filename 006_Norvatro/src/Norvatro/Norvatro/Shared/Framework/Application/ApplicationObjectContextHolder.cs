namespace Norvatro.Shared.Framework.Application
{
    public partial class ApplicationObjectContextHolder
    {
        public ApplicationObjectContextHolder() { }

        #region Norvatro Code Generation - "Norvatro Container Holder Postfix"
        // Fin du code généré par Norvatro
        #endregion
    }
}
