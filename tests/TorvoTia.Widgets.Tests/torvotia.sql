-- Stand-in script (SQLite) of a small TorvoTia database for the tests.
CREATE TABLE StandIn_Logins(Name TEXT PRIMARY KEY, Password TEXT NOT NULL, IsSysadmin INT NOT NULL, IsDbOwner INT NOT NULL);
CREATE TABLE StandIn_Grants(Login TEXT NOT NULL, TableName TEXT NOT NULL, ColumnName TEXT);
INSERT INTO StandIn_Logins VALUES ('sa', 'Str0ng!Pass', 1, 0), ('reader', 'Read3r!Pass', 0, 0), ('guest', 'Gu3st!Pass', 0, 0);
INSERT INTO StandIn_Grants VALUES ('reader', '_STClasses', NULL), ('reader', '_STAttributes', 'ID'), ('reader', '_STAttributes', 'Name'),
    ('reader', '_STAttributes', 'ClassID'), ('reader', '_STAttributes', 'RefClassID'), ('reader', '_STAttributes', 'Type'), ('reader', '_STAttributes', 'IsDeleted');

CREATE TABLE _STClasses(ClassesID int PRIMARY KEY, ClassesName nvarchar(256), ClassesBaseID int);
INSERT INTO _STClasses VALUES (1, 'Документ', NULL), (20, 'Заказ', 1), (21, 'Строка заказа', NULL),
    (10, 'Сотрудник', NULL), (11, 'Подразделение', NULL), (12, 'Должность', NULL), (13, 'Фирма', NULL);

CREATE TABLE _STAttributes(ID int PRIMARY KEY, Name nvarchar(256), ClassID int, RefClassID int, Type int, ShowInReferences bit, Settings nvarchar, IsDeleted bit);
INSERT INTO _STAttributes VALUES
    (1001, 'Номер', 1, NULL, 1, 0, '', 0),
    (2001, 'Сумма', 20, NULL, 2, 0, '', 0),
    (2002, 'Автор', 20, 10, 5, 0, '', 0),
    (2003, 'Сумма с НДС', 20, NULL, 14, 0, 'ResultType=2;Algorithm=2200210443043C043C043004220020002A00200031002E003200;IsUnicode=1', 0),
    (2004, 'Удалённый', 20, NULL, 1, 0, '', 1),
    (2101, 'Заказ', 21, 20, 5, 0, '', 0),
    (2102, 'Количество', 21, NULL, 2, 0, '', 0),
    (101, 'ФИО', 10, NULL, 1, 1, '', 0),
    (111, 'Название', 11, NULL, 1, 1, '', 0),
    (112, 'Руководитель', 11, 10, 5, 0, '', 0),
    (113, 'Фирма', 11, 13, 5, 0, '', 0),
    (121, 'Сотрудник', 12, 10, 5, 0, '', 0),
    (122, 'Подразделение', 12, 11, 5, 0, '', 0),
    (131, 'Название', 13, NULL, 1, 1, '', 0),
    (132, 'Директор', 13, 10, 5, 0, '', 0);

CREATE TABLE Attr1(ObjectID int, P1001 nvarchar(50), CreatedAt datetime2);
CREATE TABLE Attr20(ObjectID int, P2001 decimal(18,2), P2002 int, ModifiedBy nvarchar(128));
CREATE TABLE Attr21(ObjectID int, P2101 int, P2102 int);
CREATE TABLE Attr10(ObjectID int, P101 nvarchar(200));
CREATE TABLE Attr11(ObjectID int, P111 nvarchar(200), P112 int, P113 int);
CREATE TABLE Attr12(ObjectID int, P121 int, P122 int);
CREATE TABLE Attr13(ObjectID int, P131 nvarchar(200), P132 int);
CREATE TABLE Attr99(ObjectID int, P1 int);
CREATE TABLE Attr98(Code int);
CREATE TABLE Journal(ObjectID int);
INSERT INTO Attr10 VALUES (1, 'Иванов'), (2, 'Петров'), (3, 'Сидоров');
INSERT INTO Attr11 VALUES (5, 'Отдел продаж', 1, 7);
INSERT INTO Attr13 VALUES (7, 'ООО Ромашка', 1);
INSERT INTO Attr12 VALUES (40, 1, 5), (41, 2, 5), (42, 3, NULL);

CREATE TABLE _STUsers(Name nvarchar(128), EmployeeID int);
INSERT INTO _STUsers VALUES ('sa', 1), ('reader', 3);

CREATE TABLE _STFunctions(FunctionsID int PRIMARY KEY, FunctionsName nvarchar(200), Settings nvarchar, Algoritm ntext);
INSERT INTO _STFunctions VALUES
    (1, 'Сумма заказов', 'Period=Month;Algorithm=210423041C041C0428002200210443043C043C04300422002900;IsUnicode=1', NULL),
    (2, 'Число строк', '', X'D7C8D1CBCE2822CAEEEBE8F7E5F1F2E2EE2229'),
    (3, '  ', '', NULL),
    (4, 'Штук в заказах', 'Period=Week;Algorithm=210423041C041C04280022001A043E043B043804470435044104420432043E0422002900', NULL);
INSERT INTO StandIn_Functions VALUES ('F_Double', 'CREATE FUNCTION dbo.F_Double(@x int) RETURNS int AS BEGIN RETURN @x * 2; END');
