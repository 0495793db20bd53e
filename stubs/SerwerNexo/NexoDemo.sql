-- Schema and demo data of the ERP database Nexo_Demo, for the stand-in of the ERP's SQL Server (a TDS
-- server on 127.0.0.1 over SQLite). SQLite dialect. Tables of schemas dbo and ModelDanychContainer are
-- plain SQLite tables. The declared types are the T-SQL ones; the server reports them to clients.
-- Dates are text 'yyyy-MM-dd HH:mm:ss', guids upper-case text. Demo month: March 2026.

CREATE TABLE Uzytkownicy (
    Id uniqueidentifier COLLATE NOCASE NOT NULL PRIMARY KEY,
    Login nvarchar(50) COLLATE NOCASE NOT NULL,
    Nazwa nvarchar(100) COLLATE NOCASE NOT NULL,
    Ukryty bit NOT NULL DEFAULT 0,
    IsInRecycleBin bit NOT NULL DEFAULT 0,
    HasloSkrot nvarchar(64) NULL);  -- lowercase hex SHA-256 of the password (UTF-8), NULL = no password

CREATE TABLE Osoby (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nazwisko nvarchar(100) COLLATE NOCASE NULL, Imie nvarchar(100) COLLATE NOCASE NULL);
CREATE TABLE Pracownicy (Id INTEGER PRIMARY KEY AUTOINCREMENT, Osoba_Id int NOT NULL);

-- Custom fields of employees: IdRcp (int) and KodRcp (text) can hold the time-clock id; DataBadania cannot.
CREATE TABLE Pracownicy_PolaWlasnePracownik_Adv2 (
    Id int NOT NULL PRIMARY KEY,
    TimeStamp timestamp NULL,
    IdRcp int NULL,
    KodRcp nvarchar(20) COLLATE NOCASE NULL,
    DataBadania datetime NULL);

-- Typ: 1 employment contract, 2 civil contract.
CREATE TABLE UmowyPracownicze (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Pracownik_Id int NOT NULL,
    Typ tinyint NOT NULL,
    Sygnatura_PelnaSygnatura nvarchar(50) COLLATE NOCASE NULL,
    PierwszyDzienObowiazywania datetime NOT NULL,
    OstatniDzienObowiazywania datetime NULL);

-- TypSzczegolowosciKalendarza: 1 detailed (days and hours), 0 aggregated.
CREATE TABLE Kalendarze (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nazwa nvarchar(100) COLLATE NOCASE NOT NULL, TypSzczegolowosciKalendarza tinyint NOT NULL);
CREATE TABLE KalendarzeWUmowiePracowniczej (
    Id INTEGER PRIMARY KEY AUTOINCREMENT, UmowaPracownicza_Id int NOT NULL, Kalendarz_Id int NOT NULL, DataOd datetime NOT NULL, Lp int NOT NULL);
-- TypDnia: 0 working, 1 off, 2 holiday.
CREATE TABLE DniKalendarza (Id INTEGER PRIMARY KEY AUTOINCREMENT, Kalendarz_Id int NOT NULL, Data datetime NOT NULL, TypDnia tinyint NOT NULL);
-- Poczatek/Koniec: ticks from 00:00 of the day; TypOkresu: 0 same day, 1 end on next day, 2 both on next day.
CREATE TABLE GodzinyDniaKalendarza (
    Id INTEGER PRIMARY KEY AUTOINCREMENT, DzienKalendarza_Id int NOT NULL, Poczatek bigint NOT NULL, Koniec bigint NOT NULL, TypOkresu tinyint NOT NULL);

CREATE TABLE JednostkiOrganizacyjneGr (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nazwa nvarchar(100) COLLATE NOCASE NOT NULL);
CREATE TABLE StanowiskaWUmowiePracowniczej (
    Id INTEGER PRIMARY KEY AUTOINCREMENT, UmowaPracownicza_Id int NOT NULL, JednostkaOrganizacyjna_Id int NOT NULL, DataOd datetime NOT NULL, LP int NOT NULL);

