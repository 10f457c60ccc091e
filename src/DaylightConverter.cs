using System;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitConverter
{
    class DaylightConverter
    {
        /// <summary>
        /// Radians divided by this give degrees, e.g. (PI/2) / (PI/180) = 90; every angle sent to
        /// 3ds Max goes through it.
        /// </summary>
        private const double DegreeToRadianScale = Math.PI / 180.0;

        /// <summary>
        /// Exports the 3D View settings that pertain to a daylight system.
        /// 
        /// The sun position, geographic location, time and exposure settings of the view are read
        ///   and sent to the 3dsMax Physical Sun and Sky system.
        /// </summary>
        public static void ExportDayLight(View3D view, float revitToMaxScaleFactor)
        {
            var lightSource = view.GetRenderingSettings().LightingSource;
            // Only the two physical moonlight sources create a moonlight system; every other
            // lighting source gets a daylight one.
            bool bMoonLight = (lightSource == LightingSource.PhysicalMoonAndSkylight ||
                               lightSource == LightingSource.PhysicalMoonlight);
            IntPtr pDayLight = Util.IEDB_CreateDayLight(bMoonLight);

            // Runs outside the try, so a failure here escapes and the daylight object is never
            // queued.
            ProcessSunAndSky(pDayLight, view, revitToMaxScaleFactor);
            try
            {
                ProcessExposureControl(pDayLight, view.GetRenderingSettings());
            }
            catch (Autodesk.Revit.Exceptions.InternalException e)
            {
                // View Settings with valid Render Control but default values may throw an exception.
                Util.Log("Error: ProcessExposureControl failed to complete");
                Util.LogException(e);
            }

            // Queued even when exposure control failed, in which case no exposure values were set
            // on it.
            MaxBridge.Instance.QueueDayLight(pDayLight);
        }

        private static void ProcessSunAndSky(IntPtr pDayLight, View3D view, float revitToMaxScaleFactor)
        {
            SunAndShadowSettings sunAndSkySettings = view.SunAndShadowSettings;
            // Any shadow type other than Lighting counts as having a sun.
            bool bSunLight = (sunAndSkySettings.SunAndShadowType != SunAndShadowType.Lighting);

            // Project North's angle relative to true north
            double northAngle = CompatibilityShims.GetProjectPositionShim(view.Document.ActiveProjectLocation, XYZ.Zero).Angle;

            // Sun Angles
            double altitude = sunAndSkySettings.Altitude;   // radians
            double azimuth = sunAndSkySettings.Azimuth;     // radians
            float northDirection;

            // Adapt Revit View's project north direction angle to be relative to true north
            if (sunAndSkySettings.RelativeToView)
            {
                // Determine rotation matrix and rotate 90-deg sun position vector
                XYZ viewDirection = Transform.CreateRotation(view.UpDirection, -azimuth).OfVector(view.ViewDirection);
                // The azimuth swings the view direction about the up axis, then the altitude tilts
                // it about the axis perpendicular to both. This gives a world-space sun vector
                // whose azimuth is then measured from -Y about Z and made relative to true north.
                XYZ sunPosition = Transform.CreateRotation(view.UpDirection.CrossProduct(viewDirection), altitude)
                            .OfVector(viewDirection).Normalize();

                // Extract Revit's correct altitude and azimuth from its rotated local coordinates
                azimuth = sunPosition.AngleOnPlaneTo(XYZ.BasisY.Negate(), XYZ.BasisZ) - northAngle;
                // AngleTo returns 0 to PI, so altitude ends up between -PI/2 and PI/2, with 0 for
                // a horizontal vector.
                altitude = sunPosition.AngleTo(XYZ.BasisZ) - Math.PI * 0.5;
            }

            // Scale from Radians to Degrees
            azimuth = azimuth / DegreeToRadianScale;
            altitude = altitude / DegreeToRadianScale;

            float sunIntensityMultiplier = 100.0f;
            // e.g. a north angle of 0.5236 rad becomes 30 degrees.
            northDirection = (float)(northAngle / DegreeToRadianScale);
            DateTime dateTime = sunAndSkySettings.StartDateAndTime;
            // The time zone offset is added in hours, e.g. 12:00 with TimeZone -5 gives 07:00. The
            // year-to-minute fields sent to 3ds Max come from this value, and seconds are dropped.
            DateTime localTime = dateTime.AddHours(sunAndSkySettings.TimeZone);
            float timeZone = (float)sunAndSkySettings.TimeZone;
            float longitude = (float)(sunAndSkySettings.Longitude / DegreeToRadianScale);
            float latitude = (float)(sunAndSkySettings.Latitude / DegreeToRadianScale);

            // Display time conversion results to log file
            Util.Log(dateTime.Kind + 
                " datetime=" + dateTime.ToString() + 
                " asLocalDatetime=" + localTime.ToString() +
                " toUniversalTime=" + dateTime.ToUniversalTime().ToString());

            // set all sun parameters on 3ds max IEDayInfo instance
            Util.IEDB_DayLight_SetSunPositioner(
                pDayLight, 
                sunIntensityMultiplier, 
                400.0f * revitToMaxScaleFactor, // Always 400 in 3dsMax
                northDirection, 
                localTime.Year, localTime.Month, localTime.Day, 
                localTime.Hour, localTime.Minute,
                sunAndSkySettings.UsesDST, 
                timeZone, longitude, latitude, 
                (float)azimuth, (float)altitude,
                bSunLight);
        }

        /// <summary>
        /// Only midtones keeps its preset value; the other presets are overwritten from Revit's
        /// exposure settings. If reading them throws, nothing is set and the caller logs an
        /// InternalException.
        /// </summary>
        private static void ProcessExposureControl(IntPtr pDayLight, RenderingSettings renderingSettings)
        {
            // Refer to 3dsMax's physical_camera.h
            float ev100 = 8.0f;
            float highlights = 0.25f;
            float midtones = 1.0f;
            float shadows = 0.2f;
            float saturation = 1.0f;
            float whiteBalance = 6500.0f;
            var exposureControl = renderingSettings.GetRenderingImageExposureSettings();
            ev100 = (float)exposureControl.ExposureValue;
            highlights = (float)exposureControl.Highlights;
            shadows = (float)exposureControl.Shadows;
            saturation = (float)exposureControl.Saturation;
            whiteBalance = (float)exposureControl.WhitePoint;

            // Set Revit Exposure Control equivalent Max Daylight parameters based on 3dsMax
            // Physical_Camera properties.
            // NOTE: Revit doesn't have gain ISO, Iris f-stop, nor shutter speeds, so the Physical
            //   Camera approximates only when physical exposure gets activated in MaxDayLight.
            Util.IEDB_DayLight_SetExposureControl(pDayLight, ev100, highlights, midtones, shadows,
                saturation, whiteBalance);
        }
    }
}
