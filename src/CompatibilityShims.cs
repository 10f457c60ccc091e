/*
 * Resolves, by reflection, Revit API members whose names or signatures differ between API
 * versions, and exposes them as extension methods so callers make one call for all versions.
 * Initialize must run before any shim. It fills the static MethodInfo and PropertyInfo fields,
 * trying one member first and falling back to the other, and throws TypeLoadException when neither
 * of a required pair exists. It then calls ParameterTypeWrapper.Initialize, which reads the two
 * public Definition members set just before it. Each shim afterwards only invokes the stored
 * member, so a member left null fails at call time.
 */
using System;
using System.Linq;
using System.Reflection;

using Autodesk.Revit.DB;
using ContentNodeVisual = Autodesk.Revit.DB.ContentNode;

namespace RevitConverter
{
    public static class CompatibilityShims
    {
        static MethodInfo _customExporterExportMethod = null;

        static MethodInfo _contentNodeGetAssetMethod = null;

        static MethodInfo _projectLocationGetProjectPositionMethod = null;

        static MethodInfo _materialNodeGetAppearanceMethod = null;
        static MethodInfo _materialNodeGetAppearanceOverrideMethod = null;

        //Looked up by name because a compile-time reference to a method removed from the API causes an exception
        static MethodInfo _revitInitMethod = null;

        /// <summary>
        /// Public because ParameterTypeWrapper decides its backing type from which of these two is
        /// non-null.
        /// </summary>
        public static PropertyInfo DefinitionParameterTypeProperty { get; private set; } = null;
        public static MethodInfo DefinitionGetDataTypeMethod { get; private set; } = null;

        static MethodInfo _revitLinkTypeLoadFromMethod = null;

        static MethodInfo _instanceNodeGetSymbolIdMethod = null;
        static MethodInfo _instanceNodeGetSymbolGeometryIdMethod = null;
        static PropertyInfo _symbolGeometryIdSymbolIdProperty = null;

        /// <summary>
        /// Lets reflection perform a cast to a type known only at run time, by building
        /// Cast&lt;T&gt; with MakeGenericMethod.
        /// </summary>
        public static T Cast<T>(object o)
        {
            return (T)o;
        }

        public static void Initialize()
        {
            // Prefers the overload taking View and falls back to the one taking View3D; ExportShim
            // passes a View3D to whichever was found.
            _customExporterExportMethod = typeof(CustomExporter).GetMethod("Export", new Type[] { typeof(View) });
            if (_customExporterExportMethod == null)
            {
                _customExporterExportMethod = typeof(CustomExporter).GetMethod("Export", new Type[] { typeof(View3D) });
            }

            _contentNodeGetAssetMethod = typeof(ContentNodeVisual).GetMethod("GetAsset");

            _projectLocationGetProjectPositionMethod = typeof(ProjectLocation).GetMethod("GetProjectPosition");
            if (_projectLocationGetProjectPositionMethod == null)
            {
                // When no GetProjectPosition method exists, the ProjectPosition getter is used
                // instead and is invoked with the same single XYZ argument.
                _projectLocationGetProjectPositionMethod = typeof(ProjectLocation).GetMethod("get_ProjectPosition");
            }

            _revitLinkTypeLoadFromMethod = typeof(RevitLinkType).GetMethod("LoadFrom", new Type[] { typeof(ModelPath), typeof(WorksetConfiguration) });

            _materialNodeGetAppearanceMethod = typeof(MaterialNode).GetMethod("GetAppearance");
            _materialNodeGetAppearanceOverrideMethod = typeof(MaterialNode).GetMethod("GetAppearanceOverride");

            _revitInitMethod = typeof(Autodesk.Revit.Product).GetMethod("Initialize_ForAutodeskInternalUseOnly", new Type[] { typeof(ClientApplicationId), typeof(string) });
            if (_revitInitMethod == null)
            {
                _revitInitMethod = typeof(Autodesk.Revit.Product).GetMethod("Init", new Type[] { typeof(ClientApplicationId), typeof(string) });
            }

            DefinitionParameterTypeProperty = typeof(Definition).GetProperty("ParameterType");
            DefinitionGetDataTypeMethod = typeof(Definition).GetMethod("GetDataType", Type.EmptyTypes);
            // At least one of the two is required; both may be present.
            if (DefinitionParameterTypeProperty == null && DefinitionGetDataTypeMethod == null)
            {
                throw new TypeLoadException("No members found for Definition.ParameterType or Definition.GetDataType()");
            }

            // Must follow the two Definition lookups above, which it reads.
            ParameterTypeWrapper.Initialize();

            _instanceNodeGetSymbolIdMethod = typeof(InstanceNode).GetMethod("GetSymbolId");
            _instanceNodeGetSymbolGeometryIdMethod = typeof(InstanceNode).GetMethod("GetSymbolGeometryId");
            if (_instanceNodeGetSymbolIdMethod == null && _instanceNodeGetSymbolGeometryIdMethod == null)
            {
                throw new TypeLoadException("No members found for InstanceNode.GetSymbolId or InstanceNode.GetSymbolGeometryId");
            }

            // Type.GetType returns null when the type is not found in RevitAPI, and the SymbolId
            // property is then left unset.
            Type symbolGeometryIdType = Type.GetType("Autodesk.Revit.DB.SymbolGeometryId, RevitAPI");
            if (symbolGeometryIdType != null)
            {
                _symbolGeometryIdSymbolIdProperty = symbolGeometryIdType.GetProperty("SymbolId");
            }
        }

