/*
 * Type codes read from the Type column of a control point row. They run from 1 to 5, so 0 names no
 * type.
 */
namespace Norvatro.Acces.Managers
{
    public enum TypesPointControle
    {
        AX500 = 1,
        PMR = 2,
        POCKETPC = 3,
        IR = 4,
        DILAX = 5
    }
}
