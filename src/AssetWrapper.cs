/*
 * Wraps a Revit asset object from either of two Revit namespaces and reads its name, validity,
 * size and properties through reflection. The index and name lookups are resolved once in the
 * constructor, trying the named method first and then the matching indexer getter. Each property
 * object found is returned as an AssetPropertyWrapper.
 */
using System;
using System.Reflection;

namespace RevitConverter
{
    public class AssetWrapper
    {
        private static readonly string ASSET_PROPERTY_NAME = "Name";
        private static readonly string ASSET_PROPERTY_ISVALIDOBJECT = "IsValidObject";
        private static readonly string ASSET_PROPERTY_SIZE = "Size";

        private readonly object _asset;
        private readonly Type _type;
        private readonly MethodInfo _assetGetMethod;
        private readonly MethodInfo _assetFindByNameMethod;

        public AssetWrapper(object asset)
        {
            string aNamespace = asset.GetType().Namespace;
            if (aNamespace != "Autodesk.Revit.Utility" && aNamespace != "Autodesk.Revit.DB.Visual")
            {
                throw new ArgumentException("'asset' should be of type Autodesk.Revit.Utility.Asset or Autodesk.Revit.DB.Visual.Asset but instead was " + aNamespace);
            }

            _asset = asset;
            _type = asset.GetType();
            // Uses Get(int) when the type has it, otherwise the getter of the int indexer.
            _assetGetMethod = asset.GetType().GetMethod("Get");
            if (_assetGetMethod == null)
            {
                _assetGetMethod = _type.GetMethod("get_Item", new Type[] { typeof(int) });
            }
            // Uses FindByName when the type has it, otherwise the getter of the string indexer.
            _assetFindByNameMethod = asset.GetType().GetMethod("FindByName");
            if (_assetFindByNameMethod == null)
            {
                _assetFindByNameMethod = _type.GetMethod("get_Item", new Type[] { typeof(string) });
            }
        }

        public string Name
        {
            get
            {
                return (string)_type.GetProperty(ASSET_PROPERTY_NAME).GetValue(_asset);
            }
        }

        public bool IsValidObject
        {
            get
            {
                return (bool)_type.GetProperty(ASSET_PROPERTY_ISVALIDOBJECT).GetValue(_asset);
            }
        }

        public int Size
        {
            get
            {
                return (int)_type.GetProperty(ASSET_PROPERTY_SIZE).GetValue(_asset);
            }
        }

        public AssetPropertyWrapper Get(int idx)
        {
            object obj = _assetGetMethod.Invoke(_asset, new object[] { idx });
            // A null from the underlying lookup is passed on as null instead of being wrapped,
            // since the AssetPropertyWrapper constructor calls GetType on its argument.
            if (obj == null)
            {
                return null;
            }

            return new AssetPropertyWrapper(obj);
        }

        public AssetPropertyWrapper FindByName(string name)
        {
            object obj = _assetFindByNameMethod.Invoke(_asset, new object[] { name });
            if (obj == null)
            {
                return null;
            }

            return new AssetPropertyWrapper(obj);
        }
    }
}
