/*
 * Root object of a serialized material library: a schema number defaulting to 3, a version string,
 * a flag recording whether built-in entries were seeded, and the entry list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EVNERIA.Services.Shape3D
{
    [DataContract]
    internal sealed class Shape3DSceneMaterialLibraryFile
    {
        [DataMember]
        public int SchemaVersion { get; set; } = 3;

        [DataMember]
        public string LibraryVersion { get; set; } = "3.0";

        [DataMember]
        public bool BuiltInsSeeded { get; set; }

        [DataMember]
        public List<Shape3DSceneMaterialEntry> Entries { get; set; } = new List<Shape3DSceneMaterialEntry>();
    }
}
