-- Base des billets servie aux platines de contrôle (Norverex Apps4) ; le service Acces y enregistre aussi ses accès.

-- Point de contrôle : la platine est reconnue à son adresse IP.
CREATE TABLE PointControle (
    ClePointControl INT NOT NULL PRIMARY KEY,
    Libelle VARCHAR(100) NOT NULL,
    AdresseIp VARCHAR(45) NOT NULL UNIQUE,
    IdPlatine VARCHAR(50) NULL,
    DernierContact DATETIME NULL
);

CREATE TABLE Manifestation (
    IdManifestation INT NOT NULL PRIMARY KEY,
    Libelle VARCHAR(100) NOT NULL
);

-- Manifestations contrôlées à chaque point de contrôle.
CREATE TABLE PointControleManifestation (
    ClePointControl INT NOT NULL REFERENCES PointControle (ClePointControl),
    IdManifestation INT NOT NULL REFERENCES Manifestation (IdManifestation),
    PRIMARY KEY (ClePointControl, IdManifestation)
);

-- Représentation (séance) : CleNorverex est l'IdRep des codes barres (7 chiffres au plus).
CREATE TABLE Representation (
    CleNorverex INT NOT NULL PRIMARY KEY,
    IdManifestation INT NOT NULL REFERENCES Manifestation (IdManifestation),
    LibelleSeance VARCHAR(100) NOT NULL,
    Debut DATETIME NOT NULL,
    Fin DATETIME NOT NULL,
    NbreAccesPossibles INT NOT NULL DEFAULT 1
);

CREATE TABLE Tarif (
    IdTarif INT NOT NULL PRIMARY KEY,
    CleNorverex INT NOT NULL REFERENCES Representation (CleNorverex),
    LibelleCourt VARCHAR(30) NOT NULL
);

-- Billet : vendu en ligne, ou hors ligne à une caisse (IsOffLine, IdCaisse ; code barre d'au moins 20 chiffres,
-- [2..8] IdRep, [9..13] IdCaisse, [14..19] numéro), par un agent. ModifieLe change à chaque modification (annulation, duplicata).
CREATE TABLE Billet (
    CodeBarre VARCHAR(30) NOT NULL PRIMARY KEY,
    CleNorverex INT NOT NULL REFERENCES Representation (CleNorverex),
    IdTarif INT NOT NULL REFERENCES Tarif (IdTarif),
    IsOffLine SMALLINT NOT NULL DEFAULT 0,
    IdCaisse INT NULL,
    Nom VARCHAR(50) NULL,
    Prenom VARCHAR(50) NULL,
    Placement VARCHAR(50) NULL,
    Telephone VARCHAR(20) NULL,
    Agent VARCHAR(50) NOT NULL,
    Duplicata SMALLINT NOT NULL DEFAULT 0,
    Annule SMALLINT NOT NULL DEFAULT 0,
    CreeLe DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    ModifieLe DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- Accès (compostages) enregistrés par les platines ; Annule pour un décompostage.
CREATE TABLE Acces (
    IdAcces INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    ClePointControl INT NOT NULL REFERENCES PointControle (ClePointControl),
    CodeBarre VARCHAR(30) NOT NULL,
    CleNorverex INT NULL,
    DateAcces DATETIME NOT NULL,
    Annule SMALLINT NOT NULL DEFAULT 0,
    ModifieLe DATETIME NOT NULL
);
CREATE INDEX IX_Acces_CodeBarre ON Acces (CodeBarre);
CREATE INDEX IX_Acces_ModifieLe ON Acces (ModifieLe);
