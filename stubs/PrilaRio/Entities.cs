// Stand-in for the entity classes of the host's PrilaRio.Data library (its Entity Framework model
// of the SQL Server database), backed by SQLite through Mono.Data.Sqlite. Each class is one row of
// a table and carries only the columns the driver uses.
using System;

namespace PrilaRio.Data
{
    /// <summary>Row of [Veldadex.Groups].</summary>
    public class Veldadex_Groups
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public string IPPrimary { get; set; }
        public int PortPrimary { get; set; }
        public int RcgifPortPrimary { get; set; }
        public string IPBackup { get; set; }
        public int PortBackup { get; set; }
        public int RcgifPortBackup { get; set; }
        public string IPBackup2 { get; set; }
        public int PortBackup2 { get; set; }
        public int RcgifPortBackup2 { get; set; }
        public string IPBackup3 { get; set; }
        public int PortBackup3 { get; set; }
        public int RcgifPortBackup3 { get; set; }
        public string IPBackup4 { get; set; }
        public int PortBackup4 { get; set; }
        public int RcgifPortBackup4 { get; set; }
    }

    /// <summary>Row of [Veldadex.DOP].</summary>
    public class Veldadex_DOP
    {
        public int GroupId { get; set; }
        public int FloorId { get; set; }
        public int Id { get; set; }
        public int Shared { get; set; }
    }

    /// <summary>Row of [Veldadex.DopFloors].</summary>
    public class Veldadex_DopFloors
    {
        public int GroupId { get; set; }
        public int FloorId { get; set; }
        public int DopId { get; set; }
        public int State { get; set; }
        public int DestFloorId { get; set; }
        public int FrontTz { get; set; }
        public int RearTz { get; set; }
    }

    /// <summary>Row of [Veldadex.GroupFloors].</summary>
    public class Veldadex_GroupFloors
    {
        public int GroupId { get; set; }
        public int FloorId { get; set; }
        public int State { get; set; }
        public int SrcFrontTz { get; set; }
        public int SrcRearTz { get; set; }
        public int DestFrontTz { get; set; }
        public int DestRearTz { get; set; }
        public int Override { get; set; }
        public DateTime? OverrideExpires { get; set; }
    }

    /// <summary>Row of [Veldadex.Turnstile].</summary>
    public class Veldadex_Turnstile
    {
        public int DoorId { get; set; }
        public int GroupId { get; set; }
    }

    /// <summary>Row of [Veldadex.CardCallTypes].</summary>
    public class Veldadex_CardCallTypes
    {
        public int KeyCardId { get; set; }
        public int CallType { get; set; }
        public int DestFloor { get; set; }
        public int DestSide { get; set; }
        public int Group1HomeFloor { get; set; }
        public int Group1HomeSide { get; set; }
        public int Group2HomeFloor { get; set; }
        public int Group2HomeSide { get; set; }
        public int Group3HomeFloor { get; set; }
        public int Group3HomeSide { get; set; }
        public int Group4HomeFloor { get; set; }
        public int Group4HomeSide { get; set; }
    }

    /// <summary>Row of [DNASettings].</summary>
    public class DNASetting
    {
        public string KeyName { get; set; }
        public string SettingName { get; set; }
        public int ValueSetting1 { get; set; }
    }

    /// <summary>Row of [PersonnelGroupAccessLevels].</summary>
    public class PersonnelGroupAccessLevel
    {
        public int KeyCardID { get; set; }
        public int GroupID { get; set; }
    }
}
