/*
 * Declares the contracts the managers use. A control point record exposes a Data string that they
 * read and rewrite, transaction calls around updates, counter updates and access creation. A
 * finder locates a record by IP address and extra data.
 */
namespace Norvatro.Acces.Managers
{
    public interface IPointControleInfos
    {
        string Data { get; set; }
        bool IsPointEntree { get; }
        bool IsPointSortie { get; }

        void TransactionStart();
        void TransactionRollback();
        void TransactionCommit();

        void UpdateCounters(int nbPlacesEntree, int nbPlacesSortie);
        bool CanAccess(object[] inputs, out object[] outputs);
        void CreateAcces(object[] inputs, out object[] outputs);
    }

    public interface IPointControleInfosFinder
    {
        IPointControleInfos Find(string ip, string pointControleDatas);

        string GetPointControleId(string ip, string pointControleDatas);
    }
}
