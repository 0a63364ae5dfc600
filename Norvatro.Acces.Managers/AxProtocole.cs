/*
 * Declares the vocabulary of a text protocol used with AX500-type readers: codes for display
 * messages, refusal reasons, commands, reader states, sounds and diode modes, plus the property
 * names and string values that go into a message. A property is written name=value, and properties
 * are separated by ';', for example cMode=C;ucSound=1. The file holds only declarations. No code
 * here builds or parses a message.
 */
using System;
using System.Net.Sockets;

namespace Norvatro.Acces.Managers
{
    /// <summary>
    /// The values are implicit and follow declaration order, 0 to 3, so inserting a member shifts
    /// every value after it.
    /// </summary>
    public enum AccesCodesMessage
    {
        EnVerification = 0,
        Bienvenue,
        PassageAutorise,
        PassageRefuse,
    }

    /// <summary>
    /// The values are explicit and not contiguous: 22 and 23 are skipped before
    /// PointControleDesactive = 24, and the last two jump to 99 and 101. A member added after
    /// PlanningAccessInvalide without a value would take 22.
    /// </summary>
    public enum AccesCodesErreur
    {
        NoError = 0,
        MoreEntriesWantedThanEntriesOnTicket = 1,
        SpaceNotAllowed = 2,
        InvalidBarCode = 3,
        NoMoreEntriesAllowed = 4,
        UnknownIp = 5,
        Perime = 6,
        UnknownControlPoint = 7,
        HoraireInvalide = 8,
        IntervalleNonRespecte = 9,
        MauvaisNumero = 10,
        CommandeNonPayee = 11,
        BilletDuplique = 12,
        CodeManifestationInconnu = 13,
        CodeTarifInconnu = 14,
        ManifestationInvalide = 15,
        PorteErronee = 16,
        AucunDepartOuvert = 17,
        ErreurProgrammationGrilleVente = 18,
        PlanningAccessInexistant = 19,
        PlanningAccessNonActif = 20,
        PlanningAccessInvalide = 21,
        PointControleDesactive = 24,

        /// <summary>
        /// These two sit outside the 0–24 range used by the ticket and planning checks above.
        /// </summary>
        TempsPassageEcoule = 99,
        Exception = 101
    }

    /// <summary>
    /// These numbers are not the CMD_ wire strings: Fermer is 2 and Ouvrir is 3 here, while
    /// CMD_KEEPCLOSED is "0", CMD_OPEN is "1" and CMD_DISPlAY is "2".
    /// </summary>
    public enum AxCommandes
    {
        Afficher = 0,
        Ack = 1,
        Fermer = 2,
        Ouvrir = 3
    }

    public enum AxStates
    {
        Welcome = 0,
        Checking = 1,
        Refused = 2,
        Granted = 3
    }

    /// <summary>
    /// The implicit values 0 to 3, in this order, are the same numbers as the strings SOUND_OFF to
    /// SOUND_ALARME.
    /// </summary>
    public enum AxTypeSons
    {
        Aucun,
        Valide,
        Invalide,
        Alarme
    }

    /// <summary>
    /// Numbering starts at 1, so default(AxCouleursDiodes), which is 0, names no colour.
    /// </summary>
    public enum AxCouleursDiodes
    {
        Rouge = 1,
        Verte = 2,
        Jaune = 3
    }

    /// <summary>
    /// ClignotementLent is 2 here while CST_CLIGNOTEMENT_LENT is "3", so these enum numbers are not
    /// the blink values sent as ucLight properties.
    /// </summary>
    public enum AxDiodesClignotement
    {
        Off = 0,
        Fixe = 1,
        ClignotementLent = 2
    }

