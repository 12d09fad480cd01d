/*
 * Defines a status message that carries a fixed MessageType string and a list of parameter
 * records. Each record has a site, an id, an object id, a type name and an online flag. Group and
 * floor records add their own state fields, and their constructors set Type to "Group" or "Floor"
 * so readers can tell them apart.
 */
using System;
using System.Collections.Generic;

namespace Veldadex.Integration
{
    public class ParamClass
    {
        /// <summary>
        /// New records default to site 1 and id 0; Type stays null unless a subclass sets it.
        /// </summary>
        public ParamClass()
        {
            Site = 1;
            Id = 0;
        }
        public int Site { get; set; }
        public int Id { get; set; }
        public uint ObjectId { get; set; }
        public string Type { get; set; }
        public bool Online{ get; set; }
    }

    public class GroupParamClass : ParamClass
    {
        public GroupParamClass()
        {
            GroupState = "Unknown";
            Type = "Group";
        }

        public string GroupState { get; set; }
    }

    public class FloorParamClass : ParamClass
    {
        public FloorParamClass()
        {
            Overriden = 0;
            Type = "Floor";
        }

        public int Overriden { get; set; }
        public DateTime OverrideExpires { get; set; }
        public bool RearOnline{ get; set; }
    }

    public class DnaStatusMsg
    {
        public DnaStatusMsg()
        {
            MessageType = "PrilaRio.Veldadex.Status";
            Params = new List<ParamClass>();
        }

        public List<ParamClass> Params { get; set; }
        public string MessageType { get; set; }
    }
}
