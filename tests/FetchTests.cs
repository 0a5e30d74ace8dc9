/*
 * Runs the weather download and grid building against a local HTTP server started once for the
 * test class. The fixture writes four METAR rows in the CSV layout the fetch reads, finds a free
 * loopback port and starts NoaaServer on it with that file, and each test gets a WxGridClass whose
 * METAR and GFS addresses point there. The tests check which stations and GRIB points fall within
 * a radius, which GFS run is picked, a fetch with no server, results under Thai and Finnish
 * cultures, boxes on the 180th meridian, and the P3D strings built for grid points. Dispose stops
 * the listener after the last test.
 */
namespace P3DWX.Tests
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using P3DWX.Stubs;
    using Xunit;

    /// <summary>
    /// xUnit builds one instance for the whole FetchTests class and disposes it after its last
    /// test, so the server runs once for all four tests.
    /// </summary>
    public sealed class NoaaServerFixture : IDisposable
    {
        private readonly HttpListener listener;

        public NoaaServerFixture()
        {
            // Three of these stations lie within 100 nm of 50N 8E (EDDF about 22 nm, ETAR about 37
            // nm, EDDK about 62 nm), while LEMD at 40.47N lies far outside that radius.
            string[] rows = new string[]
            {
                Metar("EDDF 111020Z 24012KT 210V270 9999 -RA BKN012 OVC030 08/06 Q1013", "EDDF", 50.03, 8.57, "8", "6", "240", "12", "6.21", "29.91", "-RA", "BKN", "1200", 111),
                Metar("ETAR 111020Z 24009KT 9999 BKN020 07/04 Q1012", "ETAR", 49.44, 7.6, "7", "4", "240", "9", "10+", "29.88", string.Empty, "BKN", "2000", 236),
                Metar("EDDK 111020Z 22018G28KT 4000 TSRA BKN025CB 09/08 Q1009", "EDDK", 50.87, 7.14, "9", "8", "220", "18", "2.49", "29.79", "TSRA", "BKN", "2500", 92),
                Metar("LEMD 111020Z 36005KT CAVOK 12/01 Q1020", "LEMD", 40.47, -3.56, "12", "1", "360", "5", "6.21", "30.12", string.Empty, "CAVOK", string.Empty, 610),
            };
            string csv = Path.Combine(Path.GetTempPath(), "p3dwx-test-metars.csv");
            // The file goes to the temp folder under a fixed name: five lines of preface, then a
            // header row naming only the first two columns, then the four rows.
            File.WriteAllText(csv, "No errors\nNo warnings\n5 ms\ndata source=metars\n4 results\nraw_text,station_id\n" + string.Join("\n", rows) + "\n");

            // Binding to port 0 lets the system pick a free port; the probe is stopped so that the
            // server can take that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // NoaaServer gets the port and the CSV path and returns the HttpListener that Dispose
            // stops.
            listener = NoaaServer.Start(port, csv);
            Server = "http://127.0.0.1:" + port;
        }

        public string Server { get; }

        /// <summary>
        /// Static so that a test can move an existing grid onto another address, as the tests do
        /// with the unreachable one; the GFS address stops after file=gfs.t, as a prefix.
        /// </summary>
        public static void PointAt(WxGridClass wxGrid, string server)
        {
            wxGrid.MetarESource = server + "/data/cache/metars.cache.csv.gz";
            wxGrid.GfsSource = server + "/cgi-bin/filter_gfs_1p00.pl?file=gfs.t";
        }

        public WxGridClass NewWxGrid(DateTime datetime)
        {
            WxGridClass wxGrid = new WxGridClass() { Datetime = datetime };
            PointAt(wxGrid, Server);
            return wxGrid;
        }

        public void Dispose()
        {
            listener.Stop();
        }

        /// <summary>
        /// Builds one row of 44 comma-separated columns, all empty except those set below: 0 the
        /// raw report, 1 the station, 2 the observation time, 3 and 4 the position, 5 and 6
        /// temperature and dewpoint, 7 and 8 wind direction and speed, 10 visibility, 11 altimeter,
        /// 21 weather, 22 and 23 cloud cover and base, 43 elevation.
        /// </summary>
        private static string Metar(string raw, string id, double lat, double lon, string temp, string dew, string dir, string speed, string vis, string altim, string wx, string cover, string baseFt, int elevation)
        {
            string[] c = Enumerable.Repeat(string.Empty, 44).ToArray();
            c[0] = raw;
            c[1] = id;
            c[2] = "2026-12-11T10:20:00Z";
            // Invariant formatting keeps a decimal point in the coordinates whatever culture the
            // fixture is built in.
            c[3] = lat.ToString(System.Globalization.CultureInfo.InvariantCulture);
            c[4] = lon.ToString(System.Globalization.CultureInfo.InvariantCulture);
            c[5] = temp;
            c[6] = dew;
            c[7] = dir;
            c[8] = speed;
            c[10] = vis;
            c[11] = altim;
            c[21] = wx;
            c[22] = cover;
            c[23] = baseFt;
            c[43] = elevation.ToString();
            return string.Join(",", c);
        }
    }

    // FetchWxData writes fixed temp files: these tests share one class so that they run one after another
    public class FetchTests : IClassFixture<NoaaServerFixture>
    {
        /// <summary>
        /// Nothing listens on loopback port 1, so any request to this address fails to connect.
        /// </summary>
        private const string NoServer = "http://127.0.0.1:1";
        private readonly NoaaServerFixture server;

        public FetchTests(NoaaServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Switches the thread's culture for the action and puts the previous one back even when an
        /// assertion throws, so later tests do not run in it.
        /// </summary>
        private static void InCulture(string name, Action action)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo(name);
                action();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FetchWxDataDecodesBothSourcesAndPicksTheGfsRun()
        {
            // 14:30 UTC two days back; the assertion below expects the 06 UTC run of that day with
            // forecast hour 006.
            DateTime twoDaysAgo = DateTime.UtcNow.Date.AddDays(-2).AddHours(14.5);
            WxGridClass wxGrid = server.NewWxGrid(twoDaysAgo);

            Assert.True(wxGrid.FetchWxData(50, 8, 100));
            // Only the three stations within 100 nm appear in WxMetar, while WxAll keeps all four
            // rows of the file.
            Assert.Equal(new[] { "EDDF", "EDDK", "ETAR" }, wxGrid.WxMetar.Select(m => m.station_id).OrderBy(s => s));
            Assert.Equal(4, wxGrid.WxAll.Count);
            // On a 1-degree grid about 15 points lie within 100 nm of 50N 8E: longitudes 6 to 10
            // on each of 49N, 50N and 51N, while 48N and 52N are 120 nm away.
            Assert.InRange(wxGrid.WxGrib.Count, 10, 20);
            Assert.All(wxGrid.WxGrib, g => Assert.True(GeoClass.Dist(50, 8, g.lat, g.lon) <= 100));
            Assert.Equal(twoDaysAgo.ToString("yyyyMMdd") + "06006", wxGrid.gribLatestTime);

            // What it already has is not downloaded again
            NoaaServerFixture.PointAt(wxGrid, NoServer);
            Assert.True(wxGrid.FetchWxData(50, 8, 100));

            // On a Thai machine (Buddhist calendar, a string search that skips spaces) the dates stay Gregorian and the sky layers decode
            wxGrid = server.NewWxGrid(DateTime.UtcNow.AddDays(-12));
            InCulture("th-TH", () => Assert.True(wxGrid.FetchWxData(50, 8, 100)));
            // Starting twelve days back, the expected GFS date is nine days back, while the METAR
            // time keeps the requested day.
            Assert.StartsWith(DateTime.UtcNow.AddDays(-9).ToString("yyyyMMdd"), wxGrid.gribLatestTime);
            Assert.StartsWith(DateTime.UtcNow.AddDays(-12).ToString("yyyy-MM-dd"), wxGrid.metarLatestTime);

            // Boxes whose east or west edge is the 180th meridian
            wxGrid = server.NewWxGrid(DateTime.UtcNow);
            // 250 nm east of 174.8E at 37S is about 5.2 degrees of longitude (250 / (60.04 × cos
            // 37)), past 180, and the point on that meridian is expected as -180.
            Assert.True(wxGrid.FetchWxData(-37, 174.8, 250));
            Assert.Contains(wxGrid.WxGrib, g => g.lon == -180);
            // From -176.5 at the equator, 250 nm is about 4.2 degrees, so the box runs from about
            // -180.7 to -172.3; each grid point must still appear only once.
            Assert.True(wxGrid.FetchWxData(0, -176.5, 250));
            Assert.Equal(wxGrid.WxGrib.Count, wxGrid.WxGrib.Select(g => g.lat + "/" + g.lon).Distinct().Count());
        }

        [Fact]
        public void FetchWxDataFailsWhenNoServerAnswers()
        {
            WxGridClass wxGrid = server.NewWxGrid(DateTime.UtcNow);
            NoaaServerFixture.PointAt(wxGrid, NoServer);

            // A fetch whose downloads cannot connect must return false rather than throw.
            Assert.False(wxGrid.FetchWxData(50, 8, 100));
        }

        [Fact]
        public void CheckIfStationExistsLooksInAllReports()
        {
            WxGridClass wxGrid = server.NewWxGrid(DateTime.UtcNow);
            Assert.True(wxGrid.FetchWxData(50, 8, 100));

            // LEMD lies far outside the 100 nm radius, so it can only be found among all the
            // reports; EGLL is in none of the rows.
            Assert.True(wxGrid.CheckIfStationExists("LEMD"));
            Assert.False(wxGrid.CheckIfStationExists("EGLL"));
        }

        [Fact]
        public void WxGridCreateWritesP3dStringsAndDropsPointsLeftBehind()
        {
            WxGridClass wxGrid = server.NewWxGrid(DateTime.UtcNow);
            // EDDF is one of the served stations and ZZZZ is in no row; the status text checked
            // below names each.
            wxGrid.Adep = "EDDF";
            wxGrid.Altn = "ZZZZ";

            // A machine whose numbers have a decimal comma and a Unicode minus sign, and whose times a dot, reads and writes the same data
            string status = null;
            InCulture("fi-FI", () =>
            {
                Assert.True(wxGrid.FetchWxData(50.03, 8.57, 250));
                // Both the fetch and the grid build run inside the Finnish culture, and their
                // output must still match the invariant formats checked below.
                status = wxGrid.WxGridCreate(50.03, 8.57, 80, true);
            });

            Assert.Contains("EDDF added to grid", status);
            Assert.Contains("ZZZZ not found", status);
            // Times must come out as ISO 8601 UTC with colons, not with the culture's dots.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$", wxGrid.metarLatestTime);
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$", wxGrid.WxGrib[0].raw_time);
            string p3d = wxGrid.WxGrid.Single(p => p.station_id == "EDDF").p3d;
            // The EDDF string starts with the station and the 240-degree, 12-knot wind from its
            // row; temperature 8, dewpoint 6 and altimeter 29.91 must appear as 08/06 A2991.
            Assert.StartsWith("EDDF 24012", p3d);
            Assert.Contains(" 210V270 ", p3d);
            Assert.Contains(" -RA ", p3d);
            Assert.Contains(" 08/06 A2991 @@@ ", p3d);
            Assert.Contains("&B-1000&D", p3d);
            // Every grid string must have one shape: a four-character ident, a five-digit wind
            // with an optional gust, KT&D305 and one of N, L, M or H, then G, later an A with four
            // digits, @@@, and one or more groups of four integers each closed by |, whose second
            // may be negative.
            Assert.All(wxGrid.WxGrid, p => Assert.Matches(@"^\w{4} \d{5}(G\d\d)?KT&D305[NLMH]G .* A\d{4} @@@( \d+ -?\d+ \d+ \d+ \|)+$", p.p3d));

            // 90 nm north: EDDF is left behind, the points still inside keep their strings
            WxGridClass.WxStruct kept = wxGrid.WxGrid.OrderByDescending(p => p.lat).First();
            // 51.53 is 1.5 degrees, about 90 nm, north of EDDF at 50.03, beyond the 80 nm radius,
            // so EDDF must be dropped.
            wxGrid.WxGridCreate(51.53, 8.57, 80, false);

            Assert.DoesNotContain(wxGrid.WxGrid, p => p.station_id == "EDDF");
            Assert.All(wxGrid.WxGrid, p => Assert.True(GeoClass.Dist(51.53, 8.57, p.lat, p.lon) < 80));
            Assert.Equal(kept.p3d, wxGrid.WxGrid.Single(p => p.station_id == kept.station_id).p3d);
        }
    }
}
