-- Tables des domaines de test de tests/Object (ObjetLivres.xml, ObjetGenere.xml, ObjetCles.xml), chargées par scripts/test.sh.
CREATE TABLE ObjetAuteur (OID varchar(36) NOT NULL PRIMARY KEY, Nom varchar(50) NULL);
CREATE TABLE ObjetLivre (OID varchar(36) NOT NULL PRIMARY KEY, Titre varchar(50) NULL, NbPages int NULL, IdAuteur varchar(36) NULL);
CREATE TABLE ObjetTheme (IdTheme int NOT NULL PRIMARY KEY, Libelle varchar(50) NULL);
CREATE TABLE ObjetLivreTheme (IdLivre varchar(36) NOT NULL, IdTheme int NOT NULL, PRIMARY KEY (IdLivre, IdTheme));
CREATE TABLE ObjetClient (OID varchar(36) NOT NULL PRIMARY KEY, Nom varchar(50) NULL, Age int NULL);
CREATE TABLE ObjetCommandeWeb (OID varchar(36) NOT NULL PRIMARY KEY, Montant decimal(10,2) NULL, IdClient varchar(36) NULL, Adresse varchar(50) NULL);
CREATE TABLE ObjetCommandeMagasin (OID varchar(36) NOT NULL PRIMARY KEY, Montant decimal(10,2) NULL, IdClient varchar(36) NULL, Magasin varchar(50) NULL);
CREATE TABLE ObjetVoiture (Id int NOT NULL PRIMARY KEY, Places int NULL);
CREATE TABLE ObjetCamion (Id int NOT NULL PRIMARY KEY, Charge int NULL);
CREATE TABLE ObjetCarre (Code int NOT NULL PRIMARY KEY, Cote int NULL);
CREATE TABLE ObjetRond (Code int NOT NULL PRIMARY KEY, Rayon int NULL);
