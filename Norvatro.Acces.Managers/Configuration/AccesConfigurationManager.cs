/*
 * Reads the access module's settings from appSettings and turns message and error codes into
 * display text. Each translation table is parsed on first read from a string of code¤text pairs
 * separated by '|' and then cached in a static field. Assigning a dictionary serializes it into
 * that same format and parses it back. Lookups prefer a configured entry and fall back to built-in
 * French texts. The other settings are read from configuration on every access and get defaults
 * when missing or unparsable.
 */
using System;
using System.Configuration;
using Norvatro.Acces.Objets;
using System.Collections.Generic;

namespace Norvatro.Acces.Managers.Configuration
{
    public static class AccesConfigurationManager
    {
        /// <summary>
        /// Null until TraductionsMessages is first read and never null after that, so later changes
        /// to the configuration value are not seen.
        /// </summary>
        static Dictionary<AccesCodesMessage, string> _lstTraductionsMessages = null;
        /// <summary>
        /// A configured translation overrides the built-in text. Any code that has none and is not
        /// listed in the switch gets "Bienvenue".
        /// </summary>
        public static string GetTraductionCodeMessage(AccesCodesMessage eAcc)
        {
            if (TraductionsMessages.ContainsKey(eAcc))
                return TraductionsMessages[eAcc];
            switch (eAcc)
            {
                case AccesCodesMessage.EnVerification:
                    return "En vérification...";
                case AccesCodesMessage.PassageAutorise:
                    return "Passage autorisé";
                case AccesCodesMessage.PassageRefuse:
                    return "Passage refusé";
                default:
                    return "Bienvenue";
            }
        }
        public static Dictionary<AccesCodesMessage, string> TraductionsMessages
        {
            get
            {
                if (_lstTraductionsMessages == null)
                    LoadTraductionsCodeMessage();
                return _lstTraductionsMessages;
            }
            // Builds a new cached dictionary by round-tripping the assigned one through the
            // serialized form. A null value gives an empty table, which stops the getter from
            // reading configuration again. Text containing '¤' makes its entry drop out, and text
            // containing '|' keeps only the part before it.
            set
            {
                var s = SerialTraductionsMessages(value);
                _lstTraductionsMessages = GetTraductionsMessages(s);
            }
        }
        /// <summary>
        /// Parses "code¤text" pairs separated by '|', so "1¤Entrez|2¤Stop" maps 1 to "Entrez" and 2
        /// to "Stop". Empty input gives an empty dictionary. A pair that does not split into
        /// exactly two parts is skipped, a non-numeric code throws inside the try and is skipped,
        /// and for a duplicate code the first text is kept. Any integer is accepted as a code.
        /// </summary>
        private static Dictionary<AccesCodesMessage, string> GetTraductionsMessages(string sSerial)
        {
            Dictionary<AccesCodesMessage, string> res = new Dictionary<AccesCodesMessage, string>();
            if (String.IsNullOrEmpty(sSerial))
                return res;
            foreach (var l in sSerial.Split('|'))
            {
                if (!String.IsNullOrEmpty(l))
                    if (sSerial.Contains("¤"))
                    {
                        var v = l.Split('¤');
                        if (v.Length == 2)
                        {
                            try
                            {
                                var eTag = (AccesCodesMessage)int.Parse(v[0]);
                                if (!res.ContainsKey(eTag))
                                    res.Add(eTag, v[1]);
                            }
                            catch
                            {
                            }
                        }
                    }
            }
            return res;
        }
        private static string SerialTraductionsMessages(Dictionary<AccesCodesMessage, string> lstTrad)
        {
            if (lstTrad == null)
                return string.Empty;

            List<string> res = new List<string>();
            foreach (var l in lstTrad.Keys)
            {
                // Codes are written as their integer value to match the int.Parse used when
                // reading them back.
                res.Add(((int)l).ToString() + "¤" + lstTrad[l]);
            }
            return string.Join("|", res.ToArray());

        }

        private static void LoadTraductionsCodeMessage()
        {
            // A missing AccesTraductionsCodesMessage key gives null, which parses to an empty
            // table, so every lookup falls back to the built-in texts.
            _lstTraductionsMessages = GetTraductionsMessages(System.Configuration.ConfigurationManager.AppSettings["AccesTraductionsCodesMessage"]);
        }


