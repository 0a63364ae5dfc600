namespace Common
{
    /// <summary>
    /// Constantes des modes d'acces d'APPS4 en externe. Les valeurs sont des
    /// puissances de 2 pour pouvoir combiner les modes.
    ///</summary>
    [System.Flags]
    public enum ModeExterne
    {
        /// <summary>
        ///valeur -1
        /// </summary>
        NONE = -1,

        /// <summary>
        /// valeur 1
        /// </summary>
        PROCEDURE_STOCKEE = 1,

        /// <summary>
        /// valeur 2
        /// </summary>
        WACCES = 2,

        /// <summary>
        /// valeur 4
        /// </summary>
        PROCEDURE_STOCKEE_EXTERNE = 4,
    }
}
