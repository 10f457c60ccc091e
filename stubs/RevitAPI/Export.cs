// Stand-in for the Revit engine's CustomExporter (Autodesk.Revit.DB): walks a view of the model and calls the IExportContext for what it holds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum RenderNodeAction
    {
        Proceed,
        Skip
    }

    public enum DistributionOfNormals
    {
        AtEachPoint,
        OnePerFace,
        Uniform
    }

    public interface IExportContext
    {
        bool Start();
        void Finish();
        bool IsCanceled();
        RenderNodeAction OnViewBegin(ViewNode node);
        void OnViewEnd(ElementId elementId);
        RenderNodeAction OnElementBegin(ElementId elementId);
        void OnElementEnd(ElementId elementId);
        RenderNodeAction OnInstanceBegin(InstanceNode node);
        void OnInstanceEnd(InstanceNode node);
        RenderNodeAction OnLinkBegin(LinkNode node);
        void OnLinkEnd(LinkNode node);
        RenderNodeAction OnFaceBegin(FaceNode node);
        void OnFaceEnd(FaceNode node);
        void OnMaterial(MaterialNode node);
        void OnPolymesh(PolymeshTopology node);
        void OnLight(LightNode node);
        void OnRPC(RPCNode node);
    }

    public class CustomExporter : IDisposable
    {
        private readonly IExportContext _context;

        /// <summary>
        /// The document argument is ignored here, since Export reads elements from the view's own
        /// document, and neither argument is checked for null, whereas Revit rejects a null
        /// argument with an exception.
        /// </summary>
        public CustomExporter(Document document, IExportContext context)
        {
            _context = context;
        }

        public void Export(View3D view)
        {
            if (!_context.Start())
                return;

            if (_context.OnViewBegin(new ViewNode(view)) == RenderNodeAction.Proceed)
            {
                BoundingBoxXYZ sectionBox = view.IsSectionBoxActive ? view.GetSectionBox() : null;
                foreach (Element element in new FilteredElementCollector(view.Document, view.Id))
                {
                    if (_context.IsCanceled())
                        break;
                    if (sectionBox != null && IsOutside(element.get_Geometry(new Options())?.GetBoundingBox(), sectionBox))
                        continue;

                    ExportElement(element, view.DetailLevel);
                    view.Document.Application.ReportProgress();
                }
            }
            _context.OnViewEnd(view.Id);
            _context.Finish();
        }

        private static bool IsOutside(BoundingBoxXYZ box, BoundingBoxXYZ sectionBox)
        {
            return box != null && (box.Max.X < sectionBox.Min.X || box.Max.Y < sectionBox.Min.Y || box.Max.Z < sectionBox.Min.Z ||
                box.Min.X > sectionBox.Max.X || box.Min.Y > sectionBox.Max.Y || box.Min.Z > sectionBox.Max.Z);
        }

        private void ExportElement(Element element, ViewDetailLevel detailLevel)
        {
            if (_context.OnElementBegin(element.Id) == RenderNodeAction.Proceed)
            {
                if (element is RevitLinkInstance link)
                {
                    if (link.LinkedDocument != null)
                    {
                        var node = new LinkNode(element.Line.GetTransform(), link.LinkedDocument);
                        if (_context.OnLinkBegin(node) == RenderNodeAction.Proceed)
                        {
                            foreach (Element linkedElement in link.LinkedDocument.ModelElements)
                            {
                                ExportElement(linkedElement, detailLevel);
                            }
                        }
                        _context.OnLinkEnd(node);
                    }
                }
                else if (element is FamilyInstance instance)
                {
                    var node = new InstanceNode(instance.GeometryTransform, instance.GetTypeId());
                    if (_context.OnInstanceBegin(node) == RenderNodeAction.Proceed)
                    {
                        ExportMeshes(element, detailLevel);
                        foreach (ModelLine content in instance.Type?.Line.Children ?? new List<ModelLine>())
                        {
                            if (content.Kind == "light")
                                _context.OnLight(new LightNode(content.GetTransform(), element.Document.Assets[content.GetInt("asset", 0)]));
                            else if (content.Kind == "rpc")
                                _context.OnRPC(new RPCNode(content.GetTransform(), element.Document.Assets[content.GetInt("asset", 0)]));
                        }
                    }
                    _context.OnInstanceEnd(node);
                }
                else
                {
                    ExportMeshes(element, detailLevel);
                }
            }
            _context.OnElementEnd(element.Id);
        }

        private void ExportMeshes(Element element, ViewDetailLevel detailLevel)
        {
            foreach (MeshDefinition mesh in element.Meshes.Where(m => m.IsShownAt(detailLevel)))
            {
                _context.OnMaterial(new MaterialNode(mesh.MaterialId, element.Document.GetElement(mesh.MaterialId) as Material));
                var face = new FaceNode();
                // OnFaceBegin and OnFaceEnd run for every shown mesh in this stub, unlike Revit,
                // which raises them only when the exporter is set up to include faces.
                if (_context.OnFaceBegin(face) == RenderNodeAction.Proceed)
                {
                    _context.OnPolymesh(new PolymeshTopology(mesh));
                }
                _context.OnFaceEnd(face);
            }
        }

        /// <summary>
        /// The body is empty in this stub, unlike Revit, where disposing the exporter releases the
        /// native object behind it.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public abstract class RenderNode : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class ViewNode : RenderNode
    {
        private readonly View3D _view;

        internal ViewNode(View3D view)
        {
            _view = view;
        }

        public ElementId ViewId => _view.Id;
        /// <summary>
        /// The value is stored but never read by this stub's exporter, whereas Revit uses the value
        /// set during OnViewBegin to choose how finely faces are tessellated.
        /// </summary>
        public int LevelOfDetail { get; set; }

        public CameraInfo GetCameraInfo() => new CameraInfo(_view.Line);
    }

    public class CameraInfo
    {
        private readonly ModelLine _line;

        internal CameraInfo(ModelLine line)
        {
            _line = line;
        }

        public bool IsPespective => _line.GetBool("perspective");
        public double TargetDistance => _line.GetNumber("target");
        public double NearDistance => _line.GetNumber("near");
        public double FarDistance => _line.GetNumber("far");
        public double HorizontalExtent => _line.GetNumber("extent");
    }

    public class InstanceNode : RenderNode
    {
        private readonly Transform _transform;
        private readonly ElementId _symbolId;

        internal InstanceNode(Transform transform, ElementId symbolId)
        {
            _transform = transform;
            _symbolId = symbolId;
        }

        public Transform GetTransform() => _transform;
        public ElementId GetSymbolId() => _symbolId;
    }

    public class LinkNode : RenderNode
    {
        private readonly Transform _transform;
        private readonly Document _document;

        internal LinkNode(Transform transform, Document document)
        {
            _transform = transform;
            _document = document;
        }

        public Transform GetTransform() => _transform;
        public Document GetDocument() => _document;
    }

    public class FaceNode : RenderNode
    {
    }

    public class MaterialNode : RenderNode
    {
        private readonly Material _material;

        internal MaterialNode(ElementId materialId, Material material)
        {
            MaterialId = material == null ? ElementId.InvalidElementId : materialId;
            _material = material;
        }

        public ElementId MaterialId { get; }
        public bool HasOverriddenAppearance => _material?.Line.Get("override") != null;
        public Color Color => _material?.Line.GetNumbers("color") is double[] rgb ? new Color((byte)rgb[0], (byte)rgb[1], (byte)rgb[2]) : new Color();
        public int Glossiness => _material?.Line.GetInt("glossiness", 0) ?? 0;
        public double Transparency => _material?.Line.GetNumber("transparency") ?? 0;

        public Visual.Asset GetAppearance() => GetAsset("appearance");
        public Visual.Asset GetAppearanceOverride() => GetAsset("override");

        private Visual.Asset GetAsset(string key)
        {
            return _material != null && _material.Document.Assets.TryGetValue(_material.Line.GetInt(key, 0), out Visual.Asset asset)
                ? asset
                : new Visual.Asset(null);
        }
    }

    public abstract class ContentNode : RenderNode
    {
        private readonly Transform _transform;
        private readonly Visual.Asset _asset;

        internal ContentNode(Transform transform, Visual.Asset asset)
        {
            _transform = transform;
            _asset = asset;
        }

        public Transform GetTransform() => _transform;
        public Visual.Asset GetAsset() => _asset;
    }

    public class LightNode : ContentNode
    {
        internal LightNode(Transform transform, Visual.Asset asset) : base(transform, asset)
        {
        }
    }

    public class RPCNode : ContentNode
    {
        internal RPCNode(Transform transform, Visual.Asset asset) : base(transform, asset)
        {
        }
    }

    public struct PolymeshFacet
    {
        internal PolymeshFacet(int v1, int v2, int v3)
        {
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }

        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
    }

    public class PolymeshTopology : RenderNode
    {
        private readonly MeshDefinition _mesh;

        internal PolymeshTopology(MeshDefinition mesh)
        {
            _mesh = mesh;
        }

        public int NumberOfPoints => _mesh.Points.Count;
        public int NumberOfFacets => _mesh.Facets.Count;
        public int NumberOfNormals => _mesh.Normals.Count;
        public int NumberOfUVs => _mesh.UVs.Count;
        public DistributionOfNormals DistributionOfNormals => _mesh.Distribution;

        public IList<XYZ> GetPoints() => _mesh.Points;
        public IList<PolymeshFacet> GetFacets() => _mesh.Facets;
        public IList<XYZ> GetNormals() => _mesh.Normals;
        public IList<UV> GetUVs() => _mesh.UVs;
    }

    // A mesh line of the model: points, triangles, normals (one per face when the model gives none), UVs, and the detail levels that show it
    internal class MeshDefinition
    {
        internal MeshDefinition(ModelLine line)
        {
            MaterialId = line.GetId("material");
            Points = line.GetTuples("points").Select(p => new XYZ(p[0], p[1], p[2])).ToList();
            Facets = line.GetTuples("facets").Select(f => new PolymeshFacet((int)f[0], (int)f[1], (int)f[2])).ToList();
            UVs = line.GetTuples("uvs").Select(uv => new UV(uv[0], uv[1])).ToList();
            Normals = line.GetTuples("normals").Select(n => new XYZ(n[0], n[1], n[2])).ToList();
            Distribution = (DistributionOfNormals)Enum.Parse(typeof(DistributionOfNormals), line.Get("distribution") ?? "OnePerFace");
            if (!Normals.Any())
            {
                Distribution = DistributionOfNormals.OnePerFace;
                Normals = Facets.Select(f => (Points[f.V2] - Points[f.V1]).CrossProduct(Points[f.V3] - Points[f.V1]).Normalize()).ToList();
            }
            _detailLevels = line.Get("detail")?.Split(',');
        }

        private readonly string[] _detailLevels;

        internal ElementId MaterialId { get; }
        internal IList<XYZ> Points { get; }
        internal IList<PolymeshFacet> Facets { get; }
        internal IList<XYZ> Normals { get; }
        internal IList<UV> UVs { get; }
        internal DistributionOfNormals Distribution { get; }

        internal bool IsShownAt(ViewDetailLevel detailLevel) => _detailLevels == null || _detailLevels.Contains(detailLevel.ToString());
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetPropertyType
    {
        Unknown,
        Boolean,
        Enumeration,
        Integer,
        Float,
        Double1,
        Double2,
        Double3,
        Double4,
        Double44,
        String,
        Time,
        Distance,
        Asset,
        Longlong,
        ULonglong,
        Float3
    }

    public class AssetProperty
    {
        internal readonly List<AssetProperty> Connected = new List<AssetProperty>();
        internal ForgeTypeId Unit;

        internal AssetProperty(string name, AssetPropertyType type, object value)
        {
            Name = name;
            Type = type;
            Value = value;
        }

        public string Name { get; }
        public AssetPropertyType Type { get; }
        public object Value { get; internal set; }

        public object GetValue() => Value;
        public IList<double> GetValueAsDoubles() => Value as double[];
        public IList<AssetProperty> GetAllConnectedProperties() => Connected;
        public ForgeTypeId GetUnitTypeId() => Unit;
    }

    public class Asset : AssetProperty
    {
        internal readonly List<AssetProperty> Properties = new List<AssetProperty>();

        internal Asset(string name) : base(name, AssetPropertyType.Asset, null)
        {
        }

        public bool IsValidObject => Name != null;
        public int Size => Properties.Count;

        public AssetProperty Get(int index) => Properties[index];
        public AssetProperty FindByName(string name) => Properties.FirstOrDefault(p => p.Name == name);
    }
}
