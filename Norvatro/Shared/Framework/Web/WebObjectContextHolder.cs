namespace Norvatro.Shared.Framework.Web
{
    /// <summary>
    /// Generated members go in the region below. Keep its name and markers unchanged.
    /// </summary>
    public class WebObjectContextHolder
    {
        public WebObjectContextHolder() { }

        #region Norvatro Code Generation - "Norvatro Container Holder Postfix"
        // Fin du code généré par Norvatro
        #endregion
    }
}