        static Dictionary<AccesCodesErreur, string> _lstTraductions = null;
        /// <summary>
        /// Uses the same lookup order as for messages: configured text first, then the switch, then
        /// "Erreur inconnue". NoError maps to an empty string, not to a message.
        /// </summary>
        public static string GetTraductionCodeErreur(AccesCodesErreur eAcc)
        {
            if (TraductionsErreurs.ContainsKey(eAcc))
                return TraductionsErreurs[eAcc];
            switch (eAcc)
            {
                case AccesCodesErreur.AucunDepartOuvert:
                    return "Aucun départ ouvert";
                case AccesCodesErreur.BilletDuplique:
                    return "Billet dupliqué";
                case AccesCodesErreur.CodeManifestationInconnu:
                    return "Manifestation inconnue";
                case AccesCodesErreur.CodeTarifInconnu:
                    return "Tarif inconnu";
                case AccesCodesErreur.CommandeNonPayee:
                    return "Commande non réglée";
                case AccesCodesErreur.ErreurProgrammationGrilleVente:
                    return "Grille vente introuvable";
                case AccesCodesErreur.Exception:
                    return "Erreur système";
                case AccesCodesErreur.HoraireInvalide:
                    return "Horaire invalide";
                case AccesCodesErreur.IntervalleNonRespecte:
                    return "Interval non respecté";
                case AccesCodesErreur.InvalidBarCode:
                    return "Erreur code barre";
                case AccesCodesErreur.ManifestationInvalide:
                    return "Manifestation incorrecte";
                case AccesCodesErreur.MauvaisNumero:
                    return "Numéro incorrect";
                case AccesCodesErreur.MoreEntriesWantedThanEntriesOnTicket:
                    return "Entrées épuisées";
                case AccesCodesErreur.NoMoreEntriesAllowed:
                    return "Espace complet";
                case AccesCodesErreur.NoError:
                    return "";
                case AccesCodesErreur.Perime:
                    return "Billet périmé";
                case AccesCodesErreur.PlanningAccessInexistant:
                    return "Planning Acces introuvable";
                case AccesCodesErreur.PlanningAccessNonActif:
                    return "Planning Acces désactivé";
                case AccesCodesErreur.PlanningAccessInvalide:
                    return "Planning Acces Invalide";
                case AccesCodesErreur.PorteErronee:
                    return "Mauvaise Porte";
                case AccesCodesErreur.UnknownControlPoint:
                    return "Point de control inconnu";
                case AccesCodesErreur.PointControleDesactive:
                    return "Point de controle désactivé";
                case AccesCodesErreur.SpaceNotAllowed:
                    return "Espace non défini";
                case AccesCodesErreur.TempsPassageEcoule:
                    return "Temps de passage écoulé";
                case AccesCodesErreur.UnknownIp:
                    return "Ip inconnu";
            }
            return "Erreur inconnue";
        }
        public static Dictionary<AccesCodesErreur, string> TraductionsErreurs
        {
            get
            {
                if (_lstTraductions == null)
                    LoadTraductionsCodeErreur();
                return _lstTraductions;
            }
            set
            {
                // Uses the same round trip and null handling as the TraductionsMessages setter, so
                // the same rules apply to '|' and '¤' in the text.
                var s = SerialTraductionsErreurs(value);
                _lstTraductions = GetTraductionsErreurs(s);
            }
        }
        /// <summary>
        /// Follows the same format and skip rules as GetTraductionsMessages, but with
        /// AccesCodesErreur codes.
        /// </summary>
        private static Dictionary<AccesCodesErreur, string> GetTraductionsErreurs(string sSerial)
        {
            Dictionary<AccesCodesErreur, string> res = new Dictionary<AccesCodesErreur, string>();
            if (String.IsNullOrEmpty(sSerial))
                return res;
            foreach (var l in sSerial.Split('|'))
            {
                if (!String.IsNullOrEmpty(l))
                    if (sSerial.Contains("¤"))
                    {
                        var v = l.Split('¤');
                        if (v.Length == 2)
                        {
                            try
                            {
                                var eTag = (AccesCodesErreur)int.Parse(v[0]);
                                if (!res.ContainsKey(eTag))
                                    res.Add(eTag, v[1]);
                            }
                            catch
                            {
                            }
                        }
                    }
            }
            return res;
        }
        private static string SerialTraductionsErreurs(Dictionary<AccesCodesErreur, string> lstTrad)
        {
            if (lstTrad == null)
                return string.Empty;

            List<string> res = new List<string>();
            foreach (var l in lstTrad.Keys)
            {
                res.Add(((int)l).ToString() + "¤" + lstTrad[l]);
            }
            return string.Join("|", res.ToArray());

        }

        private static void LoadTraductionsCodeErreur()
        {
            // If AccesTraductionsCodesErreur is missing, the table is empty and only built-in
            // texts are used.
            _lstTraductions = GetTraductionsErreurs(System.Configuration.ConfigurationManager.AppSettings["AccesTraductionsCodesErreur"]);
        }

        /// <summary>
        /// A missing key gives null, TryParse then fails and 20000 is returned; the same happens
        /// for any value that is not an integer. A configured zero or negative value is returned
        /// unchanged.
        /// </summary>
        public static int IntervalTimer
        {
            get
            {
                try
                {
                    string s = System.Configuration.ConfigurationManager.AppSettings["AccesIntervalTimer"];
                    int i = 0;
                    if (int.TryParse(s, out i))
                        return i;
                }
                catch
                {
                }
                return 20000;
            }

        }
        /// <summary>
        /// The value comes from the RecordTrace key. bool.TryParse accepts only "true" or "false",
        /// in any letter case, so values such as "1" or "yes" give false.
        /// </summary>
        public static bool RecordTrameActif
        {
            get
            {
                try
                {
                    string s = System.Configuration.ConfigurationManager.AppSettings["RecordTrace"];
                    bool i = false;
                    if (bool.TryParse(s, out i))
                        return i;
                }
                catch
                {
                }
                return false;
            }

        }
        /// <summary>
        /// Returns null when AccesChaineConnectionNorvatro is not set, since no default is
        /// supplied.
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                return System.Configuration.ConfigurationManager.AppSettings["AccesChaineConnectionNorvatro"];
            }
        }

        /// <summary>
        /// Returns null when AccesServeurGCM is not set.
        /// </summary>
        public static string ServeurGCM
        {
            get
            {
                return System.Configuration.ConfigurationManager.AppSettings["AccesServeurGCM"];
            }
        }
        /// <summary>
        /// Returns false when AccesUseGCM is missing or not a boolean, as for RecordTrameActif.
        /// </summary>
        public static bool UseGCM
        {
            get
            {
                try
                {
                    string s = System.Configuration.ConfigurationManager.AppSettings["AccesUseGCM"];
                    bool i = false;
                    if (bool.TryParse(s, out i))
                        return i;
                }
                catch
                {
                }
                return false;
            }

        }
    }
}
