-- TorvoTia Widgets: the widget schema. Back up the database before running this script.
CREATE TABLE dbo._SW_WidgetTemplates
(
    WidgetTemplateId nvarchar(64) NOT NULL PRIMARY KEY,
    Title nvarchar(256) NOT NULL,
    WidgetType int NOT NULL,
    ClassId int NOT NULL,
    AttributeId int NULL,
    ConfigurationJson nvarchar(max) NOT NULL,
    IsPublished bit NOT NULL,
    IsDeleted bit NOT NULL,
    ModifiedAt datetime2 NOT NULL,
    ModifiedBy nvarchar(128) NOT NULL,
    ConfigurationVersion int NOT NULL
);
CREATE TABLE dbo._SW_WidgetCatalogNodes
(
    NodeId nvarchar(64) NOT NULL PRIMARY KEY
);
CREATE TABLE dbo._SW_SchemaMigrations
(
    MigrationId nvarchar(128) NOT NULL PRIMARY KEY
);
CREATE TABLE dbo._SW_DatabaseIdentity
(
    DatabaseId nvarchar(64) NOT NULL PRIMARY KEY
);
