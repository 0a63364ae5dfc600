namespace Common
{
    /// <summary>
    /// Constantes pour les valeurs possibles du parametre de configuration 
    /// Level_Of_Name_Detail
    /// </summary>
    public enum Level_Of_Name_Detail { IGNORE = 0, DOWLOAND = 1, NAME_ONLY = 2 }
}
