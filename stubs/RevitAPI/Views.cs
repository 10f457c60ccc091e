// Stand-in for the Revit engine's 3D views and their rendering, sun and location settings (Autodesk.Revit.DB).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public enum LightingSource
    {
        ExteriorSun,
        PhysicalMoonlight,
        PhysicalMoonAndSkylight
    }

    public enum SunAndShadowType
    {
        StillImage,
        Lighting
    }

    public class View : Element
    {
        internal readonly HashSet<ElementId> HiddenElements = new HashSet<ElementId>();

        internal View(Document document, ModelLine line) : base(document, line)
        {
        }

        public bool IsTemplate => Line.GetBool("template");
        public bool CanBePrinted => Line.GetInt("printable", 1) != 0;
        public XYZ Origin => Line.GetXYZ("origin") ?? XYZ.Zero;
        public XYZ ViewDirection => Line.GetXYZ("direction") ?? XYZ.BasisZ;
        public XYZ UpDirection => Line.GetXYZ("up") ?? XYZ.BasisY;
        public XYZ RightDirection => UpDirection.CrossProduct(ViewDirection);

        public ViewDetailLevel DetailLevel
        {
            get { return (ViewDetailLevel)Enum.Parse(typeof(ViewDetailLevel), Line.Get("detail") ?? "Medium"); }
            // The value goes straight into the model line with no transaction or template-lock
            // check, unlike Revit, which throws when the value is set outside a transaction.
            set { Line.Attributes["detail"] = value.ToString(); }
        }

        /// <summary>
        /// This stub throws when the detail level is locked and returns nothing, unlike Revit,
        /// where this method answers with a bool.
        /// </summary>
        public void CanModifyDetailLevel()
        {
            if (Line.GetBool("lockdetail"))
                throw new Exceptions.InvalidOperationException("The detail level of this view is set by its template.");
        }

        public void HideElementsTemporary(ICollection<ElementId> elementIds)
        {
            HiddenElements.UnionWith(elementIds);
        }

        public RenderingSettings GetRenderingSettings() => new RenderingSettings(Line);

        public SunAndShadowSettings SunAndShadowSettings => new SunAndShadowSettings(Line);
    }

    public class View3D : View
    {
        internal View3D(Document document, ModelLine line) : base(document, line)
        {
        }

        public bool IsSectionBoxActive
        {
            get { return Line.GetBool("sectionboxactive"); }
            set { Line.Attributes["sectionboxactive"] = value ? "1" : "0"; }
        }

        public BoundingBoxXYZ GetSectionBox()
        {
            double[] box = Line.GetNumbers("sectionbox");
            return box == null ? null : new BoundingBoxXYZ { Min = new XYZ(box[0], box[1], box[2]), Max = new XYZ(box[3], box[4], box[5]) };
        }
    }

    public class RenderingSettings
    {
        private readonly ModelLine _line;

        internal RenderingSettings(ModelLine line)
        {
            _line = line;
        }

        public LightingSource LightingSource => (LightingSource)Enum.Parse(typeof(LightingSource), _line.Get("lighting") ?? "ExteriorSun");

        public RenderingImageExposureSettings GetRenderingImageExposureSettings()
        {
            return new RenderingImageExposureSettings(_line.GetNumbers("exposure") ?? new double[] { 14, 0, 0, 1, 6500 });
        }
    }

    public class RenderingImageExposureSettings
    {
        private readonly double[] _values;

        internal RenderingImageExposureSettings(double[] values)
        {
            _values = values;
        }

        public double ExposureValue => _values[0];
        public double Highlights => _values[1];
        public double Shadows => _values[2];
        public double Saturation => _values[3];
        public double WhitePoint => _values[4];
    }

    // Angles are given in the model in degrees and answered in radians
    public class SunAndShadowSettings
    {
        private readonly ModelLine _line;

        internal SunAndShadowSettings(ModelLine line)
        {
            _line = line;
        }

        public SunAndShadowType SunAndShadowType => (SunAndShadowType)Enum.Parse(typeof(SunAndShadowType), _line.Get("sun") ?? "StillImage");
        public double Altitude => _line.GetAngle("altitude");
        public double Azimuth => _line.GetAngle("azimuth");
        public bool RelativeToView => _line.GetBool("relative");
        public double Latitude => _line.GetAngle("latitude");
        public double Longitude => _line.GetAngle("longitude");
        public double TimeZone => _line.GetNumber("timezone");
        public bool UsesDST => _line.GetBool("dst");

        public DateTime StartDateAndTime => DateTime.Parse(_line.Get("date") ?? "2026-06-21T12:00:00Z", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
    }

    public class ProjectLocation
    {
        private readonly ModelLine _line;

        internal ProjectLocation(ModelLine line)
        {
            _line = line;
        }

        /// <summary>
        /// The point is ignored and only the angle is filled in, unlike Revit, which gives the
        /// position at that point.
        /// </summary>
        public ProjectPosition GetProjectPosition(XYZ point) => new ProjectPosition(_line.GetAngle("angle"));
    }

    public class ProjectPosition
    {
        internal ProjectPosition(double angle)
        {
            Angle = angle;
        }

        public double Angle { get; }
    }
}