        public static ProjectPosition GetProjectPositionShim(this ProjectLocation projectLocation, XYZ xyz)
        {
            return (ProjectPosition)_projectLocationGetProjectPositionMethod.Invoke(projectLocation, new object[] { xyz });
        }

        public static AssetWrapper GetAssetShim(this ContentNodeVisual node)
        {
            return new AssetWrapper(_contentNodeGetAssetMethod.Invoke(node, new object[] { }));
        }

        public static AssetWrapper GetAppearanceShim(this MaterialNode materialNode)
        {
            return new AssetWrapper(_materialNodeGetAppearanceMethod.Invoke(materialNode, new object[] { }));
        }

        public static AssetWrapper GetAppearanceOverrideShim(this MaterialNode materialNode)
        {
            return new AssetWrapper(_materialNodeGetAppearanceOverrideMethod.Invoke(materialNode, new object[] { }));
        }

        public static ElementId GetSymbolIdShim(this InstanceNode instanceNode)
        {
            // Prefers getting the symbol geometry id and reading its SymbolId property, and
            // otherwise calls GetSymbolId directly.
            if (_instanceNodeGetSymbolGeometryIdMethod != null)
            {
                var symbolGeometryId = _instanceNodeGetSymbolGeometryIdMethod.Invoke(instanceNode, new object[] { });
                return (ElementId)_symbolGeometryIdSymbolIdProperty.GetValue(symbolGeometryId);
            }
            else
            {
                return (ElementId)_instanceNodeGetSymbolIdMethod.Invoke(instanceNode, new object[] { });
            }
        }

        public static void ExportShim(this CustomExporter exporter, View3D view)
        {
            _customExporterExportMethod.Invoke(exporter, new object[] { view });
        }

        public static void InitShim(this Autodesk.Revit.Product product, ClientApplicationId clientApplicationId, string clientData)
        {
            _revitInitMethod.Invoke(product, new object[] { clientApplicationId, clientData });
        }

        public static LinkLoadResultTypeWrapper LoadFromShim(this RevitLinkType link, ModelPath modelPath, WorksetConfiguration worksetConfig)
        {
            var loadResult = _revitLinkTypeLoadFromMethod.Invoke(link, new object[] { modelPath, worksetConfig });
            // The returned object is read through its LoadResult property, and that enum value is
            // cast to the wrapper enum by numeric value.
            var loadResultType = loadResult.GetType().GetProperty("LoadResult").GetValue(loadResult);
            return (LinkLoadResultTypeWrapper)loadResultType;
        }

        public static ParameterTypeWrapper ParameterTypeShim(this Definition definition)
        {
            // Every call creates a new wrapper, which reads the definition's type at construction.
            return new ParameterTypeWrapper(definition);
        }
    }
}
