-- Tables of the Norvatro tests' mapping (NvMapping.xml), loaded by scripts/test.sh.
CREATE TABLE NvClient (
    OID varchar(36) NOT NULL PRIMARY KEY,
    Nom varchar(50) NOT NULL,
    Ville varchar(50) NULL,
    CreePar varchar(50) NULL,
    CreeLe datetime NULL,
    ModifiePar varchar(50) NULL,
    ModifieLe datetime NULL
);
CREATE TABLE NvHistorique (
    OID varchar(36) NOT NULL PRIMARY KEY,
    Cle int NOT NULL,
    Action int NOT NULL,
    NomTable varchar(50) NOT NULL,
    ModifiePar varchar(50) NULL,
    ModifieLe datetime NULL
);
CREATE TABLE NvTables (
    OID varchar(36) NOT NULL PRIMARY KEY,
    ClassId int NOT NULL,
    Class varchar(50) NOT NULL,
    Prefix varchar(10) NOT NULL
);
INSERT INTO NvHistorique VALUES ('00000000-0000-0000-0001-000000000902', 7, 2, 'NvClient', 'historien', '2026-01-02 03:04:05');
INSERT INTO NvTables VALUES ('00000000-0000-0000-0001-000000000903', 901, 'NvClient', 'NVC');
CREATE TABLE NvNote (
    OID varchar(36) NOT NULL PRIMARY KEY,
    Texte varchar(50) NOT NULL
);
INSERT INTO NvNote VALUES ('00000000-0000-0000-0001-000000000904', 'Note du fichier');
CREATE TABLE NvNumero (
    Id int NOT NULL PRIMARY KEY,
    Libelle varchar(50) NOT NULL
);
INSERT INTO NvNumero VALUES (41, 'existant');
