/*
 * Holds a library's chosen root folder, an optional preview backdrop and a schema version; both
 * library settings stores load and save it.
 */
using System.Runtime.Serialization;

namespace EVNERIA.Services
{
    /// <summary>库根目录设置文件的内容。</summary>
    [DataContract]
    internal sealed class LibraryRootSettingsFile
    {
        [DataMember]
        public string RootPath { get; set; }

        /// <summary>
        /// Left out of the JSON when null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string PreviewBackdrop { get; set; }

        [DataMember]
        public int SchemaVersion { get; set; } = 1;
    }
}
