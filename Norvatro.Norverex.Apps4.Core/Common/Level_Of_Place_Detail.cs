namespace Common
{
    /// <summary>
    /// Constantes pour les valeurs possibles du parametre de configuration 
    /// Level_Of_Place_Detail
    /// </summary>
    public enum Level_Of_Place_Detail { IGNORE = 0, DOWLOAND = 1 }
}
