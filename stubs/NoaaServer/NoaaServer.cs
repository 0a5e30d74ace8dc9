// Stand-in for NOAA's two servers, which cannot be reached here: aviationweather's METAR cache
// (.../metars.cache.csv.gz, the CSV file named on the command line, gzipped) and nomads' GFS grib
// filter (.../filter_gfs_1p00.pl?file=gfs.tHHz.pgrb2.1p00.fFFF&subregion=&toplat=..&dir=/gfs.YYYYMMDD/HH/atmos).
// The GRIB2 subset is not a forecast: its values come from a simple made-up atmosphere computed from
// each 1-degree point's position, in the 103 records, and their order, that WxGridClass.FetchWxData reads.
// Usage: NoaaServer <port> <metars.csv>   (listens on 127.0.0.1 only)
namespace P3DWX.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    public static class NoaaServer
    {
        private static readonly int[] Levels = new int[] { 40, 50, 70, 100, 150, 200, 250, 300, 350, 450, 550, 600, 650, 750, 800, 850, 900, 950, 975 };

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: NoaaServer <port> <metars.csv>");
                Environment.Exit(2);
            }

            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("NOAA stand-in on http://127.0.0.1:" + args[0] + "/ - Ctrl+C ends it");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public static HttpListener Start(int port, string metarCsv)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        break;
                    }

                    Answer(context, metarCsv);
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext context, string metarCsv)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                byte[] body = null;
                if (path.EndsWith("/metars.cache.csv.gz"))
                {
                    MemoryStream zipped = new MemoryStream();
                    using (GZipStream gzip = new GZipStream(zipped, CompressionLevel.Optimal))
                    {
                        byte[] csv = File.ReadAllBytes(metarCsv);
                        gzip.Write(csv, 0, csv.Length);
                    }

                    body = zipped.ToArray();
                }
                else if (path.EndsWith("/filter_gfs_1p00.pl"))
                {
                    body = GfsSubset(context.Request.QueryString);
                }

                context.Response.StatusCode = body == null ? 404 : 200;
                if (body != null)
                {
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
            }
            catch (Exception e)
            {
                context.Response.StatusCode = e is FormatException ? 400 : 500;
            }

            context.Response.Close();
        }

        private static byte[] GfsSubset(System.Collections.Specialized.NameValueCollection query)
        {
            Match file = Regex.Match(query["file"] ?? string.Empty, @"^gfs\.t(\d\d)z\.pgrb2\.1p00\.f(\d\d\d)$");
            Match dir = Regex.Match(query["dir"] ?? string.Empty, @"^/gfs\.(\d{8})/(\d\d)/atmos$");
            if (!file.Success || !dir.Success || query["subregion"] == null)
            {
                throw new FormatException("Unknown file, dir or subregion");
            }

            DateTime run = DateTime.ParseExact(dir.Groups[1].Value + file.Groups[1].Value, "yyyyMMddHH", CultureInfo.InvariantCulture);
            int forecastHour = int.Parse(file.Groups[2].Value);

            // The 1-degree points inside the box, south to north, west to east; the box may cross 180
            int south = Math.Max(-90, (int)Math.Ceiling(Number(query, "bottomlat")));
            int north = Math.Min(90, (int)Math.Floor(Number(query, "toplat")));
            int west = (int)Math.Ceiling(Number(query, "leftlon"));
            int east = (int)Math.Floor(Number(query, "rightlon"));
            east += east < west ? 360 : 0;
            int ni = Math.Min(360, east - west + 1);
            int nj = north - south + 1;
            if (ni < 1 || nj < 1)
            {
                throw new FormatException("Empty subregion");
            }

            List<Atmosphere> points = new List<Atmosphere>();
            for (int lat = south; lat <= north; lat++)
            {
                for (int i = 0; i < ni; i++)
                {
                    points.Add(new Atmosphere(lat, west + i));
                }
            }

            // Every request gets this same fixed list of records in this order, and any var_ or
            // lev_ parameters in the query are ignored, whereas the real NOMADS filter returns
            // only the variables and levels the query selects.
            Grib2Writer writer = new Grib2Writer(run, forecastHour, south, north, ((west % 360) + 360) % 360, ((west + ni - 1) % 360 + 360) % 360, ni, nj);
            writer.Add(3, 1, 101, 0, 0, points, a => a.Prmsl);
            writer.Add(19, 0, 1, 0, 0, points, a => a.Visibility);
            foreach (int mb in Levels)
            {
                writer.Add(3, 5, 100, mb * 100, 1, points, a => a.Height(mb));
                writer.Add(0, 0, 100, mb * 100, 2, points, a => a.Temperature(a.Height(mb)));
                writer.Add(2, 2, 100, mb * 100, 2, points, a => a.U(a.Height(mb)));
                writer.Add(2, 3, 100, mb * 100, 2, points, a => a.V(a.Height(mb)));
            }

            writer.Add(0, 0, 100, 100000, 2, points, a => a.Temperature(a.Height(1000)));
            writer.Add(2, 2, 100, 100000, 2, points, a => a.U(a.Height(1000)));
            writer.Add(2, 3, 100, 100000, 2, points, a => a.V(a.Height(1000)));
            writer.Add(3, 5, 100, 100000, 1, points, a => a.Height(1000));
            writer.Add(3, 5, 1, 0, 0, points, a => a.Terrain);
            writer.Add(0, 0, 1, 0, 2, points, a => a.Temperature(a.Terrain) + 0.5);
            writer.Add(0, 0, 103, 2, 2, points, a => a.Temperature(a.Terrain + 2));
            writer.Add(0, 6, 103, 2, 2, points, a => a.Temperature(a.Terrain + 2) - a.Spread);
            writer.Add(2, 2, 103, 10, 2, points, a => a.U(a.Terrain + 10));
            writer.Add(2, 3, 103, 10, 2, points, a => a.V(a.Terrain + 10));
            writer.Add(1, 7, 1, 0, 6, points, a => a.PrecipRate);
            writer.Add(1, 7, 1, 0, 6, points, a => a.PrecipRate);
            writer.Add(1, 195, 1, 0, 0, points, a => a.Snow);
            writer.Add(1, 192, 1, 0, 0, points, a => a.Rain);
            writer.Add(1, 195, 1, 0, 0, points, a => a.Snow);
            writer.Add(1, 192, 1, 0, 0, points, a => a.Rain);
            writer.Add(7, 192, 1, 0, 2, points, a => 4 - (8 * a.Cell));
            writer.Add(7, 6, 1, 0, 0, points, a => Math.Max(0, a.Cell) * 1500);
            writer.Add(7, 7, 1, 0, 0, points, a => -30 * (1 - a.Cell));
            writer.Add(6, 3, 214, 0, 0, points, a => a.LowCloud);
            writer.Add(6, 3, 214, 0, 0, points, a => a.LowCloud);
            writer.Add(6, 4, 224, 0, 0, points, a => a.MiddleCloud);
            writer.Add(6, 4, 224, 0, 0, points, a => a.MiddleCloud);
            writer.Add(6, 5, 234, 0, 0, points, a => a.HighCloud);
            writer.Add(6, 5, 234, 0, 0, points, a => a.HighCloud);
            return writer.ToArray();
        }

        private static double Number(System.Collections.Specialized.NameValueCollection query, string name)
        {
            return double.Parse(query[name] ?? throw new FormatException("No " + name), CultureInfo.InvariantCulture);
        }
    }
}
