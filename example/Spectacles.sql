-- Tables of the example's mapping (Spectacles.xml), loaded by scripts/example.sh.
CREATE TABLE IF NOT EXISTS Salle (
    OID varchar(36) NOT NULL PRIMARY KEY,
    Nom varchar(50) NOT NULL,
    Ville varchar(50) NULL,
    CreePar varchar(50) NULL,
    CreeLe datetime NULL,
    ModifiePar varchar(50) NULL,
    ModifieLe datetime NULL
);
CREATE TABLE IF NOT EXISTS Spectacle (
    OID varchar(36) NOT NULL PRIMARY KEY,
    Titre varchar(50) NOT NULL,
    Places int NOT NULL,
    IdSalle varchar(36) NULL,
    CreePar varchar(50) NULL,
    CreeLe datetime NULL,
    ModifiePar varchar(50) NULL,
    ModifieLe datetime NULL
);
