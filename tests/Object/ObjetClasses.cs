using System.Collections;

namespace Backend.Tests.Object
{
    /// <summary>
    /// Auteur (table ObjetAuteur) des livres du domaine de test ObjetLivres.xml.
    /// </summary>
    public abstract class ObjetAuteur
    {
        public abstract string Nom { get; set; }
        /// <summary>
        /// Has no setter. It is the inverse of ObjetLivre.Auteur, and queries on it join on
        /// ObjetLivre.IdAuteur = ObjetAuteur.OID.
        /// </summary>
        public abstract IList Livres { get; }
    }

    /// <summary>
    /// Livre (table ObjetLivre) écrit par un auteur (clé étrangère IdAuteur), classé dans des thèmes (table de liens ObjetLivreTheme).
    /// </summary>
    public abstract class ObjetLivre
    {
        public abstract string Titre { get; set; }
        public abstract int Pages { get; set; }
        public abstract ObjetAuteur Auteur { get; set; }
        /// <summary>
        /// Is stored in the link table ObjetLivreTheme. Updates change it only with += or -=; a
        /// plain = is rejected.
        /// </summary>
        public abstract IList Themes { get; }
    }

    /// <summary>
    /// Thème (table ObjetTheme, clé IdTheme donnée par l'application).
    /// </summary>
    public abstract class ObjetTheme
    {
        /// <summary>
        /// Inserts must supply this value themselves.
        /// </summary>
        public abstract int IdTheme { get; set; }
        public abstract string Libelle { get; set; }
    }
}
