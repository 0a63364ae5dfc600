using System;
using System.Collections;
using Norvatro.Acces.Managers;

namespace Norvatro.Acces.Objets
{
    /// <summary>
    /// Trouve le point de contrôle d'une adresse (et du côté d'un tourniquet AX500) dans la base des billets.
    /// </summary>
    public class PointControleInfosFinder : IPointControleInfosFinder
    {
        /// <summary>
        /// Returns the first matching point, or null when none matches.
        /// </summary>
        public IPointControleInfos Find(string ip, string pointControleDatas)
        {
            // contexte propre au point de contrôle, hors de la pile : relu à chaque recherche
            ObjectContext context = ObjectContext.CreateSubcontext("PointControle " + ip, CloneMode.Empty);
            // A null pointControleDatas is searched as "", so null and "" find the same points.
            foreach (PointControle pointControle in context.Collect("PointControle p where p.AdresseIp = ? and p.Cote = ?", ip, pointControleDatas ?? ""))
                return new PointControleInfos(context, pointControle);
            return null;
        }

        public string GetPointControleId(string ip, string pointControleDatas)
        {
            PointControleInfos infos = (PointControleInfos)Find(ip, pointControleDatas);
            // ToString gives the object's OID (see Billet), here the point's key.
            return infos == null ? null : infos.PointControle.ToString();
        }
    }

    /// <summary>
    /// Point de contrôle vu par les pilotes : contrôle des billets, accès et compteurs, état du pilote (Data).
    /// </summary>
    public class PointControleInfos : IPointControleInfos
    {
        private ObjectContext context;
        private PointControle pointControle;

        public PointControleInfos(ObjectContext context, PointControle pointControle)
        {
            this.context = context;
            this.pointControle = pointControle;
        }

        public PointControle PointControle
        {
            get { return pointControle; }
        }

        public string Data
        {
            get { return pointControle.Data; }
            set { pointControle.Data = value; }
        }

        public bool IsPointEntree
        {
            get { return pointControle.IsEntree; }
        }

        public bool IsPointSortie
        {
            get { return pointControle.IsSortie; }
        }

        /// <summary>
        /// Nothing to start: changes build up in the context until Update or Cancel.
        /// </summary>
        public void TransactionStart()
        {
        }

        /// <summary>Sans effet après TransactionCommit (les changements sont déjà acceptés).</summary>
        public void TransactionRollback()
        {
            context.LocalStorage.Cancel();
        }

        public void TransactionCommit()
        {
            context.Update();
        }

        /// <summary>
        /// Adds to the counters and saves at once, outside any TransactionStart/Commit pair.
        /// </summary>
        public void UpdateCounters(int nbPlacesEntree, int nbPlacesSortie)
        {
            pointControle.NbEntrees += nbPlacesEntree;
            pointControle.NbSorties += nbPlacesSortie;
            context.Update();
        }

        /// <summary>
        /// inputs : code barre, contexte. Refusé : outputs[0] le code d'erreur. Autorisé : outputs[1] les places restantes,
        /// [2] les billets (PV) qu'il ouvre, [3] ouverture unique pour le groupe, [4] secondes par personne.
        /// </summary>
        public bool CanAccess(object[] inputs, out object[] outputs)
        {
            string codeBarre = (string)inputs[0];
            ObjectContext ctx = (ObjectContext)inputs[1];
            Billet billet = (Billet)ctx.Find(typeof(Billet), codeBarre);
            AccesCodesErreur erreur = AccesCodesErreur.NoError;
            ArrayList pvs = new ArrayList();
            // Checks run in order: ticket exists and is not cancelled, representation not over,
            // already started. Exit points then accept the ticket without the door or
            // remaining-access checks.
            if (billet == null || billet.Annule)
                erreur = AccesCodesErreur.InvalidBarCode;
            else if (DateTime.Now > billet.Representation.Fin)
                erreur = AccesCodesErreur.Perime;
            else if (DateTime.Now < billet.Representation.Debut)
                erreur = AccesCodesErreur.HoraireInvalide;
            else if (!IsPointEntree)
                pvs.Add(codeBarre);
            else if (!controle(billet.Representation.IdManifestation))
                erreur = AccesCodesErreur.PorteErronee;
            else
            {
                // A group ticket opens for each non-cancelled place listed under it. A plain
                // ticket stands for itself.
                ICollection places = ctx.Collect("Billet b where b.CodeBarreGroupe = ? and b.Annule = 0", codeBarre);
                // A place is admitted while its non-cancelled accesses are below
                // NbreAccesPossibles. With a limit of 2 and 1 recorded, it is admitted once more.
                foreach (Billet place in places.Count == 0 ? new object[] { billet } : (IEnumerable)places)
                    if (ctx.GetCount("Acces a where a.CodeBarre = ? and a.Annule = 0", place.ToString()) < place.Representation.NbreAccesPossibles)
                        pvs.Add(place.ToString());
                if (pvs.Count == 0)
                    erreur = AccesCodesErreur.NoMoreEntriesAllowed;
            }
            // On success: 0, the number of places, their list, single opening and seconds per
            // person. On refusal: the error code only.
            outputs = erreur == AccesCodesErreur.NoError
                ? new object[] { 0, pvs.Count, pvs, pointControle.OuvertureUnique, pointControle.SecondesParPersonne }
                : new object[] { (int)erreur };
            return erreur == AccesCodesErreur.NoError;
        }

        /// <summary>La manifestation est-elle contrôlée à ce point ?</summary>
        private bool controle(int idManifestation)
        {
            foreach (Manifestation manifestation in pointControle.Manifestations)
                if (manifestation.ToString() == idManifestation.ToString())
                    return true;
            return false;
        }

        /// <summary>
        /// AX500 : {code barre, PV, entrée} enregistre l'entrée du PV dans Acces, ou compte la sortie ;
        /// DILAX : {"", "", entrée, nombre, date} compte les passages anonymes. outputs : code retour (0), places validées.
        /// </summary>
        public void CreateAcces(object[] inputs, out object[] outputs)
        {
            bool isEntree = (bool)inputs[2];
            // Three-element AX500 inputs count as one passage.
            int nombre = inputs.Length > 3 ? (int)inputs[3] : 1;
            string pv = (string)inputs[1];
            // Only an entry with a PV creates an Acces row. Dilax passes "", so it only adjusts
            // the counters.
            if (isEntree && pv != "")
            {
                Acces acces = (Acces)context.LocalStorage.Create(typeof(Acces));
                acces.ClePointControl = int.Parse(pointControle.ToString());
                acces.CodeBarre = pv;
                // CleNorverex is the OID of the representation of the PV's ticket.
                acces.CleNorverex = int.Parse(((Billet)context.Find(typeof(Billet), pv)).Representation.ToString());
                acces.DateAcces = acces.ModifieLe = DateTime.Now;
                acces.Annule = false;
            }
            if (isEntree)
                pointControle.NbEntrees += nombre;
            else
                pointControle.NbSorties += nombre;
            // Saved at once, as in TransactionCommit, so a later TransactionRollback leaves this
            // passage recorded.
            context.Update();
            outputs = new object[] { 0, nombre };
        }
    }
}
