/*
 * Gives typed access to a Revit asset property object whose runtime type lives in either of two
 * Revit namespaces. Its members are read by name through reflection on each call, so the code
 * compiles against one API yet runs with either. AssetPropertyExtractor uses it to turn each
 * property into a string: GetValueAsString for scalar and list values, GetDistanceValueAsString
 * for distances converted to fractional inches, and GetBooleanValueAsString for flags. List values
 * are joined by GetEnumerableValueAsString, which puts a "|" after every item.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitConverter
{
    public class AssetPropertyWrapper
    {
        private static readonly string ASSETPROPERTY_PROPERTY_NAME = "Name";
        private static readonly string ASSETPROPERTY_PROPERTY_TYPE = "Type";
        private static readonly string ASSETPROPERTY_PROPERTY_VALUE = "Value";
        private static readonly string ASSETPROPERTY_METHOD_GETVALUE = "GetValue";
        private static readonly string ASSETPROPERTY_METHOD_GETVALUEASDOUBLES = "GetValueAsDoubles";

        private readonly object _assetProperty;
        private readonly Type _type;

        public AssetPropertyWrapper(object assetProperty)
        {
            string aNamespace = assetProperty.GetType().Namespace;
            // Rejects objects from any other namespace with ArgumentException before anything is
            // stored.
            if (aNamespace != "Autodesk.Revit.Utility" && aNamespace != "Autodesk.Revit.DB.Visual")
            {
                throw new ArgumentException("'assetProperty' should be of type Autodesk.Revit.Utility.Asset or Autodesk.Revit.DB.Visual.Asset but instead was " + aNamespace);
            }

            _assetProperty = assetProperty;
            _type = assetProperty.GetType();
        }

        public string Name
        {
            get
            {
                return (string)_type.GetProperty(ASSETPROPERTY_PROPERTY_NAME).GetValue(_assetProperty);
            }
        }

        public AssetPropertyTypeWrapper Type
        {
            get
            {
                // The boxed Revit enum is cast straight to the wrapper enum, so the two are
                // matched by numeric value.
                return (AssetPropertyTypeWrapper)_type.GetProperty(ASSETPROPERTY_PROPERTY_TYPE).GetValue(_assetProperty);
            }
        }

        public object Value
        {
            get
            {
                return _type.GetProperty(ASSETPROPERTY_PROPERTY_VALUE).GetValue(_assetProperty);
            }
        }

        public object GetValue()
        {
            return _type.GetMethod(ASSETPROPERTY_METHOD_GETVALUE).Invoke(_assetProperty, new object[] { });
        }

        public object GetValueAsDoubles()
        {
            // When the runtime type has no GetValueAsDoubles method, this falls back to the Value
            // property.
            var methodInfo = _type.GetMethod(ASSETPROPERTY_METHOD_GETVALUEASDOUBLES);
            if (methodInfo != null)
            {
                return methodInfo.Invoke(_assetProperty, new object[] { });
            }
            else
            {
                return Value;
            }
        }

        public IList GetAllConnectedProperties()
        {
            return (IList)_assetProperty.GetType().GetMethod("GetAllConnectedProperties").Invoke(_assetProperty, new object[] { });
        }

        public string GetValueAsString()
        {
            var value = Value;
            if (value == null)
            {
                return string.Empty;
            }
            // Strings are enumerable but must stay whole, so only other enumerables are joined; a
            // double array {1, 2} becomes "1|2|".
            if (!(value is string) && value is IEnumerable)
            {
                return GetEnumerableValueAsString(value as IEnumerable);
            }
            // Invariant culture keeps a decimal point whatever the machine locale, so 0.5 stays
            // "0.5".
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public string GetDistanceValueAsString()
        {
            if (Type != AssetPropertyTypeWrapper.Distance)
            {
                throw new InvalidOperationException("GetDistanceValueAsString can only be called on asset of type AssetPropertyDistance");
            }

            object value = Value;
            double conversionFactor;

            // Newer APIs convert units with ForgeTypeId, older ones with DisplayUnitType; both overloads of UnitUtils.Convert() share the same name
            var getUnitTypeIdMethod = _type.GetMethod("GetUnitTypeId");
            // The branch is chosen by whether the runtime property type has GetUnitTypeId. In both
            // branches the factor is what 1.0 in the property's own unit converts to in fractional
            // inches.
            if (getUnitTypeIdMethod != null)
            {
                // UnitTypeId is resolved by name at run time, and its static FractionalInches
                // getter is invoked with no target.
                var fractionalInchesUnitTypeId = System.Type.GetType("Autodesk.Revit.DB.UnitTypeId, RevitAPI").GetMethod("get_FractionalInches").Invoke(null, Array.Empty<object>());
                var pointAssetPropUnitTypeId = getUnitTypeIdMethod.Invoke(GetAssetProperty(), Array.Empty<object>());
                // Single throws if no Convert overload, or more than one, has a ForgeTypeId second
                // parameter.
                conversionFactor = (double)typeof(UnitUtils).GetMethods().Single(m => m.Name == "Convert" && m.GetParameters().Length == 3 && m.GetParameters()[1].ParameterType.Name == "ForgeTypeId").Invoke(null, new object[] { 1.0, pointAssetPropUnitTypeId, fractionalInchesUnitTypeId });
            }
            else
            {
                // Resolvs UnitUtils.Convert() that takes a DisplayUnitType as argument 2 -- it is quite cumbersome to find and cast the right value
                var unitUtilsConvertMethodInfo = typeof(UnitUtils).GetMethods().Single(m => m.Name == "Convert" && m.GetParameters().Length == 3 && m.GetParameters()[1].ParameterType.Name == "DisplayUnitType");
                // Get DisplayUnitType.DUT_FRACTIONAL_INCHES
                var dutFractionalInches = unitUtilsConvertMethodInfo.GetParameters()[1].ParameterType.GetEnumValues().GetValue(5);
                var pointUnitType = _type.GetProperty("DisplayUnitType").GetValue(GetAssetProperty());
                conversionFactor = (double)unitUtilsConvertMethodInfo.Invoke(null, new object[] { 1.0, pointUnitType, dutFractionalInches });
            }

            // Value is unboxed as double and scaled; a factor of 12 and a value of 2.5 give "30".
            return ((double)value * conversionFactor).ToString(CultureInfo.InvariantCulture);
        }

        public string GetBooleanValueAsString()
        {
            if (Type != AssetPropertyTypeWrapper.Boolean)
            {
                throw new InvalidOperationException("GetBooleanValueAsString can only be called on asset of type AssetPropertyBoolean");
            }
            // Flags are written as "1" or "0" rather than True or False.
            return (((bool)Value) ? 1 : 0).ToString();
        }

        public object GetAssetProperty()
        {
            return _assetProperty;
        }

        public static string GetEnumerableValueAsString(IEnumerable list)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var item in list)
            {
                // Each item, including the last, is followed by "|"; an empty list gives an empty
                // string.
                sb.Append(Convert.ToString(item, CultureInfo.InvariantCulture)).Append("|");
            }
            return sb.ToString();
        }
    }
}
