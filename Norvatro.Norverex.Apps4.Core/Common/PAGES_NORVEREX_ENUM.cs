namespace Common
{
    /// <summary>
    ///  Constantes des pages de NorveRex permettant à Compost'ER de
    ///  charger l'URL de la page d'Administration
    /// </summary>
    public enum PAGES_NORVEREX_ENUM
    {
        /// <summary>
        /// Values are page numbers and are not contiguous, so each must stay explicit.
        /// </summary>
        P11 = 11,

        P13 = 13,

        P31 = 31,

        P41 = 41,

        P51 = 51,

        P52 = 52,

        P53 = 53,

        P61 = 61,

        P63 = 63,

        P81 = 81,
    }
}
