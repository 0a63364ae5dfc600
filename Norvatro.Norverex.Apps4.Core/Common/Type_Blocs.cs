namespace Common
{
    /// <summary>
    /// Constantes des types de bloc du fichier jour pour 
    /// controler la taille restante libre dans le buffer
    /// </summary>
    public enum Type_Bloc
    {
        /// <summary>
        /// ENTETE is 0, so a default Type_Bloc equals ENTETE. Each later member takes the next
        /// value in declaration order, so inserting or reordering members renumbers everything
        /// after it.
        /// </summary>
        ENTETE = 0,

        EFFACEMENT,

        ID_REPRESENTATIONS,

        INDEX_REPRESENTATIONS,

        EVENEMENTS,

        INDEX_EVENEMENTS,

        DATE_REPRESENTATIONS,

        LABEL_TARIFS,

        ID_TARIFS,

        NOM_EDITEURS,

        ID_AGENTS,

        LABEL_PRENON,

        INDEX_PRENOM,

        LABEL_NOMS,

        INDEX_NOMS,

        LABEL_PHONE,

        INDEX_PHONE,

        LABEL_PLACES,

        INDEX_PLACES,

        BILLETS,

        INDEX_NOMIDX,

        INDEX_BARIDX,

        HISTORY,

        INDEX_HISTORY,

        /// <summary>
        /// INC_ members are numbered after the base blocks rather than next to them. For example,
        /// INC_EVENEMENTS is 24 while EVENEMENTS is 4.
        /// </summary>
        INC_EVENEMENTS,

        INC_DATES,

        INC_ID_REPRESENTATION,

        INC_LABEL_TARIFS,

        INC_TARIFS,

        INC_EDITEURS,

        INC_AGENT,

        INC_PRENOMS,

        INC_NOMS,

        INC_PHONES,

        INC_PLACES,

        INC_BILLETS,

        INC_INDEX_NOMS,

        INC_BARIDX,

        INC_MODIFICATIONS,

        INC_BILLETS_MODIFIES,

        INC_INDEX_BILLETS_MODIFIES,

        COMPTE_BILLETS,

        INC_COMPTE_BILLETS,

        /// <summary>
        ///    New Type_Bloc for 'Pivoter les donnees Diagonale'
        /// </summary>
        BILLETS_MODE_DEGRADE,

        /// <summary>
        ///    New Type_Bloc for 'Pivoter les donnees Diagonale'
        /// </summary>
        ID_REPRESENTATION_CAISSE,

        /// <summary>
        ///    New Type_Bloc for 'Pivoter les donnees Diagonale'
        /// </summary>
        INC_BILLETS_MODE_DEGRADE,

        /// <summary>
        ///    New Type_Bloc for 'Pivoter les donnees Diagonale'
        /// </summary>
        INC_ID_REPRESENTATION_CAISSE,

        /// <summary>
        ///    New Type_Bloc for 'Pivoter les donnees Diagonale'
        /// </summary>
        ID_CAISSE,

        /// <summary>
        ///    New Type_Bloc for 'Pivoter les donnees Diagonale'
        /// </summary>
        INC_ID_CAISSE,
    }
}
