/*
 * Serializable per-element and per-atom display settings. The scene builder ignores an override's
 * RadiusScale unless it is positive, and its ColorHex when it is blank.
 */
using System.Runtime.Serialization;

namespace EVNERIA.Services.Cif
{
    [DataContract]
    internal sealed class ElementRenderStyle
    {
        [DataMember]
        public string Element { get; set; } = "C";

        [DataMember]
        public string ColorHex { get; set; } = "#909090";

        [DataMember]
        public double RadiusScale { get; set; } = 1.0;
    }

    [DataContract]
    internal sealed class AtomInstanceOverride
    {
        [DataMember]
        public string ColorHex { get; set; }

        [DataMember]
        public double RadiusScale { get; set; } = 1.0;
    }
}