    // constantes du transport
    public struct AxProtocole
    {
        // port utilisé par le protocole IP
        public const int port = 19004;
        #region Délimiteurs
        /// <summary>
        /// DELIMITEUR_PROPRIETE ends each name=value pair, and DELIMITEUR_PROPRIETE_VALEUR sits
        /// between a name and its value.
        /// </summary>
        public const char DELIMITEUR_PROPRIETE = ';';
        public const char DELIMITEUR_PROPRIETE_VALEUR = '=';
        #endregion
        #region Propriétés
        public const string nMsgCnt = "nMsgCnt";
        public const string dwBatchID = "dwBatchID";
        public const string nRepCnt = "nRepCnt";
        public const string wCounter = "wCounter";
        public const string nSide = "nSide";
        public const string nReader = "nReader";
        public const string nEntry = "nEntry";
        public const string cMode = "cMode";
        public const string nEventType = "nEventType";
        public const string nDTType = "nDTType";
        public const string nTSOperation = "nTSOperation";
        public const string szDisplayTxt1 = "szDisplayTxt1";
        public const string szDisplayTxt2 = "szDisplayTxt2";
        public const string szDisplayTxt3 = "szDisplayTxt3";
        public const string szIPAdr = "szIPAdr";
        public const string szOEMData = "szOEMData";

        /// <summary>
        /// message provenant du lecteur
        /// </summary>
        public const string nAck = "nAck";
        /// <summary>
        /// taille du bloc de données
        /// </summary>
        public const string wDataNumb = "wDataNumb";
        #endregion
        #region Valeurs de propriétés
        /// <summary>
        /// cMode carries one of these two letters. "A" marks an acknowledgement and "C" marks a
        /// command.
        /// </summary>
        public const string cModeAck = "A";
        public const string cModeCommand = "C";
        /// <summary>
        /// ucSound is a property name placed among the values. The value it carries is one of the
        /// SOUND_ strings below.
        /// </summary>
        public const string ucSound = "ucSound";
        #region Sons
        public const string SOUND_OFF = "0";
        public const string SOUND_VALIDE = "1";
        public const string SOUND_NON_VALIDE = "2";
        public const string SOUND_ALARME = "3";
        #endregion
        /// <summary>
        /// These are property names, one per diode colour. Each one carries one of the CST_ témoin
        /// values below, from "0" for off to "4".
        /// </summary>
        public const string ucLightGreen = "ucLightGreen";
        public const string ucLightRed = "ucLightRed";
        public const string ucLightYellow = "ucLightYellow";

        // constantes témoins
        public const string CST_TEMOIN_OFF = "0";
        public const string CST_TEMOIN_ON = "1";
        public const string CST_CLIGNOTEMENT_RAPIDE = "2";
        public const string CST_CLIGNOTEMENT_LENT = "3";
        public const string CST_CLIGNOTEMENT_LENT_180 = "4";

        // constantes ack:
        /* acquittements prend l'une des valeurs suivantes :
        CST_ACKNOWLEDGED = réussite.
        CST_NOT_ACKNOWLEDGED = échec.
        */
        public const string CST_ACKNOWLEDGED = "1";
        public const string CST_NOT_ACKNOWLEDGED = "0";


        // constantes tsd:
        /* ts_track prend l'une des valeurs suivantes :
        Piste gauche 
        */
        public const string CST_LEFT_TRACK = "L";
        /*
        Piste droite 
        */
        public const string CST_RIGHT_TRACK = "R";

        // constantes tsc:
        /* ts_cmd prend l'une des valeurs suivantes :
        Ordre de fermeture du tourniquet
        */
        public const string CMD_KEEPCLOSED = "0";
        /*
        ordre d'ouverture du tourniquet
        */
        public const string CMD_OPEN = "1";
        /*
        affichage sur rideau d'informations
        */
        public const string CMD_DISPlAY = "2";
        /*
        effacement sur rideau d'informations
        */
        public const string CMD_RESETDISPLAY = "3";

        // constantes tse:
        /* reason of transaction
        evenement=1 lecture ticket = ENTREE OK
        evenement=9 forcage libre entree
        evenement=10 forcage libre sortie
        evenement=40 sortie tourniquet OK
        evenement=30, 31 sortie libre
        evenement=41 sortie controlee OK
        evenement=101 donnees offline
        */
        public const string EVT_TICKET_LU = "1";
        public const string EVT_ENTREE_FORCEE = "9";
        public const string EVT_SORTIE_FORCEE = "10";
        public const string EVT_FRANCHISSEMENT_TOURNIQUET = "40";
        public const string EVT_SORTIE_LIBRE = "30";
        public const string EVT_SORTIE_CONTROLEE = "41";
        public const string EVT_SORTIE_LIBRE_31 = "31";
        public const string EVT_DONNEES_OFFLINE = "101";
        #endregion
    }
}
