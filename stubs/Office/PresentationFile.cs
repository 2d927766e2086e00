// Stand-in of PowerPoint's object model (type PresentationFile: how Save and Open keep a presentation in a file).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    internal static class PresentationFile
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Saves the stub's own XML tree rather than a .pptx file, so only Read below can load it.
        /// </summary>
        internal static void Write(Presentation p, string path)
        {
            var root = new XElement("presentation", new XAttribute("nextSlideId", p.NextSlideId), Bag("props", p.Props), TagsOf(p.tags),
                p.xmlParts.list.Select(x => Text(new XElement("xmlPart"), x.XML)),
                p.slides.Select(s => new XElement("slide", new XAttribute("id", s.id), new XAttribute("nextShapeId", s.NextShapeId),
                    Bag("props", s.Props), TagsOf(s.tags), Bag("background", s.BackgroundShape.Fill.Props), s.shapes.Select(ShapeOf))));
            root.Save(path);
        }

        internal static Presentation Read(string path, Application app)
        {
            XElement root;
            // A missing or malformed file surfaces as a COMException, the exception type
            // PowerPoint's interop raises.
            try { root = XElement.Load(path); }
            catch (Exception ex) { throw new COMException("PowerPoint can't read " + path + ".", ex); }
            var p = new Presentation { app = app, path = System.IO.Path.GetFullPath(path), NextSlideId = (int)root.Attribute("nextSlideId") };
            Load(p, root.Element("props"));
            p.tags = ReadTags(root);
            foreach (var x in root.Elements("xmlPart")) p.xmlParts.Add(Text(x));
            foreach (var xs in root.Elements("slide"))
            {
                var s = new Slide { Presentation = p, id = (int)xs.Attribute("id") };
                Load(s, xs.Element("props"));
                s.tags = ReadTags(xs);
                Load(s.BackgroundShape.Fill, xs.Element("background"));
                s.shapes = xs.Elements("shape").Select(e => ReadShape(e, s, null)).ToList();
                s.NextShapeId = (int)xs.Attribute("nextShapeId");
                p.slides.Add(s);
            }
            return p;
        }

        static XElement ShapeOf(Shape s) => new XElement("shape",
            new XAttribute("type", s.type), new XAttribute("id", s.id), new XAttribute("frame", Join(s.left, s.top, s.width, s.height, s.rotation, s.PictureW, s.PictureH, s.RefW, s.RefH)),
            new XAttribute("flips", (s.hflip ? 1 : 0) + 2 * (s.vflip ? 1 : 0)), Bag("props", s.Props), TagsOf(s.tags),
            s.NodeList?.Select(n => new XElement("node", Join(n.X, n.Y, (int)n.Segment, (int)n.Editing, n.Control ? 1 : 0))),
            s.PictureData != null ? new XElement("picture", Convert.ToBase64String(s.PictureData)) : null,
            s.Items.Select(ShapeOf));

        static Shape ReadShape(XElement e, Slide slide, Shape group)
        {
            var f = ((string)e.Attribute("frame")).Split(' ').Select(v => float.Parse(v, Inv)).ToArray();
            var type = (MsoShapeType)Enum.Parse(typeof(MsoShapeType), (string)e.Attribute("type"));
            // The frame holds nine floats in ShapeOf's order: left, top, width, height, rotation,
            // picture width and height, reference width and height. In flips, 1 marks a horizontal
            // flip and 2 a vertical one, so 3 means both.
            var s = new Shape(slide, type, f[0], f[1], f[2], f[3], "") { rotation = f[4], PictureW = f[5], PictureH = f[6], RefW = f[7], RefH = f[8], group = group };
            s.id = (int)e.Attribute("id");
            int flips = (int)e.Attribute("flips");
            s.hflip = (flips & 1) != 0;
            s.vflip = (flips & 2) != 0;
            Load(s, e.Element("props"));
            s.tags = ReadTags(e);
            var nodes = e.Elements("node").Select(n => n.Value.Split(' ').Select(v => float.Parse(v, Inv)).ToArray()).ToList();
            if (nodes.Count > 0)
                s.NodeList = nodes.Select(n => new NodePoint { X = n[0], Y = n[1], Segment = (MsoSegmentType)(int)n[2], Editing = (MsoEditingType)(int)n[3], Control = n[4] != 0 }).ToList();
            if (e.Element("picture") != null) s.PictureData = Convert.FromBase64String(e.Element("picture").Value);
            s.Items = e.Elements("shape").Select(c => ReadShape(c, slide, s)).ToList();
            return s;
        }

        /// <summary>
        /// Uses the round-trip format in the invariant culture, so floats reload unchanged whatever
        /// the locale's decimal separator.
        /// </summary>
        static string Join(params float[] v) => string.Join(" ", v.Select(x => x.ToString("R", Inv)));

        static XElement TagsOf(Tags t) => new XElement("tags", t.list.Select(kv => Text(new XElement("tag", new XAttribute("name", kv.Key)), kv.Value)));

        static Tags ReadTags(XElement e) => new Tags { list = e.Element("tags").Elements("tag").Select(t => new KeyValuePair<string, string>((string)t.Attribute("name"), Text(t))).ToList() };

        // Text with control characters (PowerPoint's \r and \v breaks) is kept as base64, which XML leaves alone.
        static XElement Text(XElement e, string s)
        {
            if (s.Any(c => c < ' ')) e.Add(new XAttribute("b64", 1), Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(s)));
            else e.Value = s;
            return e;
        }

        static string Text(XElement e) => e.Attribute("b64") != null ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(e.Value)) : e.Value;

        // A property bag: parts nest, lists keep their items, values keep their type.
        static XElement Bag(string name, Dictionary<string, object> props) => new XElement(name, props.Select(kv => Value(kv.Key, kv.Value)));

        static XElement Value(string name, object v)
        {
            var e = new XElement("v", new XAttribute("name", name ?? ""), new XAttribute("type", v.GetType().FullName));
            if (v is ComObject c) e.Add(c.Props.Select(kv => Value(kv.Key, kv.Value)));
            else if (v is byte[] b) e.Value = Convert.ToBase64String(b);
            else if (v is float[] fa) e.Value = Join(fa);
            else if (v is IList list) e.Add(list.Cast<object>().Select(x => Value(null, x)));
            else Text(e, Convert.ToString(v, Inv));
            return e;
        }

        static void Load(ComObject target, XElement bag)
        {
            foreach (var e in bag.Elements("v")) target.Props[(string)e.Attribute("name")] = Read(e, target);
        }

        static object Read(XElement e, ComObject owner)
        {
            // The type is looked up by full name, first in the assembly holding ComObject and then
            // through Type.GetType, which finds core library types such as System.Single.
            var type = typeof(ComObject).Assembly.GetType((string)e.Attribute("type")) ?? Type.GetType((string)e.Attribute("type"));
            if (typeof(ComObject).IsAssignableFrom(type))
            {
                var c = (ComObject)Activator.CreateInstance(type, true);
                c.Owner = owner;
                Load(c, e);
                return c;
            }
            if (type == typeof(byte[])) return Convert.FromBase64String(e.Value);
            if (type == typeof(float[])) return e.Value.Length == 0 ? new float[0] : e.Value.Split(' ').Select(v => float.Parse(v, Inv)).ToArray();
            if (typeof(IList).IsAssignableFrom(type))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var x in e.Elements("v")) list.Add(Read(x, owner));
                return list;
            }
            if (type.IsEnum) return Enum.Parse(type, e.Value);
            return Convert.ChangeType(Text(e), type, Inv);
        }
    }
}
