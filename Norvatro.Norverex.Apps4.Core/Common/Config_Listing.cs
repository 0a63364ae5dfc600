namespace Common
{
    /// <summary>
    /// Enumeration des valeurs possibles pour le parametre de configuration 
    /// listing
    /// </summary>
    public enum Config_Listing { OFF = 0, ON = 1 }
}
