namespace Common
{
    /// <summary>
    /// Constantes des valeurs du parametre de Configuration 
    /// Level Detail Of Update
    /// </summary>
    public enum Level_Of_Update_Detail { IGNORE_DATE = 0, DOWLOAND = 1, COMPOSTAGE_ONLY = 2 }
}
