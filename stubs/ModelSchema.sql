-- Schema of the model-database stand-in (SQLite). Run once when a model file is created.
CREATE TABLE m_TableCatalogue (TableName TEXT PRIMARY KEY, Kind TEXT NOT NULL, GeometryType TEXT);
CREATE TABLE m_ColumnCatalogue (TableName TEXT NOT NULL, Field TEXT NOT NULL, Position INTEGER NOT NULL,
    DbType TEXT NOT NULL, Category TEXT, Domain TEXT, StatusCodeType INTEGER NOT NULL DEFAULT -1,
    IsDerived INTEGER NOT NULL DEFAULT 0, IsHidden INTEGER NOT NULL DEFAULT 0);
CREATE TABLE m_Domain (Domain TEXT NOT NULL, Key INTEGER NOT NULL, Name TEXT NOT NULL);
CREATE TABLE m_Scenario (Name TEXT NOT NULL, AltID INTEGER NOT NULL, Active INTEGER NOT NULL DEFAULT 0);

CREATE TABLE msm_Node (MUID TEXT NOT NULL, altid INTEGER NOT NULL DEFAULT 0, NodeTypeNo INTEGER, Diameter REAL,
    GroundLevel REAL, StatusCode INTEGER, InstallDate TEXT, Description TEXT, Geometry BLOB, PRIMARY KEY (MUID, altid));
CREATE TABLE msm_Link (MUID TEXT NOT NULL, altid INTEGER NOT NULL DEFAULT 0, _FromNodeID TEXT, _ToNodeID TEXT,
    Diameter REAL, Length REAL, Description TEXT, Geometry BLOB, PRIMARY KEY (MUID, altid));
CREATE TABLE msm_Catchment (MUID TEXT NOT NULL, altid INTEGER NOT NULL DEFAULT 0, Area REAL, Description TEXT,
    Geometry BLOB, PRIMARY KEY (MUID, altid));
CREATE TABLE m_StatusCode (MUID TEXT NOT NULL, altid INTEGER NOT NULL DEFAULT 0, StatusType INTEGER, Code INTEGER,
    Name TEXT, PRIMARY KEY (MUID, altid));

INSERT INTO m_TableCatalogue VALUES ('msm_Node', 'Node', 'Point'), ('msm_Link', 'Link', 'LineString'),
    ('msm_Catchment', 'Geometry', 'Polygon'), ('m_StatusCode', 'StatusCode', NULL);

INSERT INTO m_ColumnCatalogue (TableName, Field, Position, DbType, Category, Domain, StatusCodeType, IsDerived, IsHidden) VALUES
    ('msm_Node', 'MUID', 0, 'String', 'General', NULL, -1, 0, 0),
    ('msm_Node', 'NodeTypeNo', 1, 'Int32', 'General', 'NodeType', -1, 0, 0),
    ('msm_Node', 'Diameter', 2, 'Double', 'Geometry', NULL, -1, 0, 0),
    ('msm_Node', 'GroundLevel', 3, 'Double', 'Geometry', NULL, -1, 0, 0),
    ('msm_Node', 'StatusCode', 4, 'Int32', 'General', NULL, 0, 0, 0),
    ('msm_Node', 'InstallDate', 5, 'DateTime', 'Description', NULL, -1, 0, 0),
    ('msm_Node', 'Description', 6, 'String', 'Description', NULL, -1, 0, 0),
    ('msm_Link', 'MUID', 0, 'String', 'General', NULL, -1, 0, 0),
    ('msm_Link', '_FromNodeID', 1, 'String', 'Connection', NULL, -1, 0, 0),
    ('msm_Link', '_ToNodeID', 2, 'String', 'Connection', NULL, -1, 0, 0),
    ('msm_Link', 'Diameter', 3, 'Double', 'Geometry', NULL, -1, 0, 0),
    ('msm_Link', 'Length', 4, 'Double', 'Geometry', NULL, -1, 1, 0),
    ('msm_Link', 'Description', 5, 'String', 'Description', NULL, -1, 0, 0),
    ('msm_Catchment', 'MUID', 0, 'String', 'General', NULL, -1, 0, 0),
    ('msm_Catchment', 'Area', 1, 'Double', 'Geometry', NULL, -1, 0, 0),
    ('msm_Catchment', 'Description', 2, 'String', 'Description', NULL, -1, 0, 0),
    ('m_StatusCode', 'MUID', 0, 'String', 'General', NULL, -1, 0, 1),
    ('m_StatusCode', 'StatusType', 1, 'Int32', 'General', NULL, -1, 0, 0),
    ('m_StatusCode', 'Code', 2, 'Int32', 'General', NULL, -1, 0, 0),
    ('m_StatusCode', 'Name', 3, 'String', 'General', NULL, -1, 0, 0);

INSERT INTO m_Domain VALUES ('NodeType', 1, 'Manhole'), ('NodeType', 2, 'Basin'), ('NodeType', 3, 'Outlet');
INSERT INTO m_Scenario VALUES ('Base', 0, 1);
INSERT INTO m_StatusCode (MUID, StatusType, Code, Name) VALUES ('SC_0_0', 0, 0, 'Unknown'),
    ('SC_0_1', 0, 1, 'Measured'), ('SC_0_2', 0, 2, 'Estimated');
