namespace Common
{
    /// <summary>
    /// Enumeration des valeurs possibles pour les parametres de configuration 
    /// Offline/Asynchro
    /// </summary>
    public enum Config_AsynChro { OFF = 0, ON = 1 }
}
