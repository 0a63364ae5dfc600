-- Tables du mappage des tests de l'objet-relationnel (ObjetRelationnel.xml), chargées par scripts/test.sh.
CREATE TABLE IF NOT EXISTS OrClient (
    OID varchar(36) NOT NULL PRIMARY KEY,
    Nom varchar(50) NOT NULL,
    Solde decimal(10,2) NULL,
    Code varchar(20) NULL DEFAULT 'NOUVEAU',
    Numero varchar(20) NULL,
    Photo blob NULL,
    Jeton varchar(36) NULL
);
CREATE TABLE IF NOT EXISTS OrCommande (
    OID varchar(36) NOT NULL PRIMARY KEY,
    Numero varchar(20) NOT NULL,
    Montant double NOT NULL,
    IdClient varchar(36) NULL
);
CREATE TABLE IF NOT EXISTS OrEtiquette (
    OID varchar(36) NOT NULL PRIMARY KEY,
    Libelle varchar(50) NOT NULL
);
CREATE TABLE IF NOT EXISTS OrClientEtiquette (
    IdClient varchar(36) NOT NULL,
    IdEtiquette varchar(36) NOT NULL,
    PRIMARY KEY (IdClient, IdEtiquette)
);
CREATE TABLE IF NOT EXISTS OrClientFavori (
    IdClient varchar(36) NOT NULL PRIMARY KEY,
    IdEtiquette varchar(36) NULL
);
CREATE TABLE IF NOT EXISTS OrVoiture (
    OID varchar(36) NOT NULL PRIMARY KEY,
    Marque varchar(50) NOT NULL,
    Portes int NOT NULL
);
CREATE TABLE IF NOT EXISTS OrVelo (
    OID varchar(36) NOT NULL PRIMARY KEY,
    Marque varchar(50) NOT NULL,
    Electrique tinyint NOT NULL
);
CREATE TABLE IF NOT EXISTS OrCompteur (
    Id int NOT NULL PRIMARY KEY,
    Libelle varchar(50) NOT NULL
);
CREATE TABLE IF NOT EXISTS OrEdition (
    Annee int NOT NULL,
    Numero int NOT NULL,
    Libelle varchar(50) NOT NULL,
    PRIMARY KEY (Annee, Numero)
);
