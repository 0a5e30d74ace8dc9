/*
 * Tests three WxGridClass calculations on hand-built station lists, with no download: which sky
 * condition wins among three neighbours, weighted interpolation of winds and temperatures aloft,
 * and the nearest-station search with its count limit. Each test fills only the WxStruct fields
 * that its calculation reads.
 */
namespace P3DWX.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using Xunit;
    using static P3DWX.WxGridClass;

    public class GridCalcTests
    {
        /// <summary>
        /// A grid with nothing fetched is enough, since each call below gets its stations as an
        /// argument.
        /// </summary>
        private readonly WxGridClass wxGrid = new WxGridClass();

        private static WxStruct Sky(string sky)
        {
            return new WxStruct() { sky_condition = sky };
        }

        [Fact]
        public void ChooseSkyConditionPrefersTheFirstUnlessBothNextAreCloudier()
        {
            // The four cases: overcast first beats two FEW layers; BKN first loses when both next
            // layers are OVC, and the second layer wins; it stays when only one of them is
            // cloudier; FEW first loses to SCT then BKN, and the answer is the second layer,
            // SCT020, not the cloudiest.
            Assert.Equal("OVC010", wxGrid.ChooseSkyCondition(new List<WxStruct>() { Sky("OVC010"), Sky("FEW020"), Sky("FEW030") }));
            Assert.Equal("OVC020", wxGrid.ChooseSkyCondition(new List<WxStruct>() { Sky("BKN010"), Sky("OVC020"), Sky("OVC030") }));
            Assert.Equal("BKN010", wxGrid.ChooseSkyCondition(new List<WxStruct>() { Sky("BKN010"), Sky("OVC020"), Sky("SCT030") }));
            Assert.Equal("SCT020", wxGrid.ChooseSkyCondition(new List<WxStruct>() { Sky("FEW010"), Sky("SCT020"), Sky("BKN030") }));
        }

        private static WxStruct Aloft(int surfaceDir, int temp, int dir, int speed)
        {
            // Nineteen levels, each row holding level, temperature, direction and speed; only the
            // lowest level, 20, takes the surface direction.
            int[] levels = new int[] { 20, 30, 40, 50, 60, 80, 100, 120, 140, 160, 200, 240, 280, 320, 360, 400, 440, 520, 600 };
            List<int[]> aloft = levels.Select(l => new int[] { l, temp, l == 20 ? surfaceDir : dir, speed }).ToList();
            return new WxStruct() { winds_aloft_simu = aloft };
        }

        [Fact]
        public void InterpolateWindsAloftWeighsWindVectorsAndTemperatures()
        {
            List<WxStruct> stations = new List<WxStruct>() { Aloft(80, 10, 340, 20), Aloft(100, 30, 20, 20) };
            WeightingStruct weighting = new WeightingStruct() { sum_weights = 1 };

            List<int[]> result = wxGrid.InterpolateWindsAloft(stations, weighting, new List<double>() { 0.75, 0.25 }, 1, 1);

            Assert.Equal(19, result.Count);
            // At level 20, directions 80 and 100 at speed 20 with weights 0.75 and 0.25 add as
            // vectors to east 0.985, north 0.087: direction 85, length 0.989, so 19.8 rounded to
            // 20; temperature 0.75 × 10 + 0.25 × 30 = 15.
            Assert.Equal(new int[] { 20, 15, 85, 20 }, result[0]);
            // Aloft, 340 and 20 add as vectors to east -0.171, north 0.940: direction 349.7
            // rounded to 350, length 0.955 giving 19.1, so 19; a plain weighted average of the
            // numbers would give 260.
            Assert.Equal(new int[] { 600, 15, 350, 19 }, result[18]);
            Assert.All(result.Skip(1), r => Assert.Equal(350, r[2]));
        }

        [Fact]
        public void FetchWxDataNearestSortsLimitsAndLeavesOutTheQueryPoint()
        {
            List<WxStruct> stations = new List<WxStruct>()
            {
                new WxStruct() { station_id = "FAR", lat = 50, lon = 3 },
                new WxStruct() { station_id = "SELF", lat = 50, lon = 0 },
                new WxStruct() { station_id = "NEAR", lat = 50.5f, lon = 0 },
                new WxStruct() { station_id = "MID", lat = 51, lon = 0 },
            };

            // Asking for the 2 nearest to 50N 0E: SELF at distance 0 is left out, NEAR is 0.5
            // degree (30.02 nm) away, MID one degree (60.04 nm), and FAR, 3 degrees of longitude
            // at 50N or about 116 nm, is cut by the limit.
            List<WxStruct> nearest = wxGrid.FetchWxDataNearest(stations, 50, 0, 2);

            Assert.Equal(new[] { "NEAR", "MID" }, nearest.Select(n => n.station_id));
            // Each returned station is expected to carry its distance from the query point in
            // dist_from_ac.
            Assert.Equal(30.02, nearest[0].dist_from_ac, 2);
            Assert.Equal(60.04, nearest[1].dist_from_ac, 2);
        }
    }
}
