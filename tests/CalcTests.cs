/*
 * Checks the shared weather and geography helpers against hand-worked values: wind direction and
 * speed from U/V components, relative humidity from temperature and dewpoint, great-circle
 * distances in nautical miles, points projected along a bearing, and bearing arithmetic that wraps
 * at 360 and across the 180th meridian.
 */
namespace P3DWX.Tests
{
    using Xunit;

    public class CalcTests
    {
        [Fact]
        public void WxClassGivesWindFromComponentsAndHumidity()
        {
            // U = 0, V = -10 m/s blows toward the south: a wind from the north
            Assert.Equal(360, WxClass.WindDeg(0, -10));
            // A wind from due north is expected as 360, not 0; 10 m/s is about 19.44 kt, expected
            // as 19.
            Assert.Equal(19, WxClass.Windkt(0, -10));

            // U = -10 m/s blows toward the west: a wind from the east
            Assert.Equal(90, WxClass.WindDeg(-10, 0));
            // Equal temperature and dewpoint mean saturated air, so 100%; at 20 °C with a 10 °C
            // dewpoint, relative humidity is about 52.6% by the usual saturation vapour pressure
            // formula, expected as 53.
            Assert.Equal(100, WxClass.Humidity(15, 15));
            Assert.Equal(53, WxClass.Humidity(20, 10));
        }

        [Fact]
        public void GeoClassMeasuresInNauticalMilesAndTurnsBearingsAcrossNorth()
        {
            // One degree of latitude is expected as 60.04 nm, which is the mean Earth radius of
            // 6371 km (3440.07 nm) times pi/180; from 179.5 to -179.5 must count as one degree
            // across the antimeridian, not 359.
            Assert.Equal(60.04, GeoClass.Dist(0, 0, 1, 0), 2);
            Assert.Equal(60.04, GeoClass.Dist(0, 179.5, 0, -179.5), 2);

            // Going 60.04 nm (one degree) due east from 179.5 passes 180, and the result must come
            // back as -179.5, not 180.5.
            GeoClass.Coord east = GeoClass.PointAtDistance(new GeoClass.Coord() { lat = 0, lon = 179.5 }, GeoClass.ToRad(90), 60.04);
            Assert.Equal(0, east.lat, 3);
            Assert.Equal(-179.5, east.lon, 3);
            // Two degrees north of 50N is 2 × 60.04 = 120.08 nm, so the point lands on 52N with
            // its longitude unchanged.
            GeoClass.Coord north = GeoClass.PointAtDistance(new GeoClass.Coord() { lat = 50, lon = 8 }, GeoClass.ToRad(0), 120.08);
            Assert.Equal(52, north.lat, 3);
            Assert.Equal(8, north.lon, 3);

            // The expected values fit first minus second wrapped into 0..360 (10 - 350 gives 20,
            // 350 - 10 gives 340), while BearingDiffAbs gives the smaller angle between the two;
            // add and subtract wrap the same way, and 355 + 5.4 is expected as 0, a whole degree,
            // not 0.4.
            Assert.Equal(20, GeoClass.BearingDiff(10, 350));
            Assert.Equal(340, GeoClass.BearingDiff(350, 10));
            Assert.Equal(20, GeoClass.BearingDiffAbs(350, 10));
            Assert.Equal(60, GeoClass.BearingDiffAbs(180, 240));
            Assert.Equal(10, GeoClass.BearingAdd(350, 20));
            Assert.Equal(350, GeoClass.BearingSub(10, 20));
            Assert.Equal(0, GeoClass.BearingAdd(355, 5.4));
        }
    }
}
