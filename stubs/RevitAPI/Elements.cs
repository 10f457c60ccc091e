// Stand-in for the Revit engine's elements (Autodesk.Revit.DB): each answers from its line of the model text (see ModelText.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Each element is built over a ModelLine and reads its attributes only when asked. An instance
    /// takes its meshes from its type and places them with its own transform. A link type keeps the
    /// document it loaded, and its link instances reach that document through their type.
    /// </summary>
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Doors = -2000001,
        OST_Windows = -2000002,
        OST_Stairs = -2000003
    }

    public enum BuiltInParameter
    {
        SYMBOL_FAMILY_NAME_PARAM,
        SYMBOL_NAME_PARAM
    }

    public enum CategoryType
    {
        Model
    }

    public enum ViewDetailLevel
    {
        Undefined,
        Coarse,
        Medium,
        Fine
    }

    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public int IntegerValue { get; }

        public override bool Equals(object obj) => obj is ElementId other && other.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a?.IntegerValue == b?.IntegerValue;
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Category : IDisposable
    {
        internal Category(int id, string name)
        {
            Id = new ElementId(id);
            Name = name;
        }

        public ElementId Id { get; }
        public string Name { get; }
        /// <summary>
        /// Every category is a model category here, whereas Revit also reports annotation,
        /// analytical and internal categories.
        /// </summary>
        public CategoryType CategoryType => CategoryType.Model;

        public void Dispose()
        {
        }
    }

    public class Element
    {
        internal readonly ModelLine Line;

        internal Element(Document document, ModelLine line)
        {
            Document = document;
            Line = line;
            Id = new ElementId(line.Id);
        }

        public ElementId Id { get; }
        public Document Document { get; }
        public virtual string Name => Line.Get("name") ?? Type?.Name ?? string.Empty;
        public Category Category => Document.GetCategory(Line.Get("category") ?? Type?.Line.Get("category"));
        public ElementId CreatedPhaseId => Line.GetId("phase");
        public ParameterSet Parameters => new ParameterSet(Line.Children.Where(c => c.Kind == "param").Select(p => new Parameter(Document, p)));

        internal ElementType Type => Document.GetElement(GetTypeId()) as ElementType;

        // Geometry as the exporter walks it: own meshes, or the symbol's placed by the instance
        internal virtual IEnumerable<MeshDefinition> Meshes => Line.Children.Where(c => c.Kind == "mesh").Select(m => new MeshDefinition(m));
        internal virtual Transform GeometryTransform => Transform.Identity;

        public ElementId GetTypeId() => Line.GetId("type");

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            ElementType type = this as ElementType ?? Type;
            string value = parameterId == BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM ? type?.FamilyName : type?.Name;
            return type == null ? null : new Parameter(parameterId.ToString(), value);
        }

        /// <summary>
        /// The options are ignored here, whereas Revit picks geometry by their detail level and
        /// view; this GeometryElement holds only the bounding box of every transformed mesh point.
        /// </summary>
        public GeometryElement get_Geometry(Options options)
        {
            var points = Meshes.SelectMany(m => m.Points).Select(GeometryTransform.OfPoint).ToList();
            return points.Any() ? new GeometryElement(points) : null;
        }

        /// <summary>
        /// This is always true here, whereas Revit answers for each element and view.
        /// </summary>
        public bool CanBeHidden(View view) => true;
    }

    public class ElementType : Element
    {
        internal ElementType(Document document, ModelLine line) : base(document, line)
        {
        }

        internal string FamilyName => Line.Get("family");
    }

    public class ViewFamilyType : ElementType
    {
        internal ViewFamilyType(Document document, ModelLine line) : base(document, line)
        {
        }
    }

    public class FamilyInstance : Element
    {
        internal FamilyInstance(Document document, ModelLine line) : base(document, line)
        {
        }

        public bool HandFlipped => Line.GetBool("handflipped");
        public bool FacingFlipped => Line.GetBool("facingflipped");

        internal override IEnumerable<MeshDefinition> Meshes => Type?.Meshes ?? Enumerable.Empty<MeshDefinition>();
        internal override Transform GeometryTransform => Line.GetTransform();

        public bool HasModifiedGeometry() => Line.GetBool("modified");

        /// <summary>
        /// The phase is ignored here, whereas Revit gives the room the instance stands in at that
        /// phase.
        /// </summary>
        public Architecture.Room get_Room(Phase phase) => Document.GetElement(Line.GetId("room")) as Architecture.Room;
        public Architecture.Room get_ToRoom(Phase phase) => Document.GetElement(Line.GetId("toroom")) as Architecture.Room;
        public Architecture.Room get_FromRoom(Phase phase) => Document.GetElement(Line.GetId("fromroom")) as Architecture.Room;
    }

    public class Phase : Element
    {
        internal Phase(Document document, ModelLine line) : base(document, line)
        {
        }
    }

    public class Material : Element
    {
        internal Material(Document document, ModelLine line) : base(document, line)
        {
        }
    }

    public class RevitLinkType : ElementType
    {
        internal Document LinkedDocument;

        internal RevitLinkType(Document document, ModelLine line) : base(document, line)
        {
        }

        public ExternalFileReference GetExternalFileReference()
        {
            string folder = System.IO.Path.GetDirectoryName(Document.PathName);
            return new ExternalFileReference(new FilePath(System.IO.Path.Combine(folder, Line.Get("path"))));
        }

        /// <summary>
        /// The workset configuration is ignored here, whereas Revit uses it to choose which
        /// worksets of the link it opens.
        /// </summary>
        public LinkLoadResult LoadFrom(ModelPath path, WorksetConfiguration config)
        {
            try
            {
                LinkedDocument = ModelText.Open(Document.Application, path.Path);
                return new LinkLoadResult(LinkLoadResultType.LinkLoaded);
            }
            catch (System.IO.IOException)
            {
                return new LinkLoadResult(LinkLoadResultType.LinkNotFound);
            }
            catch (Exception)
            {
                return new LinkLoadResult(LinkLoadResultType.CannotLoad);
            }
        }
    }

    public class RevitLinkInstance : Element
    {
        internal RevitLinkInstance(Document document, ModelLine line) : base(document, line)
        {
        }

        internal Document LinkedDocument => (Type as RevitLinkType)?.LinkedDocument;
        internal override IEnumerable<MeshDefinition> Meshes => Enumerable.Empty<MeshDefinition>();
    }

    public class Options
    {
    }

    public class GeometryElement
    {
        private readonly BoundingBoxXYZ _box;

        internal GeometryElement(IList<XYZ> points)
        {
            _box = new BoundingBoxXYZ
            {
                Min = new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                Max = new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z))
            };
        }

        public BoundingBoxXYZ GetBoundingBox() => _box;
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId)
        {
            TypeId = typeId;
        }

        public string TypeId { get; }

        public override bool Equals(object obj) => obj is ForgeTypeId other && other.TypeId == TypeId;
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");

        public static class Boolean
        {
            public static ForgeTypeId YesNo { get; } = new ForgeTypeId("spec:bool");
        }

        public static class String
        {
            public static ForgeTypeId Text { get; } = new ForgeTypeId("spec:string");
        }

        public static class Int
        {
            public static ForgeTypeId Integer { get; } = new ForgeTypeId("spec:int");
        }

        internal static ForgeTypeId Find(string name)
        {
            return typeof(SpecTypeId).GetNestedTypes().Concat(new[] { typeof(SpecTypeId) })
                .Select(t => t.GetProperty(name)).FirstOrDefault(p => p != null)?.GetValue(null) as ForgeTypeId;
        }
    }

    public static class UnitTypeId
    {
        // Units by their length in meters
        internal static readonly Dictionary<string, double> Meters = new Dictionary<string, double>
        {
            { "unit:meters", 1 }, { "unit:centimeters", 0.01 }, { "unit:millimeters", 0.001 },
            { "unit:feet", 0.3048 }, { "unit:inches", 0.0254 }, { "unit:fractionalInches", 0.0254 }
        };

        public static ForgeTypeId FractionalInches { get; } = new ForgeTypeId("unit:fractionalInches");
    }

    public static class UnitUtils
    {
        /// <summary>
        /// Only the length units of the Meters table convert here, and any other unit throws
        /// KeyNotFoundException; Revit converts other kinds of units too.
        /// </summary>
        public static double Convert(double value, ForgeTypeId currentUnit, ForgeTypeId desiredUnit)
        {
            return value * UnitTypeId.Meters[currentUnit.TypeId] / UnitTypeId.Meters[desiredUnit.TypeId];
        }
    }

    public class Definition
    {
        private readonly ForgeTypeId _dataType;

        internal Definition(string name, ForgeTypeId dataType)
        {
            Name = name;
            _dataType = dataType;
        }

        public string Name { get; }

        public ForgeTypeId GetDataType() => _dataType;
    }

    public class Parameter
    {
        private readonly Document _document;
        private readonly ModelLine _line;

        internal Parameter(Document document, ModelLine line)
        {
            _document = document;
            _line = line;
            Definition = new Definition(line.Get("name"), SpecTypeId.Find(line.Get("spec") ?? "Text") ?? new ForgeTypeId("spec:" + line.Get("spec")));
            StorageType = (StorageType)Enum.Parse(typeof(StorageType), line.Get("storage") ?? "String");
        }

        internal Parameter(string name, string value) : this(null, new ModelLine("param", 0, new Dictionary<string, string> { { "name", name }, { "value", value } }))
        {
        }

        public Definition Definition { get; }
        public StorageType StorageType { get; }

        public int AsInteger() => _line.GetInt("value", 0);
        public string AsString() => _line.Get("value");
        public string AsValueString() => _line.Get("display") ?? _line.Get("value");
        public ElementId AsElementId() => _line.GetId("value");
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> _parameters;

        public ParameterSet()
        {
            _parameters = new List<Parameter>();
        }

        internal ParameterSet(IEnumerable<Parameter> parameters)
        {
            _parameters = parameters.ToList();
        }

        public IEnumerator GetEnumerator() => _parameters.GetEnumerator();
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _elements = document.Elements;
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = (View3D)document.GetElement(viewId);
            _elements = document.ModelElements.Where(e => !view.HiddenElements.Contains(e.Id));
        }

        public FilteredElementCollector OfClass(Type type)
        {
            _elements = _elements.Where(type.IsInstanceOfType);
            return this;
        }

        public IEnumerator<Element> GetElementIterator() => _elements.GetEnumerator();
        public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        Committed
    }

    public class Transaction : IDisposable
    {
        private TransactionStatus _status;

        public Transaction(Document document)
        {
        }

        public TransactionStatus Start(string name)
        {
            return _status = TransactionStatus.Started;
        }

        /// <summary>
        /// Start and Commit only track a status here. Revit's Commit runs failure processing and
        /// can roll back, and committing a transaction that was never started throws there instead
        /// of returning the status unchanged.
        /// </summary>
        public TransactionStatus Commit()
        {
            return _status = _status == TransactionStatus.Started ? TransactionStatus.Committed : _status;
        }

        /// <summary>
        /// Disposing does nothing here, whereas Revit rolls back a transaction that was started but
        /// not committed.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : Element
    {
        internal Room(Document document, ModelLine line) : base(document, line)
        {
        }
    }

    public class TopographySurface : Element
    {
        internal TopographySurface(Document document, ModelLine line) : base(document, line)
        {
        }

        public bool IsSiteSubRegion => Line.GetBool("subregion");
    }
}
