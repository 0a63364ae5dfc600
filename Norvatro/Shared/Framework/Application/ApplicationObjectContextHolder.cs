namespace Norvatro.Shared.Framework.Application
{
    /// <summary>
    /// Generated members go in the region below. Keep its name and markers unchanged.
    /// </summary>
    public class ApplicationObjectContextHolder
    {
        public ApplicationObjectContextHolder() { }

        #region Norvatro Code Generation - "Norvatro Container Holder Postfix"
        // Fin du code généré par Norvatro
        #endregion
    }
}
