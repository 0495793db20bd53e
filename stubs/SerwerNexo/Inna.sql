-- Second database of the stand-in of the ERP's SQL Server (a TDS server on 127.0.0.1 over SQLite):
-- not an ERP database (no ModelDanychContainer tables), so the program's database list leaves it out.
CREATE TABLE Notatki (Id INTEGER PRIMARY KEY AUTOINCREMENT, Tresc nvarchar(200) COLLATE NOCASE NOT NULL);
INSERT INTO Notatki (Tresc) VALUES ('Baza innego programu');
