-- Stand-in for the access-control host's SQL Server database (reached there through its
-- PrilaRio.Data Entity Framework model): the tables and columns the driver reads or writes, as a
-- SQLite schema. Dates are stored as text 'yyyy-MM-dd HH:mm:ss' in local time.

CREATE TABLE IF NOT EXISTS [Veldadex.Groups] (
    Id INTEGER PRIMARY KEY,
    Description TEXT,
    IPPrimary TEXT,
    PortPrimary INT NOT NULL DEFAULT 0,
    IPBackup TEXT,
    PortBackup INT NOT NULL DEFAULT 0,
    IPBackup2 TEXT,
    PortBackup2 INT NOT NULL DEFAULT 0,
    IPBackup3 TEXT,
    PortBackup3 INT NOT NULL DEFAULT 0,
    IPBackup4 TEXT,
    PortBackup4 INT NOT NULL DEFAULT 0,
    RcgifPortPrimary INT NOT NULL DEFAULT 0,
    RcgifPortBackup INT NOT NULL DEFAULT 0,
    RcgifPortBackup2 INT NOT NULL DEFAULT 0,
    RcgifPortBackup3 INT NOT NULL DEFAULT 0,
    RcgifPortBackup4 INT NOT NULL DEFAULT 0,
    FloorOffset INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [Veldadex.DOP] (
    GroupId INT NOT NULL DEFAULT 0,
    FloorId INT NOT NULL DEFAULT 0,
    Id INT NOT NULL DEFAULT 0,
    Shared INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [Veldadex.DopFloors] (
    GroupId INT NOT NULL DEFAULT 0,
    FloorId INT NOT NULL DEFAULT 0,
    DopId INT NOT NULL DEFAULT 0,
    State INT NOT NULL DEFAULT 0,
    DestFloorId INT NOT NULL DEFAULT 0,
    FrontTz INT NOT NULL DEFAULT 0,
    RearTz INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [Veldadex.GroupFloors] (
    GroupId INT NOT NULL DEFAULT 0,
    FloorId INT NOT NULL DEFAULT 0,
    State INT NOT NULL DEFAULT 0,
    SrcFrontTz INT NOT NULL DEFAULT 0,
    SrcRearTz INT NOT NULL DEFAULT 0,
    DestFrontTz INT NOT NULL DEFAULT 0,
    DestRearTz INT NOT NULL DEFAULT 0,
    Override INT NOT NULL DEFAULT 0,
    OverrideExpires DATETIME NULL
);

CREATE TABLE IF NOT EXISTS [Veldadex.Turnstile] (
    Id INTEGER PRIMARY KEY,
    FloorId INT NOT NULL,
    TerminalId INT NOT NULL DEFAULT 0,
    Description TEXT NULL,
    DoorId INT NOT NULL DEFAULT 0,
    DoorSrc INT NOT NULL DEFAULT 0,
    DoorKey TEXT NULL,
    HostMacro INT NOT NULL DEFAULT 0,
    Side INT NOT NULL DEFAULT 0,
    GroupId INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [Veldadex.CardCallTypes] (
    KeyCardId INT NOT NULL DEFAULT 0,
    CallType INT NOT NULL DEFAULT 0,
    DestFloor INT NOT NULL DEFAULT 0,
    DestSide INT NOT NULL DEFAULT 255,
    Group1HomeFloor INT NOT NULL DEFAULT 0,
    Group1HomeSide INT NOT NULL DEFAULT 0,
    Group2HomeFloor INT NOT NULL DEFAULT 0,
    Group2HomeSide INT NOT NULL DEFAULT 0,
    Group3HomeFloor INT NOT NULL DEFAULT 0,
    Group3HomeSide INT NOT NULL DEFAULT 0,
    Group4HomeFloor INT NOT NULL DEFAULT 0,
    Group4HomeSide INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [DNASettings] (
    KeyName TEXT,
    SettingName TEXT,
    ValueSetting1 INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS [PersonnelGroupAccessLevels] (
    KeyCardID INT NOT NULL DEFAULT 0,
    GroupID INT NOT NULL DEFAULT 0
);

-- Read only by the floor assignment cache's own SQL.

CREATE TABLE IF NOT EXISTS [Veldadex.LevelFloorGroups] (
    LevelKey INT,
    FloorGroupId INT,
    DopId INT,
    DoorId INT
);

CREATE TABLE IF NOT EXISTS [Veldadex.AccessLevel] (
    ID INTEGER PRIMARY KEY,
    ValidFrom DATETIME,
    ValidTo DATETIME
);

-- ID is the floor group's id; one row per floor of the group.
CREATE TABLE IF NOT EXISTS [Veldadex.FloorGroupFloors] (
    ID INT,
    FloorId INT,
    FrontTZ INT,
    RearTZ INT
);

CREATE TABLE IF NOT EXISTS [Veldadex.FloorGroups] (
    Id INTEGER PRIMARY KEY
);

CREATE TABLE IF NOT EXISTS [Veldadex.Floors] (
    Id INTEGER PRIMARY KEY
);

CREATE TABLE IF NOT EXISTS [AccessLevelGroup] (
    GroupID INT,
    SSPAccessLevel INT,
    SrcSystem INT
);

-- A time zone (TimeSet, TimeZone) is active at t when one of its rows has StartTime <= t < EndTime.
CREATE TABLE IF NOT EXISTS [TimeZoneIntervals] (
    TimeSet INT NOT NULL DEFAULT 0,
    TimeZone INT NOT NULL DEFAULT 0,
    StartTime DATETIME NOT NULL,
    EndTime DATETIME NOT NULL
);