CREATE TABLE NaglowkiEncji (Id INTEGER PRIMARY KEY AUTOINCREMENT, UtworzonoOperatorId uniqueidentifier COLLATE NOCASE NULL, Utworzono datetime NULL);
-- Typ: 1 hours worked, 2 absence. DokumentRozliczajacy_Id set = settled by payroll.
CREATE TABLE ZapisyWECP (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Typ tinyint NOT NULL,
    Pracownik_Id int NOT NULL,
    Okres_DataPoczatkowa datetime NOT NULL,
    Okres_DataKoncowa datetime NOT NULL,
    DokumentRozliczajacy_Id int NULL,
    Opis nvarchar(-1) COLLATE NOCASE NULL,
    Naglowek_Id int NULL);
-- TypGodzin: 0 day, 1 night.
CREATE TABLE SzczegolyZapisuWECP (
    Id INTEGER PRIMARY KEY AUTOINCREMENT, ZapisWECP_Id int NOT NULL, Poczatek bigint NOT NULL, Koniec bigint NOT NULL, TypOkresu tinyint NOT NULL, TypGodzin tinyint NOT NULL);
CREATE TABLE TypyAbsencji (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nazwa nvarchar(100) COLLATE NOCASE NOT NULL);
CREATE TABLE Absencje (Id INTEGER PRIMARY KEY AUTOINCREMENT, ZapisWECP_Id int NOT NULL, Typ_Id int NOT NULL);
-- Monthly time cards; Miesiac = first day of the month; the month's figures as the SDK stand-in computes them.
CREATE TABLE SumaryczneECP (
    Id INTEGER PRIMARY KEY AUTOINCREMENT, UmowaPracownicza_Id int NOT NULL, Miesiac datetime NOT NULL, BylaEdytowana bit NOT NULL DEFAULT 0, Naglowek_Id int NULL,
    DniPrzepracowane int NOT NULL DEFAULT 0, MinutyPrzepracowane int NOT NULL DEFAULT 0, MinutyDoPrzepracowania int NOT NULL DEFAULT 0,
    MinutyNadliczbowe50 int NOT NULL DEFAULT 0, MinutyNadliczbowe100 int NOT NULL DEFAULT 0, MinutyNocne int NOT NULL DEFAULT 0,
    MinutyDoPotracenia int NOT NULL DEFAULT 0, DniAbsencji int NOT NULL DEFAULT 0);

CREATE TABLE Podmioty (Id INTEGER PRIMARY KEY AUTOINCREMENT, Nazwa nvarchar(200) COLLATE NOCASE NOT NULL, NIP nvarchar(20) COLLATE NOCASE NULL);
-- MojaFirma_FormaPrawna set = the database owner's own company.
CREATE TABLE Firmy (Id INTEGER PRIMARY KEY AUTOINCREMENT, Firma_Podmiot_Id int NOT NULL, MojaFirma_FormaPrawna int NULL);

-- Operators: ADMIN without a password, KADRY with password 'kadry', one hidden, one deleted.
INSERT INTO Uzytkownicy (Id, Login, Nazwa, Ukryty, IsInRecycleBin, HasloSkrot) VALUES
    ('11111111-1111-1111-1111-111111111111', 'ADMIN', 'Administrator', 0, 0, NULL),
    ('22222222-2222-2222-2222-222222222222', 'KADRY', 'Kadry i Place', 0, 0, 'a0f02a9c05574be8e7e39f17d5439715f1d7a0e0304cb6a256cefd4d2ba9d5e8'),
    ('33333333-3333-3333-3333-333333333333', 'SYSTEM', 'Konto systemowe', 1, 0, NULL),
    ('44444444-4444-4444-4444-444444444444', 'BYLY', 'Byly Operator', 0, 1, NULL);

INSERT INTO Osoby (Id, Nazwisko, Imie) VALUES
    (11, 'Kowalski', 'Jan'), (12, 'Nowak', 'Anna'), (13, 'Wisniewska', 'Maria'), (14, 'Wojcik', 'Piotr'),
    (15, 'Kaminski', 'Tomasz'), (16, 'Lewandowska', 'Ewa'), (17, 'Zielinski', 'Adam');
