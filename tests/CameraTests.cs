/*
 * Imports cameras.model and checks the camera records made from its views and the daylight record
 * of the chosen view. Fields are compared as printed, after dropping the leading kind, name or
 * transform fields.
 */
using System.Linq;
using Xunit;

namespace RevitConverter.Tests
{
    public class CameraTests
    {
        [Fact]
        public void EveryOfferedViewBecomesACameraAndTheChosenViewIsExportedOnce()
        {
            var import = Import.Run("cameras.model", "viewToUse=0\nunitScaleFator=0.5\nimportCamera=1");

            // Each camera is named after its view with a "Views: " prefix, in the order the
            // records were printed.
            Assert.Equal(new[] { "Views: Perspective", "Views: Plan" }, import.Of("camera").Select(c => Import.Get(c, "name")));
            // Skip(2) drops the record kind and the name, leaving the transform followed by the
            // lens fields.
            Assert.Equal("transform=0,1,0,0,0,1,1,0,0,20,0,10 perspective=1 target=40 near=2 far=200 fov=0.9272952",
                string.Join(" ", import.Of("camera").First().Skip(2)));
            // Skip(3).Take(4) drops kind, name and transform and keeps only the four fields from
            // perspective to far.
            Assert.Equal("perspective=0 target=124 near=-4 far=120", string.Join(" ", import.Of("camera").Last().Skip(3).Take(4)));
            Assert.Equal(2, import.Of("instance").Count());
            Assert.Single(import.Of("mesh"));
        }

        [Theory]
        [InlineData(0, "moon=0 intensity=100 distance=400 north=10 date=2026-06-21 10:30 dst=1 timezone=-5 longitude=-71.06 latitude=42.36 azimuth=30 altitude=40 sun=1 ev100=13 highlights=0.3 midtones=1 shadows=0.1 saturation=1.1 whitebalance=5500")]
        [InlineData(1, "moon=1 intensity=100 distance=400 north=10 date=2026-06-21 12:00 dst=0 timezone=0 longitude=0 latitude=0 azimuth=290 altitude=40 sun=0 ev100=14 highlights=0 midtones=1 shadows=0 saturation=1 whitebalance=6500")]
        public void DaylightCarriesTheSunPlaceTimeAndExposureOfTheView(int view, string daylight)
        {
            var import = Import.Run("cameras.model", $"viewToUse={view}\nimportSunAndSky=1");

            // Every numeric field with a '.' except date is parsed with the invariant culture and
            // rounded to two places before comparing, e.g. "0.123" becomes 0.12; the date field is
            // left as printed.
            Assert.Equal(daylight, string.Join(" ", import.Of("daylight").Single().Skip(1).Select(f => f.Contains('.') && !f.StartsWith("date") ? f.Split('=')[0] + "=" + System.Math.Round(double.Parse(f.Split('=')[1], System.Globalization.CultureInfo.InvariantCulture), 2) : f)));
        }
    }
}
