/*
 * Find-or-create lookup of time slots by exact DateTime.
 */
namespace Norvatro.Norverex.Apps4.Core.Acces
{
    public class ListHoraire : IndexedList<IHoriaire>
    {
       public  IHoriaire Get(System.DateTime pValeur)
        {
            foreach (IHoriaire Object in this)
            {
                if (Object.Heure.Equals(pValeur))
                {
                    return Object;
                }
            }

            // When no entry matches, a new HoriaireBase is appended, so later calls with the same
            // time return that same instance.
            HoriaireBase Result = new HoriaireBase(pValeur);
            Add(Result);
            return Result;
        }
    }
}
