// Stand-in of PowerPoint's object model (type Tags).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Tags : ComObject
    {
        // PowerPoint keeps tag names in upper case.
        internal List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();

        public int Count => list.Count;
        public string Item(string Name) => list.FirstOrDefault(t => t.Key == Name.ToUpperInvariant()).Value ?? "";
        [System.Runtime.CompilerServices.IndexerName("_Default")] public string this[string Name] => Item(Name);
        /// <summary>
        /// An out-of-range index throws ArgumentOutOfRangeException here, where PowerPoint raises a
        /// COMException.
        /// </summary>
        public string Name(int Index) => list[Index - 1].Key;
        public string Value(int Index) => list[Index - 1].Value;

        public void Add(string Name, string Value)
        {
            var key = Name.ToUpperInvariant();
            int i = list.FindIndex(t => t.Key == key);
            var tag = new KeyValuePair<string, string>(key, Value ?? "");
            if (i >= 0) list[i] = tag; else list.Add(tag);
        }

        public void Delete(string Name) => list.RemoveAll(t => t.Key == Name.ToUpperInvariant());

        internal Tags Clone() => new Tags { list = list.ToList() };
    }
}
