-- Base des billets servie aux platines de contrôle (Norverex Apps4) ; le service Acces y enregistre aussi ses accès.

-- Point de contrôle : la platine est reconnue à son adresse IP ; pour le service Acces, Type (TypesPointControle :
-- 1 AX500, 2 PMR, 3 platine, 4 compteur IR Quantaflow, 5 DILAX), Cote (côté L ou R du tourniquet AX500 à cette adresse),
-- sens contrôlé (entrée, sortie, aucun : passage libre), ouverture d'un billet groupe (une seule ouverture pour tout
-- le groupe, ou une par personne ; secondes par personne), Data (état du pilote) et compteurs d'entrées et de sorties.
CREATE TABLE PointControle (
    ClePointControl INT NOT NULL PRIMARY KEY,
    Libelle VARCHAR(100) NOT NULL,
    AdresseIp VARCHAR(45) NOT NULL,
    IdPlatine VARCHAR(50) NULL,
    DernierContact DATETIME NULL,
    Type INT NOT NULL DEFAULT 3,
    Cote VARCHAR(1) NOT NULL DEFAULT '',
    IsEntree SMALLINT NOT NULL DEFAULT 1,
    IsSortie SMALLINT NOT NULL DEFAULT 0,
    OuvertureUnique SMALLINT NOT NULL DEFAULT 0,
    SecondesParPersonne INT NOT NULL DEFAULT 5,
    Data VARCHAR(500) NULL,
    NbEntrees INT NOT NULL DEFAULT 0,
    NbSorties INT NOT NULL DEFAULT 0,
    UNIQUE (AdresseIp, Cote)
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
-- CodeBarreGroupe : code barre du billet groupe qui ouvre le tourniquet pour ce billet et les autres places du groupe.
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
    CodeBarreGroupe VARCHAR(30) NULL,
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
CREATE INDEX IX_Billet_CodeBarreGroupe ON Billet (CodeBarreGroupe);
