-- What Norvatro reads in every database it opens (MariaDB, in the plainest form):
-- UTILISATEUR, whose OIDs tell ObjectContext.Initialize the OID layout (CUtilTypeOID), and GETDATE(),
-- which Norvatro's T-SQL driver writes in the audit stamps (CreeLe, ModifieLe).
CREATE TABLE UTILISATEUR (
    OID varchar(36) NOT NULL PRIMARY KEY,
    Nom varchar(50) NOT NULL
);
INSERT INTO UTILISATEUR VALUES ('6a0d27c4-1f3e-4b8a-9c5d-2e7f40b1a001', 'Norvatro');

CREATE FUNCTION GETDATE() RETURNS datetime NOT DETERMINISTIC RETURN NOW();
