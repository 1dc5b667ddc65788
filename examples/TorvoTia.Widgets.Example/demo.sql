-- Stand-in script (SQLite) of a small TorvoTia database for the example.
CREATE TABLE StandIn_Logins(Name TEXT PRIMARY KEY, Password TEXT NOT NULL, IsSysadmin INT NOT NULL, IsDbOwner INT NOT NULL);
CREATE TABLE StandIn_Grants(Login TEXT NOT NULL, TableName TEXT NOT NULL, ColumnName TEXT);
INSERT INTO StandIn_Logins VALUES ('admin', 'Admin#2026', 1, 0), ('manager', 'Manager#2026', 0, 0);
INSERT INTO StandIn_Grants VALUES ('manager', '_STClasses', NULL), ('manager', '_STAttributes', NULL), ('manager', 'Attr1', 'ObjectID'), ('manager', 'Attr1', 'P11'), ('manager', 'Attr2', NULL),
    ('manager', 'Attr10', 'ObjectID'), ('manager', 'Attr10', 'P101'), ('manager', 'Attr11', NULL), ('manager', 'Attr12', NULL), ('manager', 'Attr13', NULL), ('manager', '_STUsers', NULL), ('manager', '_STFunctions', NULL);

CREATE TABLE _STClasses(ClassesID int PRIMARY KEY, ClassesName nvarchar(256), ClassesBaseID int);
INSERT INTO _STClasses VALUES (1, 'Документ', NULL), (2, 'Заказ', 1), (10, 'Сотрудник', NULL), (11, 'Подразделение', NULL), (12, 'Должность', NULL), (13, 'Фирма', NULL);

CREATE TABLE _STAttributes(ID int PRIMARY KEY, Name nvarchar(256), ClassID int, RefClassID int, Type int, ShowInReferences bit, Settings nvarchar, IsDeleted bit);
INSERT INTO _STAttributes VALUES
    (11, 'Номер', 1, NULL, 1, 0, '', 0),
    (21, 'Сумма', 2, NULL, 2, 0, '', 0),
    (22, 'Менеджер', 2, 10, 5, 0, '', 0),
    (23, 'Сумма с НДС', 2, NULL, 14, 0, 'ResultType=2;Algorithm=2200210443043C043C043004220020002A00200031002E003200;IsUnicode=1', 0),
    (101, 'ФИО', 10, NULL, 1, 1, '', 0),
    (111, 'Название', 11, NULL, 1, 1, '', 0),
    (112, 'Руководитель', 11, 10, 5, 0, '', 0),
    (113, 'Фирма', 11, 13, 5, 0, '', 0),
    (121, 'Сотрудник', 12, 10, 5, 0, '', 0),
    (122, 'Подразделение', 12, 11, 5, 0, '', 0),
    (131, 'Название', 13, NULL, 1, 1, '', 0),
    (132, 'Директор', 13, 10, 5, 0, '', 0);

CREATE TABLE Attr1(ObjectID int, P11 nvarchar(50), CreatedAt datetime2, CreatedBy nvarchar(128));
CREATE TABLE Attr2(ObjectID int, P21 decimal(18,2), P22 int);
CREATE TABLE Attr10(ObjectID int, P101 nvarchar(200));
CREATE TABLE Attr11(ObjectID int, P111 nvarchar(200), P112 int, P113 int);
CREATE TABLE Attr12(ObjectID int, P121 int, P122 int);
CREATE TABLE Attr13(ObjectID int, P131 nvarchar(200), P132 int);
INSERT INTO Attr1 VALUES (100, 'З-001', '2026-12-01 10:00:00', 'admin'), (101, 'З-002', '2026-12-02 11:30:00', 'manager');
INSERT INTO Attr2 VALUES (100, 1500.00, 2), (101, 820.50, 2);
INSERT INTO Attr10 VALUES (1, 'Иванов Иван'), (2, 'Петрова Анна'), (3, 'Сидоров Пётр');
INSERT INTO Attr11 VALUES (5, 'Отдел продаж', 1, 7);
INSERT INTO Attr12 VALUES (40, 1, 5), (41, 2, 5), (42, 3, 5);
INSERT INTO Attr13 VALUES (7, 'ООО «Торвотия»', 1);

CREATE TABLE _STUsers(Name nvarchar(128), EmployeeID int);
INSERT INTO _STUsers VALUES ('admin', 1), ('manager', 2);

CREATE TABLE _STFunctions(FunctionsID int PRIMARY KEY, FunctionsName nvarchar(200), Settings nvarchar);
INSERT INTO _STFunctions VALUES (1, 'Сумма заказов', 'Period=Month;Algorithm=210423041C041C0428002200210443043C043C04300422002900;IsUnicode=1');

INSERT INTO StandIn_Functions VALUES ('F_WithVat', 'CREATE FUNCTION dbo.F_WithVat(@amount decimal(18,2)) RETURNS decimal(18,2) AS BEGIN RETURN @amount * 1.2; END');