INSERT INTO Pracownicy (Id, Osoba_Id) VALUES (1, 11), (2, 12), (3, 13), (4, 14), (5, 15), (6, 16), (7, 17);
INSERT INTO Pracownicy_PolaWlasnePracownik_Adv2 (Id, IdRcp, KodRcp, DataBadania) VALUES
    (1, 1, 'A001', '2025-05-10 00:00:00'), (2, 2, 'A002', NULL), (3, 3, NULL, NULL), (4, 4, '0004', '2024-11-02 00:00:00'),
    (5, 5, NULL, NULL), (6, 6, 'B006', NULL), (7, NULL, NULL, NULL);

INSERT INTO UmowyPracownicze (Id, Pracownik_Id, Typ, Sygnatura_PelnaSygnatura, PierwszyDzienObowiazywania, OstatniDzienObowiazywania) VALUES
    (1, 1, 1, 'UP/1/2024', '2024-01-01 00:00:00', NULL),
    (2, 2, 1, 'UP/2/2025', '2025-03-01 00:00:00', NULL),
    (3, 3, 1, 'UP/3/2023', '2023-06-01 00:00:00', '2026-03-15 00:00:00'),
    (4, 4, 1, 'UP/4/2026', '2026-01-01 00:00:00', NULL),
    (5, 5, 2, 'UZ/5/2026', '2026-02-01 00:00:00', '2026-06-30 00:00:00'),
    (6, 6, 1, 'UP/6/2022', '2022-09-01 00:00:00', NULL),
    (7, 7, 1, 'UP/7/2021', '2021-01-01 00:00:00', NULL),
    (8, 1, 1, 'UP/8/2020', '2020-01-01 00:00:00', '2023-12-31 00:00:00');

INSERT INTO Kalendarze (Id, Nazwa, TypSzczegolowosciKalendarza) VALUES
    (1, 'Jednozmianowy 8-16', 1), (2, 'Nocny 22-6', 1), (3, 'Zbiorczy podstawowy', 0);
INSERT INTO KalendarzeWUmowiePracowniczej (UmowaPracownicza_Id, Kalendarz_Id, DataOd, Lp) VALUES
    (1, 1, '2024-01-01 00:00:00', 1), (2, 1, '2025-03-01 00:00:00', 1), (2, 2, '2026-03-01 00:00:00', 2),
    (3, 1, '2023-06-01 00:00:00', 1), (4, 1, '2026-01-01 00:00:00', 1), (5, 1, '2026-02-01 00:00:00', 1),
    (6, 3, '2022-09-01 00:00:00', 1), (7, 1, '2021-01-01 00:00:00', 1), (8, 1, '2020-01-01 00:00:00', 1);

-- Every day of 2026 for each detailed calendar: weekends off, Polish public holidays of 2026 as holidays.
WITH RECURSIVE d(x) AS (SELECT '2026-01-01' UNION ALL SELECT date(x, '+1 day') FROM d WHERE x < '2026-12-31')
INSERT INTO DniKalendarza (Kalendarz_Id, Data, TypDnia)
SELECT k.Id, d.x || ' 00:00:00',
       CASE WHEN d.x IN ('2026-01-01', '2026-01-06', '2026-04-05', '2026-04-06', '2026-05-01', '2026-05-03', '2026-05-24',
                         '2026-06-04', '2026-08-15', '2026-11-01', '2026-11-11', '2026-12-24', '2026-12-25', '2026-12-26') THEN 2
            WHEN strftime('%w', d.x) IN ('0', '6') THEN 1 ELSE 0 END
FROM Kalendarze k, d WHERE k.TypSzczegolowosciKalendarza = 1 ORDER BY k.Id, d.x;

-- Working days: calendar 1 from 08:00 to 16:00, calendar 2 from 22:00 to 06:00 of the next day.
INSERT INTO GodzinyDniaKalendarza (DzienKalendarza_Id, Poczatek, Koniec, TypOkresu)
SELECT Id, CASE Kalendarz_Id WHEN 1 THEN 288000000000 ELSE 792000000000 END,
       CASE Kalendarz_Id WHEN 1 THEN 576000000000 ELSE 216000000000 END, CASE Kalendarz_Id WHEN 1 THEN 0 ELSE 1 END
