// Stand-in for the Revit engine's model reader: a .rvt here is a compound file holding BasicFileInfo and a stream "Model",
// the model as text, read through Debian's libgsf.
//
// The model text has one object a line: its kind, its id, then key=value attributes ("quoted" when the value holds
// spaces; \n and \" in quotes). Lines of kind mesh, param, prop, light and rpc belong to the object above them.
// Lengths are in feet, angles in degrees, lists of numbers are separated by commas, lists of tuples by semicolons.
//
//   type 30 category=Furniture family=Table name="1200x750"      a family type; its meshes are its symbol's geometry
//     mesh material=10 points=0,0,0;1,0,0;0,1,0 facets=0,1,2 [normals=..;.. distribution=AtEachPoint|OnePerFace|Uniform]
//          [uvs=u,v;..] [detail=Coarse,Medium,Fine]           normals default to one per face
//     light asset=70 origin=0,0,2    rpc asset=71 origin=..   content placed in each instance of the type
//     param name=Width storage=Double value=4 display="4' 0\"" [spec=Length|YesNo|Text|Integer]
//   element 1 category=Walls type=31 [name=..] [phase=60]     an element with its own meshes
//   instance 40 type=30 origin=x,y,z [basis=9 numbers | rotate=degrees] [modified=1] [handflipped=1] [facingflipped=1]
//          [room=50] [toroom=50] [fromroom=51] [phase=60]
//   topography 45 [subregion=1]    room 50 name=..    phase 60 name=..
//   material 10 name=Concrete [color=r,g,b] [glossiness=50] [transparency=0.2] [appearance=20] [override=21]
//   asset 20 name=PrismGenericSchema
//     prop type=Double4 name=generic_diffuse value=0.8,0.8,0.8,1 [unit=meters] [connect=22]
//          type is an AssetPropertyType; an Asset property's value is an asset id; cache="text" keeps the text's bytes in a UTF-16 string
//   view 100 name="{3D}" [template=1] [printable=0] [origin=..] [direction=..] [up=..] [perspective=1] [target=..] [near=..]
//          [far=..] [extent=..] [detail=Coarse] [lockdetail=1] [sectionbox=minx,miny,minz,maxx,maxy,maxz] [sectionboxactive=1]
//          [lighting=LightingSource] [sun=Lighting|StillImage] [altitude=..] [azimuth=..] [relative=1] [date=ISO 8601]
//          [timezone=..] [longitude=..] [latitude=..] [dst=1] [exposure=ev,highlights,shadows,saturation,whitepoint]
//   location 0 angle=..            linktype 200 path=other.rvt    link 201 type=200 origin=..
//   failure 0 severity=Warning|Error text=".." [resolvable=1]      posted while the model opens
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.DB
{
    internal class ModelLine
    {
        public readonly string Kind;
        public readonly int Id;
        public readonly Dictionary<string, string> Attributes;
        public readonly List<ModelLine> Children = new List<ModelLine>();

        public ModelLine(string kind, int id, Dictionary<string, string> attributes)
        {
            Kind = kind;
            Id = id;
            Attributes = attributes;
        }

        public string Get(string key) => Attributes.TryGetValue(key, out string value) ? value : null;
        public bool GetBool(string key) => Get(key) == "1" || Get(key) == "true";
        public int GetInt(string key, int fallback) => Get(key) == null ? fallback : int.Parse(Get(key), CultureInfo.InvariantCulture);
        public ElementId GetId(string key) => new ElementId(GetInt(key, -1));
        public double GetNumber(string key) => Get(key) == null ? 0 : double.Parse(Get(key), CultureInfo.InvariantCulture);
        public double GetAngle(string key) => GetNumber(key) * Math.PI / 180;

        public double[] GetNumbers(string key)
        {
            return Get(key)?.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
        }

        public IEnumerable<double[]> GetTuples(string key)
        {
            return Get(key)?.Split(';').Select(t => t.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray())
                ?? Enumerable.Empty<double[]>();
        }

        public XYZ GetXYZ(string key)
        {
            double[] v = GetNumbers(key);
            return v == null ? null : new XYZ(v[0], v[1], v[2]);
        }

        public Transform GetTransform()
        {
            double[] basis = GetNumbers("basis");
            Transform transform = basis != null
                ? new Transform { BasisX = new XYZ(basis[0], basis[1], basis[2]), BasisY = new XYZ(basis[3], basis[4], basis[5]), BasisZ = new XYZ(basis[6], basis[7], basis[8]) }
                : Transform.CreateRotation(XYZ.BasisZ, GetAngle("rotate"));
            transform.Origin = GetXYZ("origin") ?? XYZ.Zero;
            return transform;
        }
    }

    internal static class ModelText
    {
        private static readonly Regex Attribute = new Regex(@"(\w+)=(""((?:[^""\\]|\\.)*)""|\S*)");

        public static Document Open(ApplicationServices.Application application, string fileName)
        {
            var document = new Document(application, Path.GetFullPath(fileName));
            var lines = Parse(ReadModelStream(document.PathName));

            foreach (ModelLine line in lines.Where(l => l.Kind == "asset"))
            {
                document.Assets[line.Id] = new Asset(line.Get("name"));
            }
            foreach (ModelLine line in lines)
            {
                if (line.Kind == "asset")
                    document.Assets[line.Id].Properties.AddRange(line.Children.Select(p => CreateProperty(document, p)));
                else if (line.Kind == "location")
                    document.Location = line;
                else if (line.Kind != "failure")
                    document.Elements.Add(CreateElement(document, line));
                application.ReportProgress();
            }

            PostFailures(lines.Where(l => l.Kind == "failure").Select(l => new FailureMessageAccessor(l)).ToList());
            return document;
        }

        private static void PostFailures(IList<FailureMessageAccessor> failures)
        {
            if (!failures.Any())
                return;

            var accessor = new FailuresAccessor(failures);
            var result = ApplicationServices.Application.FailuresProcessor?.ProcessFailures(accessor) ?? FailureProcessingResult.Continue;
            if (result == FailureProcessingResult.ProceedWithRollback || accessor.GetFailureMessages().Any(f => f.GetSeverity() == FailureSeverity.Error))
                throw new Exceptions.InvalidOperationException("The model could not be opened: its errors were not resolved.");
        }

        private static Element CreateElement(Document document, ModelLine line)
        {
            switch (line.Kind)
            {
                case "type": return new ElementType(document, line);
                case "viewtype": return new ViewFamilyType(document, line);
                case "instance": return new FamilyInstance(document, line);
                case "material": return new Material(document, line);
                case "view": return new View3D(document, line);
                case "phase": return new Phase(document, line);
                case "room": return new Architecture.Room(document, line);
                case "topography": return new Architecture.TopographySurface(document, line);
                case "linktype": return new RevitLinkType(document, line);
                case "link": return new RevitLinkInstance(document, line);
                default: return new Element(document, line);
            }
        }

        private static AssetProperty CreateProperty(Document document, ModelLine line)
        {
            var type = (AssetPropertyType)Enum.Parse(typeof(AssetPropertyType), line.Get("type"));
            string text = line.Get("value");
            if (type == AssetPropertyType.Asset)
                return document.Assets[int.Parse(text)];

            var property = new AssetProperty(line.Get("name"), type, ParseValue(type, text));
            if (line.Get("cache") != null)
            {
                // Revit keeps a cached file's bytes in a UTF-16 string, padded to an even length
                var bytes = Encoding.UTF8.GetBytes(line.Get("cache")).ToList();
                if (bytes.Count % 2 != 0)
                    bytes.Add(0);
                property.Value = Encoding.Unicode.GetString(bytes.ToArray());
            }
            if (line.Get("unit") != null)
                property.Unit = new ForgeTypeId("unit:" + line.Get("unit"));
            if (line.Get("connect") != null)
                property.Connected.Add(document.Assets[line.GetInt("connect", 0)]);
            return property;
        }

        private static object ParseValue(AssetPropertyType type, string text)
        {
            var culture = CultureInfo.InvariantCulture;
            switch (type)
            {
                case AssetPropertyType.Boolean: return text == "1" || text == "true";
                case AssetPropertyType.Enumeration:
                case AssetPropertyType.Integer: return int.Parse(text, culture);
                case AssetPropertyType.Float: return float.Parse(text, culture);
                case AssetPropertyType.Double1:
                case AssetPropertyType.Distance: return double.Parse(text, culture);
                case AssetPropertyType.Double2:
                case AssetPropertyType.Double3:
                case AssetPropertyType.Double4:
                case AssetPropertyType.Double44: return text.Split(',').Select(n => double.Parse(n, culture)).ToArray();
                case AssetPropertyType.Time: return DateTime.Parse(text, culture);
                case AssetPropertyType.Longlong: return long.Parse(text, culture);
                case AssetPropertyType.ULonglong: return ulong.Parse(text, culture);
                case AssetPropertyType.Float3:
                    var v = text.Split(',').Select(n => double.Parse(n, culture)).ToArray();
                    return new XYZ(v[0], v[1], v[2]);
                default: return text;
            }
        }

        private static List<ModelLine> Parse(string text)
        {
            var lines = new List<ModelLine>();
            foreach (string raw in text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                string[] head = raw.Split(new[] { ' ' }, 3);
                bool hasId = head.Length > 1 && int.TryParse(head[1], out _);
                var attributes = Attribute.Matches(raw).Cast<Match>().ToDictionary(
                    m => m.Groups[1].Value,
                    m => m.Groups[3].Success ? Regex.Unescape(m.Groups[3].Value) : m.Groups[2].Value);
                var line = new ModelLine(head[0], hasId ? int.Parse(head[1]) : 0, attributes);
                if (new[] { "mesh", "param", "prop", "light", "rpc" }.Contains(line.Kind))
                    lines.Last().Children.Add(line);
                else
                    lines.Add(line);
            }
            return lines;
        }

        private static string ReadModelStream(string fileName)
        {
            IntPtr error = IntPtr.Zero;
            IntPtr input = gsf_input_stdio_new(fileName, ref error);
            if (input == IntPtr.Zero)
                throw new FileNotFoundException("Cannot open " + fileName);

            IntPtr file = gsf_infile_msole_new(input, ref error);
            IntPtr stream = file == IntPtr.Zero ? IntPtr.Zero : gsf_infile_child_by_name(file, "Model");
            try
            {
                if (stream == IntPtr.Zero)
                    throw new InvalidDataException(fileName + " holds no Revit model");

                var bytes = new byte[gsf_input_size(stream)];
                if (bytes.Length > 0 && gsf_input_read(stream, (UIntPtr)bytes.Length, bytes) == IntPtr.Zero)
                    throw new InvalidDataException("Cannot read the model of " + fileName);
                return Encoding.UTF8.GetString(bytes);
            }
            finally
            {
                foreach (IntPtr gobject in new[] { stream, file, input }.Where(p => p != IntPtr.Zero))
                {
                    g_object_unref(gobject);
                }
            }
        }

        [DllImport("libgsf-1.so.114")]
        private static extern IntPtr gsf_input_stdio_new(string filename, ref IntPtr error);

        [DllImport("libgsf-1.so.114")]
        private static extern IntPtr gsf_infile_msole_new(IntPtr source, ref IntPtr error);

        [DllImport("libgsf-1.so.114")]
        private static extern IntPtr gsf_infile_child_by_name(IntPtr infile, string name);

        [DllImport("libgsf-1.so.114")]
        private static extern long gsf_input_size(IntPtr input);

        [DllImport("libgsf-1.so.114")]
        private static extern IntPtr gsf_input_read(IntPtr input, UIntPtr numBytes, byte[] buffer);

        [DllImport("libgobject-2.0.so.0")]
        private static extern void g_object_unref(IntPtr gobject);
    }
}
