/*
 * Flattens a Revit appearance asset into a list of RevitAsset records with string-valued
 * properties, including every asset nested in or connected to its properties, and then enumerates
 * that list. The constructor calls ReadAsset, which reads each property through ReadAssetProperty.
 * That method calls back into ReadAsset for asset-typed properties and into itself for the first
 * connected property, so every record lands in the one mAssets list. A static counter shared by
 * all instances numbers the names of nested assets.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RevitConverter
{
    internal class AssetPropertyExtractor : IEnumerable
    {
        /// <summary>
        /// Filled only during construction. Because ReadAsset adds a record after reading its
        /// properties, nested assets appear before the asset that contains them.
        /// </summary>
        IList<RevitAsset> mAssets;

        public AssetPropertyExtractor(AssetWrapper asset, string name)
        {
            mAssets = new List<RevitAsset>();
            ReadAsset(asset, name);
        }

        public struct Property
        {
            public string name;
            public string value;
            /// <summary>
            /// 1 when the property has at least one connected property, else 0; connectedAssetId
            /// then holds the name returned for the first one.
            /// </summary>
            public int isConnected;
            public string connectedAssetId;
        }

        public struct RevitAsset
        {
            public string name;
            public string definitionId;
            /// <summary>
            /// 1 when the asset reports a positive Size, else 0; a null or invalid asset keeps the
            /// default 0.
            /// </summary>
            public int isModified;

            public IList<Property> properties;
        }

        void ReadAsset(AssetWrapper asset, string assetName)
        {
            RevitAsset revitAsset = new RevitAsset();

            revitAsset.name = assetName;
            IList<Property> properties = new List<Property>();

            // A null or invalid asset still yields a record, using the given name as its
            // definition id and an empty property list.
            if (asset == null || !asset.IsValidObject)
            {
                revitAsset.definitionId = assetName;
            }
            else
            {
                revitAsset.definitionId = asset.Name;
                // Strips a trailing "Schema" part, e.g. "GenericSchema" gives "Generic"; names
                // without it keep the full asset name.
                Match match = Regex.Match(asset.Name, @"(\w+)Schema");
                if (match.Success)
                {
                    revitAsset.definitionId = match.Groups[1].Value;
                }

                int count = asset.Size;

                if (count > 0)
                {
                    revitAsset.isModified = 1;
                }
                else
                {
                    revitAsset.isModified = 0;
                }

                // Properties are read in index order, and an asset-typed property adds its nested
                // asset to mAssets during this loop.
                for (int idx = 0; idx < count; idx++)
                {
                    var prop = asset.Get(idx);
                    properties.Add(ReadAssetProperty(prop, assetName));
                }
            }
            revitAsset.properties = properties;
            mAssets.Add(revitAsset);
        }

        /// <summary>
        /// Static, so it keeps counting across every extractor and every recursive call; it grows
        /// once for each property that has connected properties.
        /// </summary>
        static int _connectedPropertyCount = 0;

        Property ReadAssetProperty(AssetPropertyWrapper prop, string prefix)
        {
            var property = new Property();
            property.name = prop.Name;
            property.value = string.Empty;
            property.isConnected = 0;
            property.connectedAssetId = string.Empty;

            switch (prop.Type)
            {
                case AssetPropertyTypeWrapper.Boolean:
                    property.value = prop.GetBooleanValueAsString();
                    break;
                case AssetPropertyTypeWrapper.Enumeration:
                case AssetPropertyTypeWrapper.Integer:
                case AssetPropertyTypeWrapper.Float:
                case AssetPropertyTypeWrapper.Double1:
                case AssetPropertyTypeWrapper.Double2:
                case AssetPropertyTypeWrapper.Double44:
                case AssetPropertyTypeWrapper.String:
                case AssetPropertyTypeWrapper.Time:
                case AssetPropertyTypeWrapper.Longlong:
                case AssetPropertyTypeWrapper.ULonglong:
                    property.value = prop.GetValueAsString();
                    break;
                case AssetPropertyTypeWrapper.Distance:
                    property.value = prop.GetDistanceValueAsString();
                    break;

                case AssetPropertyTypeWrapper.Double3:
                case AssetPropertyTypeWrapper.Double4:
                    var arr = prop.GetValueAsDoubles();
                    if (arr != null)
                        property.value = AssetPropertyWrapper.GetEnumerableValueAsString((IEnumerable)arr);
                    break;
                case AssetPropertyTypeWrapper.Float3:
                    var xyz = prop.GetValue();
                    if (xyz != null)
                        property.value = xyz.ToString();
                    break;
                case AssetPropertyTypeWrapper.Asset:
                    // With prefix "Mat", property "bump" and a counter of 2 this gives
                    // "Mat_bump2", and the nested asset is recorded under that same name.
                    property.name = string.Format("{0}_{1}{2}", prefix, prop.Name, _connectedPropertyCount);

                    property.value = "Connected to an Asset";
                    ReadAsset(new AssetWrapper(prop.GetAssetProperty()), property.name);
                    break;
                default:
                    break;
            }

            var connectedAssetProperties = prop.GetAllConnectedProperties();
            // Only the first connected property is read: the counter is raised before the
            // recursive call and the loop breaks after one pass. For an asset-typed connected
            // property, the returned name is the generated one under which its asset was recorded,
            // so connectedAssetId points to that record.
            foreach (var connectedAssetProp in connectedAssetProperties)
            {
                _connectedPropertyCount++;
                property.connectedAssetId = ReadAssetProperty(new AssetPropertyWrapper(connectedAssetProp), prefix).name;
                property.isConnected = 1;
                break;
            }
            return property;
        }

        /// <summary>
        /// Yields boxed RevitAsset values in the order they were added.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return mAssets.GetEnumerator();
        }
    }
}