FROM DniKalendarza WHERE TypDnia = 0 ORDER BY Id;

INSERT INTO JednostkiOrganizacyjneGr (Id, Nazwa) VALUES (1, 'Produkcja'), (2, 'Magazyn'), (3, 'Biuro'), (4, 'Serwis');
INSERT INTO StanowiskaWUmowiePracowniczej (UmowaPracownicza_Id, JednostkaOrganizacyjna_Id, DataOd, LP) VALUES
    (1, 1, '2024-01-01 00:00:00', 1), (2, 1, '2025-03-01 00:00:00', 1), (2, 2, '2026-03-10 00:00:00', 2),
    (3, 2, '2023-06-01 00:00:00', 1), (4, 3, '2026-01-01 00:00:00', 1), (5, 1, '2026-02-01 00:00:00', 1),
    (6, 3, '2022-09-01 00:00:00', 1), (7, 2, '2021-01-01 00:00:00', 1), (8, 1, '2020-01-01 00:00:00', 1);

INSERT INTO TypyAbsencji (Id, Nazwa) VALUES (1, 'Urlop wypoczynkowy'), (2, 'Zwolnienie lekarskie'), (3, 'Urlop na zadanie');

-- Time records of March 2026: 1 manual hours (ADMIN), 2 imported hours (ADMIN), 3 imported hours settled by
-- payroll, 4 an absence (KADRY), 5 night hours (KADRY).
INSERT INTO NaglowkiEncji (Id, UtworzonoOperatorId, Utworzono) VALUES
    (1, '11111111-1111-1111-1111-111111111111', '2026-03-02 17:00:00'),
    (2, '11111111-1111-1111-1111-111111111111', '2026-03-04 07:30:00'),
    (3, '11111111-1111-1111-1111-111111111111', '2026-03-04 07:30:00'),
    (4, '22222222-2222-2222-2222-222222222222', '2026-03-03 09:00:00'),
    (5, '22222222-2222-2222-2222-222222222222', '2026-03-03 09:05:00');
INSERT INTO ZapisyWECP (Id, Typ, Pracownik_Id, Okres_DataPoczatkowa, Okres_DataKoncowa, DokumentRozliczajacy_Id, Opis, Naglowek_Id) VALUES
    (1, 1, 1, '2026-03-02 00:00:00', '2026-03-02 00:00:00', NULL, NULL, 1),
    (2, 1, 1, '2026-03-03 00:00:00', '2026-03-03 00:00:00', NULL, '[Import RCP] demo.csv, linia 3', 2),
    (3, 1, 4, '2026-03-02 00:00:00', '2026-03-02 00:00:00', 901, '[Import RCP] demo.csv, linia 7', 3),
    (4, 2, 2, '2026-03-04 00:00:00', '2026-03-06 00:00:00', NULL, NULL, 4),
    (5, 1, 2, '2026-03-02 00:00:00', '2026-03-02 00:00:00', NULL, NULL, 5);
INSERT INTO SzczegolyZapisuWECP (ZapisWECP_Id, Poczatek, Koniec, TypOkresu, TypGodzin) VALUES
    (1, 288000000000, 576000000000, 0, 0),
    (2, 288000000000, 594000000000, 0, 0),
    (3, 288000000000, 576000000000, 0, 0),
    (5, 792000000000, 216000000000, 1, 1);
INSERT INTO Absencje (ZapisWECP_Id, Typ_Id) VALUES (4, 1);

INSERT INTO Podmioty (Id, Nazwa, NIP) VALUES (1, 'Kontrahent Testowy', '999-000-11-22'), (2, 'Firma Demo Sp. z o.o.', 'PL 525-000-12-34');
INSERT INTO Firmy (Id, Firma_Podmiot_Id, MojaFirma_FormaPrawna) VALUES (1, 1, NULL), (2, 2, 3);
