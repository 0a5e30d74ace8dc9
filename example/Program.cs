/*
 * Command-line example that sets up a WxGridClass from a server URL, an aircraft position and the
 * optional ADEP, ADES and ALTN arguments, calls FetchWxData and then WxGridCreate, and prints the
 * data times, what WxGridCreate returns and each WxGrid point; it exits with 2 on too few
 * arguments, 1 when the fetch fails and 0 otherwise.
 */
namespace P3DWX.Example
{
    using System;
    using System.Globalization;

    // Fetches the weather around an aircraft from a data server and prints the P3D weather grid
    // Usage: Example <server> <lat> <lon> [ADEP] [ADES] [ALTN]
    public static class Program
    {
        private const double FetchRadius = 250;
        private const double GridRadius = 150;

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: Example <server> <lat> <lon> [ADEP] [ADES] [ALTN]");
                return 2;
            }

            // Trimming the trailing slash gives "srv/" and "srv" the same appended paths, with no
            // double slash before "/data" or "/cgi-bin".
            string server = args[0].TrimEnd('/');
            // Invariant culture makes "47.5" parse the same whatever the system locale, where a
            // comma-decimal locale would read it differently.
            double aclat = double.Parse(args[1], CultureInfo.InvariantCulture);
            double aclon = double.Parse(args[2], CultureInfo.InvariantCulture);
            WxGridClass wxGrid = new WxGridClass()
            {
                Datetime = DateTime.UtcNow,
                MetarESource = server + "/data/cache/metars.cache.csv.gz",
                GfsSource = server + "/cgi-bin/filter_gfs_1p00.pl?file=gfs.t",
                Adep = args.Length > 3 ? args[3] : string.Empty,
                Ades = args.Length > 4 ? args[4] : string.Empty,
                Altn = args.Length > 5 ? args[5] : string.Empty,
            };

            if (!wxGrid.FetchWxData(aclat, aclon, FetchRadius))
            {
                Console.Error.WriteLine("Fetching the weather data from " + server + " failed");
                return 1;
            }

            Console.WriteLine("GFS " + wxGrid.gribLatestTime + ", METAR " + wxGrid.metarLatestTime);
            Console.WriteLine(wxGrid.WxGridCreate(aclat, aclon, GridRadius, true));
            foreach (WxGridClass.WxStruct point in wxGrid.WxGrid)
            {
                Console.WriteLine(point.station_id + " [" + point.interpolated_from + "] " + point.p3d);
            }

            return 0;
        }
    }
}
