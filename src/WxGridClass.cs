/*
 * Builds a regional weather grid around an aircraft position and turns each grid point into a
 * one-line weather string. The sources are gridded GFS forecast records, read with the GribCS
 * library, and a gzip-compressed METAR CSV file. FetchWxData must run first: it downloads and
 * parses both sources, merges the in-radius METAR stations with the GRIB points into _wxNew, and
 * replaces the shared data lists. WxGridCreate then selects points within the radius into _wxGrid
 * and runs the sky, sky-smoothing, visibility, visibility-smoothing and string stages in that
 * order, each stage reading what the earlier ones wrote. _createdWxGridPts and _newWxGridPts carry
 * grid membership between calls, so only points new to the grid are recomputed, with station ids
 * serving as keys throughout.
 */
namespace P3DWX
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using Seaware.GribCS.Grib2;

    /// <summary>
    /// An instance keeps the downloaded lists, the cache keys and the working grid between calls.
    /// Repeated FetchWxData and WxGridCreate calls on the same object reuse cached downloads when
    /// the keys match and only add grid points that have not been created yet.
    /// </summary>
    public class WxGridClass
    {
        /// <summary>
        /// Levels in hundreds of feet, on the same scale where 10 stands for 1000 ft.
        /// FetchWxDataAloft builds one synthetic winds-aloft entry per value, in this order.
        /// </summary>
        private readonly int[] _aloftlevelsCalc = new int[] { 10, 30, 60, 90, 120, 180, 240, 300, 340, 390, 430, 480, 530, 570, 620 };
        /// <summary>
        /// Output levels: every winds_aloft_simu list built by CreateWindsAloftExt or
        /// InterpolateWindsAloft has one entry per value here, in this order. Later code reads
        /// those lists by position, so index 0 is level 20.
        /// </summary>
        private readonly int[] _aloftlevelsSimu = new int[] { 20, 30, 40, 50, 60, 80, 100, 120, 140, 160, 200, 240, 280, 320, 360, 400, 440, 520, 600 };
        /// <summary>
        /// FetchWxData compares one GRIB column per point against this value. Values below it rule
        /// out TS in the derived weather string, whatever the other column says.
        /// </summary>
        private float _tsGeneralThreshold = 800;
        private string _adep = string.Empty;
        private string _ades = string.Empty;
        private string _altn = string.Empty;
        /// <summary>
        /// Cache keys for the downloads. _gribLatestTime holds the day + cycle hour + forecast hour
        /// of the last GRIB download and _gribSubRegion its bounding-box query. _metarLatestTime
        /// holds the ISO time of the last METAR download; FetchWxData downloads again only when
        /// these differ or are older than its limits.
        /// </summary>
        private string _gribLatestTime;
        private string _gribSubRegion;
        private string _metarLatestTime;
        /// <summary>
        /// Only the Datetime setter writes these. FetchWxData's branch for older requested times
        /// uses them to pick the cycle date and hour.
        /// </summary>
        private string _datetimeStamp = string.Empty;
        private string _datetimeHour = string.Empty;
        private DateTime _datetime;
        /// <summary>
        /// Fixed world grid filled once by the constructor. Each WxGridCreate call selects from it
        /// by distance to the aircraft.
        /// </summary>
        private readonly List<WxGridListStruct> _wxGridListAllPts = new List<WxGridListStruct>();
        /// <summary>
        /// Caps in statute miles. Surface visibility from both sources is limited to
        /// _maxSurfaceVis, and _maxUpperVis is the starting in-cloud value vis_to before WxGridVis
        /// subtracts humidity reductions.
        /// </summary>
        private float _maxSurfaceVis = 30;
        private float _maxUpperVis = 100;
        private string _metarESource = "http://aviationweather.gov/data/cache/metars.cache.csv.gz";
        private string _gfsSource = "http://nomads.ncep.noaa.gov/cgi-bin/filter_gfs_1p00.pl?file=gfs.t";
        /// <summary>
        /// Ids of every point placed in the grid area since the last clear. This includes points
        /// later removed near important airports and ids whose lookup failed. A point listed here
        /// is not created again while it stays inside the radius.
        /// </summary>
        private readonly List<string> _createdWxGridPts = new List<string>();
        /// <summary>
        /// Ids added during the current WxGridCreate call. Every later pipeline stage processes
        /// only rows whose station_id is in this list.
        /// </summary>
        private readonly List<string> _newWxGridPts = new List<string>();
        /// <summary>
        /// FetchWxData replaces these lists together. _wxAll holds one row per parsed METAR line
        /// carrying only id, text, time and position; _wxMetar holds the in-radius METAR rows;
        /// _wxGrib holds the GRIB points; _wxNew holds the merge of both; _wxGrid is the working
        /// grid.
        /// </summary>
        private List<WxStruct> _wxAll = new List<WxStruct>();
        private List<WxStruct> _wxMetar = new List<WxStruct>();
        private List<WxStruct> _wxGrib = new List<WxStruct>();
        private List<WxStruct> _wxNew = new List<WxStruct>();
        private List<WxStruct> _wxGrid = new List<WxStruct>();

        /// <summary>
        /// Scans latitudes -89 to 89 and longitudes -180 to 179 in one-degree steps. A point is
        /// added whenever it lies more than 55 (in GeoClass.Dist units) from the last point added,
        /// so points thin out in longitude away from the equator. Ids are the running count in four
        /// hex digits, so the 27th point gets "001A".
        /// </summary>
        public WxGridClass()
        {
            GeoClass.Coord startCoord = new GeoClass.Coord() { lat = -89, lon = -180 };
            int listPos = 0;
            do
            {
                // The empty-list check must come first, because Last() on an empty list throws.
                // Only the previously added point is compared, not the whole list.
                if (_wxGridListAllPts.Count == 0 || GeoClass.Dist(_wxGridListAllPts.Last().lat, _wxGridListAllPts.Last().lon, startCoord.lat, startCoord.lon) > 55)
                {
                    _wxGridListAllPts.Add(new WxGridListStruct()
                    {
                        id = string.Format("{0:X4}", listPos),
                        lat = (float)startCoord.lat,
                        lon = (float)startCoord.lon,
                    });
                    listPos++;
                }

                // Row wrap: once longitude reaches 180 it resets to -180 on the next latitude, so
                // 180 itself is never visited. The first candidate of a row is therefore compared
                // with the last point added on the row below.
                startCoord.lon += 1;
                if (startCoord.lon >= 180)
                {
                    startCoord.lat += 1;
                    startCoord.lon = -180;
                    if (startCoord.lat > 89)
                    {
                        break;
                    }
                }
            }
            while (true);
        }

        public string Adep { get => _adep; set => _adep = value; }

        public string Ades { get => _ades; set => _ades = value; }

        public string Altn { get => _altn; set => _altn = value; }

        public DateTime Datetime
        {
            get => _datetime;
            // Besides storing the value, the setter refreshes the date stamp and the two-digit
            // hour that FetchWxData reads; for example, a time at 07:xx gives hour "07".
            set
            {
                _datetime = value;
                // Year is written unpadded while month and day are zero-padded, giving yyyyMMdd
                // for four-digit years.
                _datetimeStamp = _datetime.Year.ToString() + string.Format("{0:00}", _datetime.Month) + string.Format("{0:00}", _datetime.Day);
                _datetimeHour = string.Format("{0:00}", _datetime.Hour);
            }
        }

        public float MaxSurfaceVis
        {
            get => _maxSurfaceVis;
            set => _maxSurfaceVis = value;
        }

        public float MaxUpperVis
        {
            get => _maxUpperVis;
            set => _maxUpperVis = value;
        }

        public string MetarESource
        {
            get => _metarESource;
            set => _metarESource = value;
        }

        public string GfsSource
        {
            get => _gfsSource;
            set => _gfsSource = value;
        }

        public List<WxStruct> WxAll
        {
            get => _wxAll;
            set => _wxAll = value;
        }

        public List<WxStruct> WxMetar
        {
            get => _wxMetar;
            set => _wxMetar = value;
        }

        public List<WxStruct> WxGrib
        {
            get => _wxGrib;
            set => _wxGrib = value;
        }

        public List<WxStruct> WxNew
        {
            get => _wxNew;
            set => _wxNew = value;
        }

        public List<WxStruct> WxGrid
        {
            get => _wxGrid;
            set => _wxGrid = value;
        }

        public float TsGeneralThreshold
        {
            get => _tsGeneralThreshold;
            set => _tsGeneralThreshold = value;
        }

        public string metarLatestTime
        {
            get => _metarLatestTime;
            set => _metarLatestTime = value;
        }

        public string gribLatestTime
        {
            get => _gribLatestTime;
            set => _gribLatestTime = value;
        }

        public string gribSubRegion
        {
            get => _gribSubRegion;
            set => _gribSubRegion = value;
        }

        /// <summary>
        /// Runs the grid pipeline on data already loaded by FetchWxData and returns a status text.
        /// Any exception from any stage is swallowed and replaced by the failure message, for
        /// example when too few neighbours exist for the fixed neighbour indexing in the later
        /// stages. Rows already written back stay in _wxGrid.
        /// </summary>
        public string WxGridCreate(double aclat, double aclon, double radius, bool clearGrid)
        {
            string outputstring = string.Empty;
            try
            {
                outputstring += _wxMetar.Count().ToString() + " METAR reports + " + _wxGrib.Count().ToString() + " GRIB points processed - ";

                outputstring += WxGridInterpolate(aclat, aclon, radius, clearGrid);

                // The WxGrid property returns the same list object as _wxGrid, so index i in each
                // stage's parameter matches the _wxGrid[i] the stage writes back. The stages must
                // run in this order because each reads fields that the previous one sets.
                WxGridSky(WxGrid);
                WxGridSkySmooth(WxGrid);
                WxGridVis(WxGrid);
                WxGridVisSmooth(WxGrid);
                WxGridString(WxGrid);

                return outputstring;
            }
            catch
            {
                return "WX DATA processing failed";
            }
        }

        /// <summary>
        /// Updates _wxGrid for a new position in three steps. It first adopts GRIB rows that sit
        /// exactly on fixed grid coordinates, then adds in-radius METAR rows with winds aloft
        /// interpolated from the four nearest GRIB points. Finally it thins grid points that crowd
        /// newly added departure, destination or alternate airports. The returned text lists
        /// airports added, neighbours removed, airports missing or out of range, and point counts.
        /// </summary>
        private string WxGridInterpolate(double aclat, double aclon, double radius, bool clearGrid)
        {
            string outputstring = string.Empty;
            List<WxStruct> wxDataSelect = new List<WxStruct>();
            WxStruct wxRow = new WxStruct();
            WeightingStruct weighting = new WeightingStruct();
            List<double> weightsList = new List<double>();
            // clearGrid rebuilds the grid from scratch. Otherwise only points at or beyond the
            // radius are dropped and removed from the created list, so they can be created again
            // if the aircraft comes back.
            if (clearGrid)
            {
                _wxGrid.Clear();
                _createdWxGridPts.Clear();
            }
            else
            {
                // Iterates backwards so that RemoveAt does not shift rows that have not been
                // checked yet.
                for (int i = _wxGrid.Count - 1; i > -1; i--)
                {
                    if (GeoClass.Dist(_wxGrid[i].lat, _wxGrid[i].lon, aclat, aclon) >= radius)
                    {
                        _createdWxGridPts.Remove(_wxGrid[i].station_id);
                        _wxGrid.RemoveAt(i);
                    }
                }
            }

            _newWxGridPts.Clear();

            // Create new points from grid list
            List<WxGridListStruct> wxGridS = CreateWxGridListExtract(_wxGridListAllPts, aclat, aclon, radius);
            foreach (WxGridListStruct wxGrid in wxGridS)
            {
                // Grid ids already created are skipped, which keeps points retained from earlier
                // calls from being duplicated.
                if (!_createdWxGridPts.Contains(wxGrid.id))
                {
                    try
                    {
                        // Needs exactly one _wxNew row with exactly these float coordinates. Zero
                        // or several matches make Single throw, the empty catch skips the point,
                        // and the id is still recorded below. It is then not tried again until it
                        // leaves the radius or the grid is cleared.
                        wxRow = _wxNew.Where(w => w.lat.Equals(wxGrid.lat) && w.lon.Equals(wxGrid.lon)).Single();
                        // Five-character ids are the zero-padded GRIB point ids. A METAR row
                        // sitting at the same coordinates is not adopted here.
                        if (wxRow.station_id.Length == 5)
                        {
                            // WxStruct is a struct, so wxRow is a copy and renaming it to the grid
                            // id leaves the _wxNew row untouched. The original GRIB id is kept in
                            // both winds_aloft_grib_station_id and interpolated_from.
                            wxRow.winds_aloft_grib_station_id = wxRow.station_id;
                            wxRow.interpolated_from = wxRow.station_id;
                            wxRow.station_id = wxGrid.id;
                            _wxGrid.Add(wxRow);
                            _newWxGridPts.Add(wxGrid.id);
                        }
                    }
                    catch
                    {
                    }

                    _createdWxGridPts.Add(wxGrid.id);
                }
            }

            // Interpolate the remaining new points by weighted distance
            for (int i = 0; i < _wxNew.Count; i++)
            {
                wxRow = _wxNew[i];
                // Rows whose ids are shorter than five characters are the METAR stations merged
                // into _wxNew. Each one inside the radius and not yet created is added under its
                // own station id.
                if (wxRow.station_id.Length < 5 && !_createdWxGridPts.Contains(wxRow.station_id) && GeoClass.Dist(wxRow.lat, wxRow.lon, aclat, aclon) < radius)
                {
                    wxDataSelect.Clear();
                    // FetchWxDataNearest skips points at distance zero and returns copies whose
                    // dist_from_ac is their distance from this station, which the weighting below
                    // uses.
                    wxDataSelect = FetchWxDataNearest(_wxGrib, wxRow.lat, wxRow.lon, 4);

                    weightsList.Clear();
                    weighting.sum_dist = 0;
                    for (int j = 0; j < wxDataSelect.Count; j++)
                    {
                        weighting.sum_dist += wxDataSelect[j].dist_from_ac;
                    }

                    for (int j = 0; j < wxDataSelect.Count; j++)
                    {
                        // Each weight is 1 − d/Σd. With distances 10, 20, 30 and 40 the sum is
                        // 100, the weights are 0.9, 0.8, 0.7 and 0.6, and they add up to 3.0.
                        // InterpolateWindsAloft divides by that total, so nearer points count
                        // more.
                        weightsList.Add(1 - (wxDataSelect[j].dist_from_ac / weighting.sum_dist));
                    }

                    weighting.sum_weights = weightsList.Sum();

                    // Both scale factors are 1, so interpolated speeds are used at every level
                    // without scaling.
                    wxRow.winds_aloft_simu = InterpolateWindsAloft(wxDataSelect, weighting, weightsList, 1, 1);

                    wxRow.interpolated_from = string.Empty;
                    for (int j = 0; j < wxDataSelect.Count; j++)
                    {
                        wxRow.interpolated_from += wxDataSelect[j].station_id + " ";
                    }

                    // interpolated_from ends up as the contributing GRIB ids separated by single
                    // spaces, for example "00012 00013 00041 00042".
                    wxRow.interpolated_from = wxRow.interpolated_from.Trim();

                    _wxGrid.Add(wxRow);
                    _newWxGridPts.Add(wxRow.station_id);
                    _createdWxGridPts.Add(wxRow.station_id);
                }
            }

            // Check for missing points
            List<string> importantWxGridPtsChecks = new List<string>() { _adep, _ades, _altn };
            // Handles each of ADEP, ADES and ALTN that was added in this call. Up to ten of its
            // nearest grid points that lie closer than 20 are removed from the grid and from the
            // new list, so they do not dilute the airport's own observation. The removed ids stay
            // in _createdWxGridPts, so later calls do not recreate them.
            for (int k = 0; k < importantWxGridPtsChecks.Count; k++)
            {
                string importantWxGridPt = importantWxGridPtsChecks[k];
                if (_newWxGridPts.Contains(importantWxGridPt))
                {
                    outputstring += importantWxGridPt + " added to grid - ";
                    wxDataSelect.Clear();
                    wxRow = _wxGrid.Find(j => j.station_id == importantWxGridPt);
                    // FetchWxDataNearest skips the zero-distance row, so the airport itself is
                    // never among the points removed below.
                    wxDataSelect = FetchWxDataNearest(_wxGrid, wxRow.lat, wxRow.lon, 10);
                    foreach (WxStruct wxData in wxDataSelect)
                    {
                        if (GeoClass.Dist(wxRow.lat, wxRow.lon, wxData.lat, wxData.lon) < 20)
                        {
                            outputstring += wxData.station_id + " removed from grid because nearby " + wxRow.station_id + " - ";
                            _wxGrid.Remove(_wxGrid.Find(j => j.station_id == wxData.station_id));
                            _newWxGridPts.Remove(wxData.station_id);
                        }
                    }
                }
            }

            // An airport absent from _wxAll was not in the downloaded METAR file or its line
            // failed to parse. One that is present but not created lies outside the radius or was
            // dropped from _wxMetar, for example for elevation 9999.
            if (_adep != string.Empty)
            {
                if (!_wxAll.Exists(i => i.station_id == _adep))
                {
                    outputstring += _adep + " not found - ";
                }
                else if (!_createdWxGridPts.Contains(_adep))
                {
                    outputstring += _adep + " too far away - ";
                }
            }

            if (_ades != string.Empty)
            {
                if (!_wxAll.Exists(i => i.station_id == _ades))
                {
                    outputstring += _ades + " not found - ";
                }
                else if (!_createdWxGridPts.Contains(_ades))
                {
                    outputstring += _ades + " still too far away - ";
                }
            }

            if (_altn != string.Empty)
            {
                if (!_wxAll.Exists(i => i.station_id == _altn))
                {
                    outputstring += _altn + " not found - ";
                }
                else if (!_createdWxGridPts.Contains(_altn))
                {
                    outputstring += _altn + " still too far away - ";
                }
            }

            // The total counts every id in _createdWxGridPts, including points removed near
            // airports, so it can exceed the number of rows in _wxGrid.
            return outputstring + _createdWxGridPts.Count.ToString() + " points in total - " + _newWxGridPts.Count.ToString() + " new points created";
        }

        /// <summary>
        /// For each new grid point, converts sky_condition into the coverage-digit form returned by
        /// TransformSkyStringAndSetCoverage, stores it as sky_p3d_native and as the starting
        /// sky_p3d_smooth, and builds wx_string_p3d from simplified weather codes. The four nearest
        /// _wxNew rows provide the neighbour sky conditions used for the coverage adjustment.
        /// </summary>
        private void WxGridSky(List<WxStruct> wxGrid)
        {
            List<WxStruct> queryPoints = new List<WxStruct>();

            // Transform sky conditions
            for (int i = 0; i < wxGrid.Count; i++)
            {
                if (_newWxGridPts.Contains(wxGrid[i].station_id))
                {
                    WxStruct wxRow = wxGrid[i];
                    queryPoints.Clear();
                    queryPoints = FetchWxDataNearest(_wxNew, wxRow.lat, wxRow.lon, 4);
                    wxRow.sky_p3d_native = wxRow.sky_condition;
                    // Layers in raw_text tagged CB or TCU, such as "BKN030CB", are marked in the
                    // native string as "BKN030&CB" when the weather contains TS and as "BKN030&CU"
                    // otherwise. The (?!&) lookahead stops an already marked layer from being
                    // marked a second time.
                    foreach (Match match in new Regex(@"\b((FEW|SCT|BKN|OVC)(\d\d\d))(CB|TCU)\b", RegexOptions.Compiled).Matches(wxRow.raw_text))
                    {
                        if (Regex.IsMatch(wxRow.wx_string, "TS"))
                        {
                            wxRow.sky_p3d_native = Regex.Replace(wxRow.sky_p3d_native, @"\b" + match.Groups[1].Value + @"(?!&)", match.Groups[1].Value + "&CB");
                        }
                        else
                        {
                            wxRow.sky_p3d_native = Regex.Replace(wxRow.sky_p3d_native, @"\b" + match.Groups[1].Value + @"(?!&)", match.Groups[1].Value + "&CU");
                        }
                    }

                    // When DZ, SH, RA or SN is reported but no layer lies at 000–089, a scattered
                    // layer is prepended: at 050 for a stratiform cloud_ttlvl or at 030 for a
                    // cumuliform one. Trim removes the trailing space left when the sky string was
                    // empty.
                    if (Regex.IsMatch(wxRow.wx_string, "(DZ|SH|RA|SN)") && !Regex.IsMatch(wxRow.sky_p3d_native, @"(FEW|SCT|BKN|OVC)(0[012345678]\d)"))
                    {
                        if (wxRow.cloud_ttlvl.Substring(0, 2) == "ST")
                        {
                            wxRow.sky_p3d_native = "SCT050 " + wxRow.sky_p3d_native;
                        }
                        else if (wxRow.cloud_ttlvl.Substring(0, 2) == "CU")
                        {
                            wxRow.sky_p3d_native = "SCT030 " + wxRow.sky_p3d_native;
                        }

                        wxRow.sky_p3d_native = wxRow.sky_p3d_native.Trim();
                    }

                    // The neighbour list passed here raises coverage digits when the surrounding
                    // stations report more cloud; see TransformSkyStringAndSetCoverage.
                    wxRow.sky_p3d_native = TransformSkyStringAndSetCoverage(wxRow.sky_p3d_native, wxRow.cloud_ttlvl, queryPoints);

                    // Add onto smooth data
                    wxRow.sky_p3d_smooth = wxRow.sky_p3d_native;

                    wxRow.wx_string_p3d = wxRow.wx_string;
                    if (wxRow.wx_string_p3d != string.Empty)
                    {
                        // Example: "VCSHRA" loses VC to give "SHRA", SH becomes RA to give "RARA",
                        // and that collapses to "RA". In the same way "-DZ" becomes "-RA".
                        wxRow.wx_string_p3d = Regex.Replace(wxRow.wx_string_p3d, @"(VC|BC|GS)", string.Empty);
                        wxRow.wx_string_p3d = Regex.Replace(wxRow.wx_string_p3d, @"(DZ|SH)", "RA");
                        wxRow.wx_string_p3d = Regex.Replace(wxRow.wx_string_p3d, @"RARA", "RA");
                        wxRow.wx_string_p3d = wxRow.wx_string_p3d.Trim();
                    }

                    // Writes into _wxGrid rather than the parameter, which relies on both being
                    // the same list.
                    _wxGrid[i] = wxRow;
                }
            }
        }

        /// <summary>
        /// Fills gaps in each new point's sky_p3d_smooth with thinner copies of neighbouring
        /// stratiform or cumuliform layers, then reclassifies cumulus by height, sorts the layers
        /// and spreads them apart. Neighbour strings come from the grid itself, so WxGridSky must
        /// have set sky_p3d_native first. Points retained from earlier calls contribute their
        /// stored values.
        /// </summary>
        private void WxGridSkySmooth(List<WxStruct> wxGrid)
        {
            List<WxStruct> queryPoints = new List<WxStruct>();

            // Transform sky conditions
            for (int i = 0; i < wxGrid.Count; i++)
            {
                if (_newWxGridPts.Contains(wxGrid[i].station_id))
                {
                    WxStruct wRow = wxGrid[i];
                    string surrSkyCond = string.Empty;
                    queryPoints.Clear();
                    queryPoints = FetchWxDataNearest(wxGrid, wRow.lat, wRow.lon, 4);
                    foreach (WxStruct query in queryPoints)
                    {
                        surrSkyCond += query.sky_p3d_native + " ";
                    }

                    surrSkyCond = surrSkyCond.Trim();

                    // j walks levels in thousands of feet: band j matches three-digit levels j0 to
                    // j9, so j = 8 covers 080–089. A band is filled only when the point has no
                    // layer in bands j−4 to j+4 and has at most two ST/CU layers in total.
                    for (int j = 3; j <= 16; j++)
                    {
                        string height4 = string.Format("{0:00}", j - 4);
                        string height3 = string.Format("{0:00}", j - 3);
                        string height2 = string.Format("{0:00}", j - 2);
                        string height1 = string.Format("{0:00}", j - 1);
                        string heighte = string.Format("{0:00}", j);
                        string height1plus = string.Format("{0:00}", j + 1);
                        string height2plus = string.Format("{0:00}", j + 2);
                        string height3plus = string.Format("{0:00}", j + 3);
                        string height4plus = string.Format("{0:00}", j + 4);
                        if (!Regex.IsMatch(wRow.sky_p3d_native, @"(\w\w)(" + height4 + "|" + height3 + "|" + height2 + "|" + height1 + "|" + heighte + "|" + height1plus + "|" + height2plus + "|" + height3plus + "|" + height4plus + @")\d") && Regex.Matches(wRow.sky_p3d_native, "(ST|CU)").Count <= 2)
                        {
                            // A neighbour layer of coverage 5–8 in this band is copied with its
                            // coverage reduced by two, so "7ST085" yields "5ST080". A cumulus
                            // layer of coverage 3–4 likewise yields coverage 1 or 2. Each addition
                            // advances j by five, so further additions sit several bands higher.
                            Match skyMatch = Regex.Match(surrSkyCond, @"([5678])(ST|CU)(" + heighte + @"\d)");
                            if (skyMatch.Success)
                            {
                                wRow.sky_p3d_smooth += " " + (Convert.ToInt32(skyMatch.Groups[1].Value) - 2) + skyMatch.Groups[2].Value + string.Format("{0:00}", j) + "0";
                                j += 5;
                            }

                            skyMatch = Regex.Match(surrSkyCond, @"([34])(CU)(" + heighte + @"\d)");
                            if (skyMatch.Success)
                            {
                                wRow.sky_p3d_smooth += " " + (Convert.ToInt32(skyMatch.Groups[1].Value) - 2) + "CU" + string.Format("{0:00}", j) + "0";
                                j += 5;
                            }
                        }
                    }

                    wRow.sky_p3d_smooth = SortSkyString(wRow.sky_p3d_smooth);
                    // Reclassifies cumulus by level. Above 300, coverage over 4 becomes a
                    // three-layer CI stack, so "6CU320" becomes "8CI320 7CI330 4CI350"; lower
                    // coverage becomes ST. Above 220 the layer always becomes ST. Above 160 it
                    // becomes ST only for coverage up to 4, and at 008 or below it becomes ST.
                    // Everything else stays CU.
                    foreach (Match skymatch in new Regex(@"(\d)(CU)(\d\d\d)", RegexOptions.Compiled).Matches(wRow.sky_p3d_smooth))
                    {
                        if (skymatch.Success && Convert.ToInt32(skymatch.Groups[3].ToString()) > 300)
                        {
                            if (Convert.ToInt32(skymatch.Groups[1].Value) > 4)
                            {
                                wRow.sky_p3d_smooth = Regex.Replace(
                                    wRow.sky_p3d_smooth,
                                    skymatch.Groups[0].Value,
                                    "8CI" + skymatch.Groups[3].Value + " 7CI" + (Convert.ToInt32(skymatch.Groups[3].Value) + 10) +
                                    " 4CI" + (Convert.ToInt32(skymatch.Groups[3].Value) + 30));
                            }
                            else
                            {
                                wRow.sky_p3d_smooth = Regex.Replace(wRow.sky_p3d_smooth, skymatch.Groups[0].Value, skymatch.Groups[1].Value + "ST" + skymatch.Groups[3].Value);
                            }
                        }
                        else if (skymatch.Success && Convert.ToInt32(skymatch.Groups[3].ToString()) > 220)
                        {
                            wRow.sky_p3d_smooth = Regex.Replace(wRow.sky_p3d_smooth, skymatch.Groups[0].Value, skymatch.Groups[1].Value + "ST" + skymatch.Groups[3].Value);
                        }
                        else if (skymatch.Success && Convert.ToInt32(skymatch.Groups[3].ToString()) > 160)
                        {
                            if (Convert.ToInt32(skymatch.Groups[1].Value) <= 4)
                            {
                                wRow.sky_p3d_smooth = Regex.Replace(wRow.sky_p3d_smooth, skymatch.Groups[0].Value, skymatch.Groups[1].Value + "ST" + skymatch.Groups[3].Value);
                            }
                        }
                        else if (skymatch.Success && Convert.ToInt32(skymatch.Groups[3].Value) <= 8)
                        {
                            wRow.sky_p3d_smooth = Regex.Replace(wRow.sky_p3d_smooth, skymatch.Groups[0].Value, skymatch.Groups[1].Value + "ST" + skymatch.Groups[3].Value);
                        }
                    }

                    // Sorting again is needed because the CI stack inserts levels above the
                    // original one. Stretching needs the layers in ascending order.
                    wRow.sky_p3d_smooth = SortSkyString(wRow.sky_p3d_smooth);
                    wRow.sky_p3d_smooth = StretchSkyString(wRow.sky_p3d_smooth);
                    _wxGrid[i] = wRow;
                }
            }
        }

        /// <summary>
        /// Sets the visibility band for each new point. vis_from starts from the surface visibility
        /// and is lowered by precipitation and by the lowest thick low cloud. vis_to starts at
        /// MaxUpperVis and is lowered by humidity. vis_descr records every rule that was applied.
        /// </summary>
        private void WxGridVis(List<WxStruct> wxGrid)
        {
            for (int i = 0; i < wxGrid.Count; i++)
            {
                if (_newWxGridPts.Contains(wxGrid[i].station_id))
                {
                    WxStruct wRow = wxGrid[i];

                    // SET MAXIMUM VISIBILITY
                    wRow.vis_from = wRow.visibility_statute_mi > 1.25 ? Math.Min(wRow.visibility_statute_mi * 2, _maxSurfaceVis) : wRow.visibility_statute_mi;
                    wRow.vis_to = _maxUpperVis;
                    wRow.vis_descr = string.Empty;

                    // SET VIS LOSS BASED ON WEATHER STRING
                    if (Regex.IsMatch(wRow.wx_string_p3d, "-RA"))
                    {
                        wRow.vis_from = Math.Min(18, wRow.vis_from);
                        wRow.vis_descr += "-RA => " + wRow.vis_from.ToString() + " / ";
                    }
                    else if (Regex.IsMatch(wRow.wx_string_p3d, "RA"))
                    {
                        wRow.vis_from = Math.Min(12, wRow.vis_from);
                        wRow.vis_descr += "RA => " + wRow.vis_from.ToString() + " / ";
                    }

                    if (Regex.IsMatch(wRow.wx_string_p3d, "-SN"))
                    {
                        wRow.vis_from = Math.Min(14, wRow.vis_from);
                        wRow.vis_descr += "-SN => " + wRow.vis_from.ToString() + " / ";
                    }
                    else if (Regex.IsMatch(wRow.wx_string_p3d, "SN"))
                    {
                        wRow.vis_from = Math.Min(8, wRow.vis_from);
                        wRow.vis_descr += "SN => " + wRow.vis_from.ToString() + " / ";
                    }

                    // SET VIS LOSS BASED ON SKY CONDITION
                    Match skyMatch = Regex.Match(wRow.sky_p3d_smooth, @"([345678])(ST|CU)(\d\d\d)");
                    if (skyMatch.Success && int.Parse(skyMatch.Groups[1].Value) <= 4)
                    {
                        if (int.Parse(skyMatch.Groups[3].Value) <= 10)
                        {
                            wRow.vis_from = Math.Min(18, wRow.vis_from);
                            wRow.vis_descr += "SCT<=10 => " + wRow.vis_from.ToString() + " / ";
                        }
                        else if (int.Parse(skyMatch.Groups[3].Value) <= 14)
                        {
                            wRow.vis_from = Math.Min(22, wRow.vis_from);
                            wRow.vis_descr += "SCT<=14 => " + wRow.vis_from.ToString() + " / ";
                        }
                        else if (int.Parse(skyMatch.Groups[3].Value) <= 18)
                        {
                            wRow.vis_from = Math.Min(26, wRow.vis_from);
                            wRow.vis_descr += "SCT<=18 => " + wRow.vis_from.ToString() + " / ";
                        }
                    }
                    else if (skyMatch.Success && int.Parse(skyMatch.Groups[1].Value) <= 7)
                    {
                        if (int.Parse(skyMatch.Groups[3].Value) <= 10)
                        {
                            wRow.vis_from = Math.Min(14, wRow.vis_from);
                            wRow.vis_descr += "BKN<=10 => " + wRow.vis_from.ToString() + " / ";
                        }
                        else if (int.Parse(skyMatch.Groups[3].Value) <= 14)
                        {
                            wRow.vis_from = Math.Min(18, wRow.vis_from);
                            wRow.vis_descr += "BKN<=14 => " + wRow.vis_from.ToString() + " / ";
                        }
                        else if (int.Parse(skyMatch.Groups[3].Value) <= 18)
                        {
                            wRow.vis_from = Math.Min(22, wRow.vis_from);
                            wRow.vis_descr += "BKN<=18 => " + wRow.vis_from.ToString() + " / ";
                        }
                        else if (int.Parse(skyMatch.Groups[3].Value) <= 22)
                        {
                            wRow.vis_from = Math.Min(26, wRow.vis_from);
                            wRow.vis_descr += "BKN<=22 => " + wRow.vis_from.ToString() + " / ";
                        }
                    }
                    else if (skyMatch.Success && int.Parse(skyMatch.Groups[1].Value) == 8)
                    {
                        if (int.Parse(skyMatch.Groups[3].Value) <= 10)
                        {
                            wRow.vis_from = Math.Min(10, wRow.vis_from);
                            wRow.vis_descr += "OVC<=10 => " + wRow.vis_from.ToString() + " / ";
                        }
                        else if (int.Parse(skyMatch.Groups[3].Value) <= 14)
                        {
                            wRow.vis_from = Math.Min(14, wRow.vis_from);
                            wRow.vis_descr += "OVC<=14 => " + wRow.vis_from.ToString() + " / ";
                        }
                        else if (int.Parse(skyMatch.Groups[3].Value) <= 18)
                        {
                            wRow.vis_from = Math.Min(18, wRow.vis_from);
                            wRow.vis_descr += "OVC<=18 => " + wRow.vis_from.ToString() + " / ";
                        }
                        else if (int.Parse(skyMatch.Groups[3].Value) <= 22)
                        {
                            wRow.vis_from = Math.Min(22, wRow.vis_from);
                            wRow.vis_descr += "OVC<=22 => " + wRow.vis_from.ToString() + " / ";
                        }
                        else if (int.Parse(skyMatch.Groups[3].Value) <= 26)
                        {
                            wRow.vis_from = Math.Min(26, wRow.vis_from);
                            wRow.vis_descr += "OVC<=26 => " + wRow.vis_from.ToString() + " / ";
                        }
                    }

                    // SET INSIDE CLOUD VIS BASED ON HUMIDITY
                    if (wRow.humidity > 90)
                    {
                        wRow.vis_to -= 60;
                        wRow.vis_descr += "h>90 => vT-=60 / ";
                    }
                    else if (wRow.humidity > 80)
                    {
                        wRow.vis_to -= 45;
                        wRow.vis_descr += "h>80 => vT-=45 / ";
                    }
                    else if (wRow.humidity > 70)
                    {
                        wRow.vis_to -= 30;
                        wRow.vis_descr += "h>70 => vT-=30 / ";
                    }
                    else if (wRow.humidity > 60)
                    {
                        wRow.vis_to -= 15;
                        wRow.vis_descr += "h>60 => vT-=15 / ";
                    }

                    _wxGrid[i] = wRow;
                }
            }
        }

        /// <summary>
        /// Averages vis_from over each new non-METAR point and its three nearest grid neighbours,
        /// so measured station visibility is kept as reported. At least three other grid points
        /// must exist. Results are written back as the loop runs, so a neighbour earlier in the
        /// list contributes its already smoothed value.
        /// </summary>
        private void WxGridVisSmooth(List<WxStruct> wxGrid)
        {
            List<WxStruct> queryPoints = new List<WxStruct>();

            int i = 0;
            while (i < wxGrid.Count)
            {
                if (_newWxGridPts.Contains(wxGrid[i].station_id) && !_wxMetar.Exists(p => p.station_id == wxGrid[i].station_id))
                {
                    WxStruct wRow = wxGrid[i];
                    queryPoints.Clear();
                    queryPoints = FetchWxDataNearest(wxGrid, wRow.lat, wRow.lon, 3);
                    wRow.vis_descr += "smooth: (" + wRow.vis_from.ToString() + ") ";
                    // Example: own value 16 with neighbours 10, 20 and 30 gives 76/4 = 19.
                    // Math.Round rounds halves to even, so 18.5 becomes 18.
                    wRow.vis_from = Math.Round((wRow.vis_from + queryPoints[0].vis_from + queryPoints[1].vis_from + queryPoints[2].vis_from) / 4);
                    wRow.vis_descr += queryPoints[0].vis_from.ToString() + " " + queryPoints[1].vis_from.ToString() + " " + queryPoints[2].vis_from.ToString() + " => " + wRow.vis_from.ToString() + " / ";

                    _wxGrid[i] = wRow;
                }

                i++;
            }
        }

        /// <summary>
        /// Builds the final p3d text for each new point. It combines the wind, the nearest grid
        /// neighbours, the visibility band, the weather, the smoothed sky, temperature, pressure
        /// and the winds_aloft_simu levels above the station. Fixed indices 0–3 of the neighbour
        /// list are used, so four other grid points must exist. The Random instance only affects
        /// the turbulence letter when the factor is 0.
        /// </summary>
        private void WxGridString(List<WxStruct> wxGrid)
        {
            List<WxStruct> queryPoints = new List<WxStruct>();
            Random r = new Random();

            for (int i = 0; i < wxGrid.Count; i++)
            {
                if (_newWxGridPts.Contains(wxGrid[i].station_id))
                {
                    WxStruct wRow = wxGrid[i];
                    List<int[]> wxAloftSimu = wRow.winds_aloft_simu;
                    string wxSimString = string.Empty;
                    queryPoints.Clear();
                    queryPoints = FetchWxDataNearest(wxGrid, wRow.lat, wRow.lon, 4);

                    wxSimString += wRow.station_id + " ";

                    // Add Normal Wind and Gusts
                    string normWindGust = string.Format("{0:000}", wRow.wind_dir_degrees) + string.Format("{0:00}", wRow.wind_speed_kt);
                    wRow.wind_gusts_calc = 0;
                    // The calculated gust spread is the largest speed difference to the three
                    // nearest neighbours, capped at 20. Example: own speed 12 kt with neighbours
                    // at 20, 10 and 14 gives 8. With no reported gust the string gets "G14", which
                    // is 12 + round(8/4). Reported gusts take priority.
                    wRow.wind_gusts_calc = Math.Max(wRow.wind_gusts_calc, Math.Abs(wRow.wind_speed_kt - queryPoints[0].wind_speed_kt));
                    wRow.wind_gusts_calc = Math.Max(wRow.wind_gusts_calc, Math.Abs(wRow.wind_speed_kt - queryPoints[1].wind_speed_kt));
                    wRow.wind_gusts_calc = Math.Max(wRow.wind_gusts_calc, Math.Abs(wRow.wind_speed_kt - queryPoints[2].wind_speed_kt));
                    wRow.wind_gusts_calc = Math.Min(wRow.wind_gusts_calc, 20);
                    wRow.wind_gusts_calc_descr = queryPoints[0].wind_speed_kt.ToString() + " " + queryPoints[1].wind_speed_kt.ToString() + " " + queryPoints[2].wind_speed_kt.ToString() + " => " + wRow.wind_gusts_calc.ToString();
                    if (wRow.wind_gusts > 0)
                    {
                        normWindGust += "G" + string.Format("{0:00}", wRow.wind_gusts);
                    }
                    else if (wRow.wind_gusts_calc > 4)
                    {
                        normWindGust += "G" + string.Format("{0:00}", wRow.wind_speed_kt + Math.Round(wRow.wind_gusts_calc / 4.0f));
                    }

                    normWindGust += "KT&D305NG ";

                    // Add Normal Variance
                    wRow.wind_variance_calc = 0;
                    // The calculated variance is the largest bearing difference to the three
                    // nearest neighbours, capped at 60. A reported variance v spreads the range by
                    // v/2, using integer division, on each side of the direction. Otherwise a
                    // calculated value above 8 spreads it by round(calc/8) each side, so a
                    // calculated 40 gives 5.
                    wRow.wind_variance_calc = Math.Max(wRow.wind_variance_calc, GeoClass.BearingDiffAbs(wRow.wind_dir_degrees, queryPoints[0].wind_dir_degrees));
                    wRow.wind_variance_calc = Math.Max(wRow.wind_variance_calc, GeoClass.BearingDiffAbs(wRow.wind_dir_degrees, queryPoints[1].wind_dir_degrees));
                    wRow.wind_variance_calc = Math.Max(wRow.wind_variance_calc, GeoClass.BearingDiffAbs(wRow.wind_dir_degrees, queryPoints[2].wind_dir_degrees));
                    wRow.wind_variance_calc = Math.Min(wRow.wind_variance_calc, 60);
                    wRow.wind_variance_calc_descr = queryPoints[0].wind_dir_degrees.ToString() + " " + queryPoints[1].wind_dir_degrees.ToString() + " " + queryPoints[2].wind_dir_degrees.ToString() + " => " + wRow.wind_variance_calc.ToString();
                    if (wRow.wind_variance > 0)
                    {
                        normWindGust += string.Format("{0:000}", GeoClass.BearingSub(wRow.wind_dir_degrees, wRow.wind_variance / 2)) + "V" + string.Format("{0:000}", GeoClass.BearingAdd(wRow.wind_dir_degrees, wRow.wind_variance / 2)) + " ";
                    }
                    else if (wRow.wind_variance_calc > 8)
                    {
                        normWindGust += string.Format("{0:000}", GeoClass.BearingSub(wRow.wind_dir_degrees, Math.Round(wRow.wind_variance_calc / 8.0d))) +
                                 "V" + string.Format("{0:000}", GeoClass.BearingAdd(wRow.wind_dir_degrees, Math.Round(wRow.wind_variance_calc / 8.0d))) + " ";
                    }

                    // Turbulence from temperature and pressure differences to the neighbouring points
                    string turbDescr = string.Empty;
                    // turbFactor is the highest level, 0 to 3, raised by any rule, and every rule
                    // that fires appends a tag to turbDescr. A temperature difference of 5 or more
                    // to any of the four neighbours gives 2, and 3 or more gives 1. The same
                    // pattern is applied to altim_in_hg with thresholds 4 and 2.
                    int turbFactor = 0;
                    float turbTemp = 5;
                    if (Math.Abs(wRow.temp_c - queryPoints[0].temp_c) >= turbTemp || Math.Abs(wRow.temp_c - queryPoints[1].temp_c) >= turbTemp || Math.Abs(wRow.temp_c - queryPoints[2].temp_c) >= turbTemp || Math.Abs(wRow.temp_c - queryPoints[3].temp_c) >= turbTemp)
                    {
                        turbFactor = Math.Max(turbFactor, 2);
                        turbDescr += "t2 ";
                    }

                    turbTemp = 3;

                    if (Math.Abs(wRow.temp_c - queryPoints[0].temp_c) >= turbTemp || Math.Abs(wRow.temp_c - queryPoints[1].temp_c) >= turbTemp || Math.Abs(wRow.temp_c - queryPoints[2].temp_c) >= turbTemp || Math.Abs(wRow.temp_c - queryPoints[3].temp_c) >= turbTemp)
                    {
                        turbFactor = Math.Max(turbFactor, 1);
                        turbDescr += "t1 ";
                    }

                    float turbPresDiff = 4;
                    if (Math.Abs(wRow.altim_in_hg - queryPoints[0].altim_in_hg) >= turbPresDiff || Math.Abs(wRow.altim_in_hg - queryPoints[1].altim_in_hg) >= turbPresDiff || Math.Abs(wRow.altim_in_hg - queryPoints[2].altim_in_hg) >= turbPresDiff || Math.Abs(wRow.altim_in_hg - queryPoints[3].altim_in_hg) >= turbPresDiff)
                    {
                        turbFactor = Math.Max(turbFactor, 2);
                        turbDescr += "p2 ";
                    }

                    turbPresDiff = 2;

                    if (Math.Abs(wRow.altim_in_hg - queryPoints[0].altim_in_hg) >= turbPresDiff || Math.Abs(wRow.altim_in_hg - queryPoints[1].altim_in_hg) >= turbPresDiff || Math.Abs(wRow.altim_in_hg - queryPoints[2].altim_in_hg) >= turbPresDiff || Math.Abs(wRow.altim_in_hg - queryPoints[3].altim_in_hg) >= turbPresDiff)
                    {
                        turbFactor = Math.Max(turbFactor, 1);
                        turbDescr += "p1 ";
                    }

                    // Index 0 of winds_aloft_simu is the lowest simulated level, 20. A speed there
                    // above 20 kt gives 2, and above 10 kt gives 1.
                    if (wxAloftSimu[0][3] > 20)
                    {
                        turbFactor = Math.Max(turbFactor, 2);
                        turbDescr += "s2 ";
                    }
                    else if (wxAloftSimu[0][3] > 10)
                    {
                        turbFactor = Math.Max(turbFactor, 1);
                        turbDescr += "s1 ";
                    }

                    // Gust factors
                    if (wRow.wind_gusts > 30)
                    {
                        turbFactor = Math.Max(turbFactor, 3);
                        turbDescr += "g3 ";
                    }
                    else if (wRow.wind_gusts > 20)
                    {
                        turbFactor = Math.Max(turbFactor, 2);
                        turbDescr += "g2 ";
                    }
                    else if (wRow.wind_gusts > 6)
                    {
                        turbFactor = Math.Max(turbFactor, 1);
                        turbDescr += "g1 ";
                    }

                    // Weather types thing
                    if (Regex.IsMatch(wRow.wx_string_p3d, @"(\-RA|\-SN)"))
                    {
                        turbFactor = Math.Max(turbFactor, 1);
                        turbDescr += "ra1 ";
                    }
                    else if (Regex.IsMatch(wRow.wx_string_p3d, @"(RA|SN)"))
                    {
                        turbFactor = Math.Max(turbFactor, 2);
                        turbDescr += "ra2 ";
                    }

                    int randIterator = 1;

                    // Each "D<digits>NG" or "A<digits>NG" token gets a letter inserted before its
                    // G; as built above, the only token is D305NG. Numbers above 2000 lower the
                    // factor by one and above 4000 by two, with a floor of 0. Factor 1 gives L, 2
                    // gives M, and 3 gives H (M from the third token on). Factor 0 gives N unless
                    // r.Next returns 0–15, 16 times in 100, which gives L. Example: factor 2 turns
                    // "D305NG" into "D305MG".
                    foreach (Match ngMatch in new Regex(@"(D|A)(\d+)NG", RegexOptions.Compiled).Matches(normWindGust))
                    {
                        int ngFactor = int.Parse(ngMatch.Groups[2].Value);
                        int randTurbFactor = turbFactor;
                        if (ngFactor > 4000)
                        {
                            randTurbFactor = Math.Max(randTurbFactor - 2, 0);
                        }
                        else if (ngFactor > 2000)
                        {
                            randTurbFactor = Math.Max(randTurbFactor - 1, 0);
                        }

                        string ngFactorStr;

                        switch (randTurbFactor)
                        {
                            case 1:
                                ngFactorStr = "L";
                                turbDescr += "rnd " + randIterator.ToString() + " ";
                                break;
                            case 2:
                                ngFactorStr = "M";
                                break;
                            case 3:
                                ngFactorStr = randIterator > 2 ? "M" : "H";
                                break;
                            default:
                                if (r.Next(0, 100) > 15)
                                {
                                    ngFactorStr = "N";
                                }
                                else
                                {
                                    ngFactorStr = "L";
                                    turbDescr += "rnd " + randIterator.ToString() + " ";
                                }

                                break;
                        }

                        normWindGust = Regex.Replace(normWindGust, ngMatch.Groups[0].Value, ngMatch.Groups[1].Value + ngMatch.Groups[2].Value + ngFactorStr + "G");
                        randIterator++;
                    }

                    wRow.p3d_turb_descr = turbDescr.Trim();
                    wxSimString += normWindGust;

                    // Visibility Markers (Outside [from], Inside [to])
                    int visIntervals = 3;
                    // Visibility markers use three points, with visStepMinMax = round(1828.8 / 3)
                    // = 610. The first height starts from 610 unless a ST/CU layer of coverage 6–8
                    // exists. In that case the first such layer's level is converted to metres:
                    // overcast adds 1000, so "8ST020" gives 20 × 100 × 0.3048 + 1000 ≈ 1610, while
                    // coverage 6–7 adds 500 instead.
                    double visStepMinMax = Math.Round(1828.8 / visIntervals);
                    double visCurrentHeight = visStepMinMax;

                    Match visMatch = Regex.Match(wRow.sky_p3d_smooth, @"([678])(ST|CU)(\d\d\d)");
                    if (visMatch.Success && int.Parse(visMatch.Groups[1].Value) == 8)
                    {
                        visCurrentHeight = Math.Round((double.Parse(visMatch.Groups[3].Value) * 100 * 0.3048) + 1000);
                    }
                    else if (visMatch.Success && int.Parse(visMatch.Groups[1].Value) > 5)
                    {
                        visCurrentHeight = Math.Round((double.Parse(visMatch.Groups[3].Value) * 100 * 0.3048) + 500);
                    }

                    double visMultiplier = -1001;
                    double visMemoryHeight = 0;
                    // Trace with vis_from 10, vis_to 55 and a first height of 610. The values are
                    // 100 (clamped to 99), 325 and 550; the heights are 2110, 610 and 9610; the B
                    // values are −1000, 1111 and 1722, each being the previous B plus the previous
                    // height plus one. The output is "99/10SM&B-1000&D2110 325/10SM&B1111&D610
                    // 550/10SM&B1722&D9610".
                    for (int visIntervalCounter = 0; visIntervalCounter < visIntervals; visIntervalCounter++)
                    {
                        double visPointMinMax = Math.Round(((visIntervalCounter * (wRow.vis_to - wRow.vis_from) / (visIntervals - 1)) + wRow.vis_from) * 10.0f);
                        double visPointHeight = visIntervalCounter == 0 ? (1500 + visCurrentHeight) : visIntervalCounter == (visIntervals - 1) ? visStepMinMax + 9000 : visStepMinMax;
                        double visPointMult = Math.Round(visMultiplier + visMemoryHeight + 1);

                        // Only a value of exactly 100 is lowered to 99, and values below 1 are
                        // raised to 1. Larger values pass through unchanged.
                        if (visPointMinMax == 100)
                        {
                            visPointMinMax = 99;
                        }
                        else if (visPointMinMax < 1)
                        {
                            visPointMinMax = 1;
                        }

                        wxSimString += visPointMinMax.ToString() + "/10SM&B" + visPointMult.ToString(CultureInfo.InvariantCulture) + "&D" + visPointHeight.ToString() + " ";
                        visMultiplier = visPointMult;
                        visMemoryHeight = visPointHeight;
                    }

                    if (wRow.wx_string_p3d != string.Empty)
                    {
                        wxSimString += wRow.wx_string_p3d + " ";
                    }

                    if (wRow.sky_p3d_smooth != string.Empty)
                    {
                        wxSimString += wRow.sky_p3d_smooth + " ";
                    }

                    // Negative values get a leading minus followed by two digits, so −5 and −8
                    // give "-05/-08".
                    wxSimString += (wRow.temp_c >= 0 ? string.Format("{0:00}", Math.Abs(wRow.temp_c)) : "-" + string.Format("{0:00}", Math.Abs(wRow.temp_c))) + "/" + (wRow.dewpoint_c >= 0 ? string.Format("{0:00}", Math.Abs(wRow.dewpoint_c)) : "-" + string.Format("{0:00}", Math.Abs(wRow.dewpoint_c))) + " ";
                    wxSimString += "A" + (wRow.altim_in_hg * 100).ToString() + " @@@";

                    // A level is written only when it lies more than 2 above the station elevation
                    // converted from metres to the same hundreds-of-feet scale. Each entry has the
                    // form " level temp dir speed |".
                    for (int arlvlsim = 0; arlvlsim < _aloftlevelsSimu.Count(); arlvlsim++)
                    {
                        if (wxAloftSimu[arlvlsim][0] - (wRow.elevation_m * 0.0328084) > 2)
                        {
                            wxSimString += " " + wxAloftSimu[arlvlsim][0].ToString() + " " + wxAloftSimu[arlvlsim][1].ToString(CultureInfo.InvariantCulture) + " " + wxAloftSimu[arlvlsim][2].ToString() + " " + wxAloftSimu[arlvlsim][3].ToString() + " |";
                        }
                    }

                    wRow.p3d = wxSimString;
                    _wxGrid[i] = wRow;
                }
            }
        }

        /// <summary>
        /// Keeps the fixed grid points strictly inside the radius; points exactly at the radius are
        /// left out.
        /// </summary>
        private List<WxGridListStruct> CreateWxGridListExtract(List<WxGridListStruct> ptsin, double aclat, double aclon, double radius)
        {
            List<WxGridListStruct> wxGridList = new List<WxGridListStruct>();
            foreach (WxGridListStruct wxPt in ptsin)
            {
                if (GeoClass.Dist(aclat, aclon, wxPt.lat, wxPt.lon) < radius)
                {
                    wxGridList.Add(wxPt);
                }
            }

            return wxGridList;
        }

        /// <summary>
        /// Orders layers by their first three-digit run. Each token is prefixed with those digits,
        /// the array is sorted, and the three-character prefix is then cut off again. Example:
        /// "8CI320 5ST080" becomes "3208CI320 0805ST080", sorts to "0805ST080 3208CI320", and
        /// returns "5ST080 8CI320". Input of one character or less returns an empty string.
        /// </summary>
        private string SortSkyString(string sky)
        {
            string sortedSky = string.Empty;
            sky = sky.Trim();
            if (sky.Length > 1)
            {
                string[] splitSky = sky.Trim().Split(' ');
                for (int i = 0; i < splitSky.Count(); i++)
                {
                    Match mtch = Regex.Match(splitSky[i], @"(\d\d\d)");
                    splitSky[i] = mtch.Groups[1].Value + splitSky[i];
                }

                Array.Sort(splitSky);

                for (int i = 0; i < splitSky.Count(); i++)
                {
                    splitSky[i] = splitSky[i].Substring(3);
                    sortedSky += splitSky[i] + " ";
                }
            }

            return sortedSky.Trim();
        }

        /// <summary>
        /// Spreads layers upward in a single pass. A layer less than 26 above a preceding ST layer
        /// is raised to exactly 26 above it. Any other layer at or below its predecessor is raised
        /// to 10 above it. Because the raised value becomes the predecessor for the next layer, the
        /// shifts cascade, and the −500 start means the first layer never moves.
        /// </summary>
        private string StretchSkyString(string sky)
        {
            string stretchedSky = string.Empty;
            if (sky.Length > 1)
            {
                string[] splitSky = sky.Split(' ');
                int skyBefore = -500;
                string skyTypeBefore = string.Empty;
                for (int i = 0; i < splitSky.Count(); i++)
                {
                    Match mtch = Regex.Match(splitSky[i], @"(\d)(\w\w)(\d\d\d)");
                    if (mtch.Success)
                    {
                        string skyTypeCurrent = mtch.Groups[2].Value;
                        int skyCurrent = Convert.ToInt32(mtch.Groups[3].Value);

                        if ((skyCurrent - skyBefore) < 26 && skyTypeBefore == "ST")
                        {
                            // Example: "8ST040 5CU050" has a gap of 10 after an ST layer, so the
                            // CU layer rises by 16 to "5CU066".
                            int stretchSkyCurrent = 26 - (skyCurrent - skyBefore);
                            skyCurrent = Convert.ToInt32(mtch.Groups[3].Value) + stretchSkyCurrent;
                            splitSky[i] = Regex.Replace(splitSky[i], mtch.Groups[3].Value, string.Format("{0:000}", skyCurrent));
                        }
                        else if ((skyCurrent - skyBefore) <= 0)
                        {
                            int stretchSkyCurrent = 10 - (skyCurrent - skyBefore);
                            skyCurrent = Convert.ToInt32(mtch.Groups[3].Value) + stretchSkyCurrent;
                            splitSky[i] = Regex.Replace(splitSky[i], mtch.Groups[3].Value, string.Format("{0:000}", skyCurrent));
                        }

                        skyTypeBefore = skyTypeCurrent;
                        skyBefore = skyCurrent;
                    }
                }

                for (int i = 0; i < splitSky.Count(); i++)
                {
                    stretchedSky += splitSky[i] + " ";
                }
            }

            return stretchedSky.Trim();
        }

        /// <summary>
        /// Walks levels upward and limits how fast direction and speed may change: 12° and 6 kt for
        /// each full 10 levels of height gap. Integer division means gaps under 10 allow no change
        /// at all. Each limited value becomes the base for the next level, so the limits compound,
        /// while temperature is copied unchanged. Example: 20 kt at 30 followed by 40 kt at 60
        /// allows 3 × 6 = 18, giving 38.
        /// </summary>
        private List<int[]> LimitWindsAloftTransitions(List<int[]> windsaloft)
        {
            List<int[]> windsaloftCorr = new List<int[]>();
            int windsaloftStep = 12;
            int windsaloftSpeedStep = 6;
            windsaloftCorr.Add(windsaloft[0]);
            int windsaloftBeforeHeight = windsaloft[0][0];
            int windsaloftBeforeDir = windsaloft[0][2];
            int windsaloftBeforeSpeed = windsaloft[0][3];
            for (int i = 1; i < windsaloft.Count(); i++)
            {
                int windsaloftCurrentHeight = windsaloft[i][0];
                int windsaloftCurrentDir = windsaloft[i][2];
                int windsaloftCurrentSpeed = windsaloft[i][3];
                int windsaloftTransitionDir = windsaloftCurrentDir;
                int windsaloftTransitionSpeed = windsaloftCurrentSpeed;
                int windsaloftTransitionTemp = windsaloft[i][1];

                if (GeoClass.BearingDiffAbs(windsaloftCurrentDir, windsaloftBeforeDir) > ((windsaloftCurrentHeight - windsaloftBeforeHeight) / 10 * windsaloftStep))
                {
                    // The turn starts from the previous direction and moves by the allowed amount,
                    // subtracting when GeoClass.BearingDiff reports more than 180 and adding
                    // otherwise.
                    windsaloftTransitionDir = GeoClass.BearingDiff(windsaloftCurrentDir, windsaloftBeforeDir) > 180 ? GeoClass.BearingSub(windsaloftBeforeDir, (windsaloftCurrentHeight - windsaloftBeforeHeight) / 10 * windsaloftStep) : GeoClass.BearingAdd(windsaloftBeforeDir, (windsaloftCurrentHeight - windsaloftBeforeHeight) / 10 * windsaloftStep);
                }

                if (windsaloftCurrentSpeed >= windsaloftBeforeSpeed && windsaloftCurrentSpeed - windsaloftBeforeSpeed > (windsaloftCurrentHeight - windsaloftBeforeHeight) / 10 * windsaloftSpeedStep)
                {
                    windsaloftTransitionSpeed = windsaloftBeforeSpeed + ((windsaloftCurrentHeight - windsaloftBeforeHeight) / 10 * windsaloftSpeedStep);
                }
                else if (windsaloftCurrentSpeed < windsaloftBeforeSpeed && windsaloftBeforeSpeed - windsaloftCurrentSpeed > (windsaloftCurrentHeight - windsaloftBeforeHeight) / 10 * windsaloftSpeedStep)
                {
                    // A decreasing speed is limited the same way but never drops below 0.
                    windsaloftTransitionSpeed = Math.Max(0, windsaloftBeforeSpeed - ((windsaloftCurrentHeight - windsaloftBeforeHeight) / 10 * windsaloftSpeedStep));
                }

                windsaloftCorr.Add(new int[] { windsaloftCurrentHeight, windsaloftTransitionTemp, windsaloftTransitionDir, windsaloftTransitionSpeed });
                windsaloftBeforeHeight = windsaloftCurrentHeight;
                windsaloftBeforeDir = windsaloftTransitionDir;
                windsaloftBeforeSpeed = windsaloftTransitionSpeed;
            }

            return windsaloftCorr;
        }

        /// <summary>
        /// Resamples a row's winds aloft onto the simulated levels, one {level, temp, dir, speed}
        /// entry per level. The source is the GRIB list, or the calculated list when the GRIB list
        /// is empty. Every simulated level must fall between the lowest and highest source level
        /// after the extrapolation below; otherwise a missing bracket array makes the indexing
        /// throw.
        /// </summary>
        private List<int[]> CreateWindsAloftExt(WxStruct wxRow)
        {
            List<int[]> wxOutput = new List<int[]>();
            List<int[]> wxSelect = wxRow.winds_aloft_grib.Count == 0 ? wxRow.winds_aloft_calc : wxRow.winds_aloft_grib;

            // Extrapolate the lowest level down to 1000ft
            if (wxSelect[0][0] > 20)
            {
                // Extrapolates temperature linearly from the two lowest levels, so 10° at 25 and
                // 7° at 40 give 13° at 10. This writes into the int[] held by the row's own aloft
                // list, so the source data changes as well.
                wxSelect[0][1] = Convert.ToInt32((double)(10 - wxSelect[0][0]) * (wxSelect[0][1] - wxSelect[1][1]) / (wxSelect[0][0] - wxSelect[1][0])) + wxSelect[0][1];
                wxSelect[0][0] = 10;
            }

            int i = 0;
            while (i < _aloftlevelsSimu.Count())
            {
                int artemp;
                int ardir;
                int arspeed;
                // A simulated level present in the source is copied as it is. Any other level is
                // interpolated linearly between the last lower and the first higher source level,
                // which assumes the source is ordered by increasing height.
                if (wxSelect.Exists(n => n[0] == _aloftlevelsSimu[i]))
                {
                    int[] levelarr = wxSelect.Find(n => n[0] == _aloftlevelsSimu[i]);
                    artemp = levelarr[1];
                    ardir = levelarr[2];
                    arspeed = levelarr[3];
                }
                else
                {
                    int[] belowarr = wxSelect.FindLast(n => n[0] < _aloftlevelsSimu[i]);
                    int[] abovearr = wxSelect.Find(n => n[0] > _aloftlevelsSimu[i]);
                    // Example: {10, 15°, 200°, 10 kt} below and {30, 11°, 240°, 20 kt} above give,
                    // at level 20, a speed of 15 and a temperature of 13.
                    arspeed = (int)Math.Round((double)(abovearr[3] - belowarr[3]) / (abovearr[0] - belowarr[0]) * (_aloftlevelsSimu[i] - belowarr[0]) + belowarr[3]);
                    artemp = (int)Math.Round((double)(abovearr[1] - belowarr[1]) / (abovearr[0] - belowarr[0]) * (_aloftlevelsSimu[i] - belowarr[0]) + belowarr[1]);
                    // Direction is interpolated by turning from the lower bearing toward the upper
                    // one. It adds when GeoClass.BearingDiff reports 180 or less and otherwise
                    // subtracts the complementary angle. With a difference of 40 in the example
                    // above it gives 200 + round(10/20 × 40) = 220.
                    if (GeoClass.BearingDiff(abovearr[2], belowarr[2]) <= 180)
                    {
                        int transitionalarr_dir = GeoClass.BearingDiff(abovearr[2], belowarr[2]);
                        ardir = GeoClass.BearingAdd(belowarr[2], (int)Math.Round((double)(_aloftlevelsSimu[i] - belowarr[0]) / (abovearr[0] - belowarr[0]) * transitionalarr_dir));
                    }
                    else
                    {
                        int transitionalarr_dir = 360 - GeoClass.BearingDiff(abovearr[2], belowarr[2]);
                        ardir = GeoClass.BearingSub(belowarr[2], (int)Math.Round((double)(_aloftlevelsSimu[i] - belowarr[0]) / (abovearr[0] - belowarr[0]) * transitionalarr_dir));
                    }
                }

                wxOutput.Add(new int[] { _aloftlevelsSimu[i], artemp, ardir, arspeed });
                i++;
            }

            return wxOutput;
        }

        /// <summary>
        /// Returns the sky condition of row 0 unless rows 1 and 2 both report heavier cover, in
        /// which case row 1 is used. An OVC report in row 0 is always kept. Example: "SCT030",
        /// "BKN040" and "OVC050" return "BKN040". At least three rows are required when row 0 has
        /// BKN, SCT or FEW.
        /// </summary>
        public string ChooseSkyCondition(List<WxStruct> wxData)
        {
            int t = 0;

            if (wxData[0].sky_condition.Contains("OVC"))
            {
                t = 0;
            }
            else if (wxData[0].sky_condition.Contains("BKN"))
            {
                string[] sky_condition = new[]
                {
                    "OVC",
                };
                if (sky_condition.Any(wxData[1].sky_condition.Contains) && sky_condition.Any(wxData[2].sky_condition.Contains))
                {
                    t = 1;
                }
            }
            else if (wxData[0].sky_condition.Contains("SCT"))
            {
                string[] sky_condition = new[]
                {
                    "OVC",
                    "BKN",
                };
                if (sky_condition.Any(wxData[1].sky_condition.Contains) && sky_condition.Any(wxData[2].sky_condition.Contains))
                {
                    t = 1;
                }
            }
            else if (wxData[0].sky_condition.Contains("FEW"))
            {
                string[] sky_condition = new[]
                {
                    "OVC",
                    "BKN",
                    "SCT",
                };

                if (sky_condition.Any(wxData[1].sky_condition.Contains) && sky_condition.Any(wxData[2].sky_condition.Contains))
                {
                    t = 1;
                }
            }

            return wxData[t].sky_condition;
        }

        /// <summary>
        /// Combines the given rows' winds aloft level by level into one list on the simulated
        /// levels. Winds are averaged as vectors, with the north component cos(dir) × speed and the
        /// east component sin(dir) × speed, weighted and divided by sum_weights. Temperature is
        /// averaged the same way. weights[i] must belong to wxData[i], and every row needs a full
        /// winds_aloft_simu list.
        /// </summary>
        public List<int[]> InterpolateWindsAloft(List<WxStruct> wxData, WeightingStruct weighting, List<double> weights, double scalesurf, double scalealoft)
        {
            List<int[]> outputarr = new List<int[]>();
            for (int k = 0; k < _aloftlevelsSimu.Count(); k++)
            {
                double yvelU = 0;
                double xvelU = 0;
                double temp = 0;
                for (int i = 0; i < wxData.Count; i++)
                {
                    List<int[]> windsaloftData = wxData[i].winds_aloft_simu;
                    yvelU = yvelU + (weights[i] * (Math.Cos(GeoClass.ToRad(windsaloftData[k][2])) * windsaloftData[k][3]));
                    xvelU = xvelU + (weights[i] * (Math.Sin(GeoClass.ToRad(windsaloftData[k][2])) * windsaloftData[k][3]));
                    temp = temp + (weights[i] * windsaloftData[k][1]);
                }

                double xvel = xvelU / weighting.sum_weights;
                double yvel = yvelU / weighting.sum_weights;
                // Level 0 is scaled by scalesurf and all other levels by scalealoft.
                double windmult = k == 0 ? scalesurf : scalealoft;
                double vel = Math.Sqrt((xvel * xvel) + (yvel * yvel)) * windmult;
                double dir = 0;
                // Converts the averaged vector back into a bearing quadrant by quadrant. Example:
                // equal weights on 090° at 10 kt and 180° at 10 kt give x = 5 and y = −5, hence
                // 180 − 45 = 135° at about 7 kt. Averaging as vectors lowers the speed when
                // directions differ. A zero vector gives 0°.
                if (xvel == 0 && yvel >= 0)
                {
                    dir = 0;
                }
                else if (xvel == 0 && yvel < 0)
                {
                    dir = 180;
                }
                else if (yvel == 0 && xvel >= 0)
                {
                    dir = 90;
                }
                else if (yvel == 0 && xvel < 0)
                {
                    dir = 270;
                }
                else if (xvel > 0 && yvel > 0)
                {
                    dir = GeoClass.ToDeg(Math.Atan(Math.Abs(xvel) / Math.Abs(yvel)));
                }
                else if (xvel > 0 && yvel < 0)
                {
                    dir = 180 - GeoClass.ToDeg(Math.Atan(Math.Abs(xvel) / Math.Abs(yvel)));
                }
                else if (xvel < 0 && yvel < 0)
                {
                    dir = 180 + GeoClass.ToDeg(Math.Atan(Math.Abs(xvel) / Math.Abs(yvel)));
                }
                else if (xvel < 0 && yvel > 0)
                {
                    dir = 360 - GeoClass.ToDeg(Math.Atan(Math.Abs(xvel) / Math.Abs(yvel)));
                }

                double artemp = temp / weighting.sum_weights;

                outputarr.Add(new int[] { _aloftlevelsSimu[k], (int)Math.Round(artemp), (int)Math.Round(dir), (int)Math.Round(vel) });
            }

            return outputarr;
        }

        /// <summary>
        /// Searches _wxAll, which holds every parsed METAR station whatever its distance. It
        /// therefore reports stations that exist but are outside the grid.
        /// </summary>
        public bool CheckIfStationExists(string station_id)
        {
            if (_wxAll.Exists(i => i.station_id == station_id))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns up to number rows of wxData nearest to the given position, ordered by distance.
        /// Rows at distance exactly zero are skipped, so a point never finds itself. The results
        /// are struct copies carrying dist_from_ac as their distance to the query point; the rows
        /// in wxData are left unchanged. If an exception occurs, the rows collected so far are
        /// returned.
        /// </summary>
        public List<WxStruct> FetchWxDataNearest(List<WxStruct> wxData, double lat, double lon, int number)
        {
            // Define return table with the specified amount of values
            List<WxStruct> outputData = new List<WxStruct>();
            WxStruct selector = new WxStruct();
            try
            {
                foreach (WxStruct wxRow in wxData)
                {
                    selector = wxRow;
                    selector.dist_from_ac = GeoClass.Dist(lat, lon, wxRow.lat, wxRow.lon);
                    if (selector.dist_from_ac != 0)
                    {
                        outputData.Add(selector);
                    }
                }

                outputData = outputData.OrderBy(o => o.dist_from_ac).ToList();
                if (outputData.Count > number)
                {
                    outputData = outputData.GetRange(0, number);
                }

                return outputData;
            }
            catch
            {
                return outputData;
            }
        }

        /// <summary>
        /// Downloads, if needed, and parses the GRIB file and the METAR file for the area around
        /// the aircraft. It builds the GRIB point rows and the METAR rows, merges them, and
        /// replaces _wxMetar, _wxGrib, _wxNew and _wxAll. Returns false on any exception, and in
        /// that case none of the four lists is replaced. Datetime must be set first, because the
        /// forecast cycle is chosen from it.
        /// </summary>
        public bool FetchWxData(double aclat, double aclon, double radius)
        {
            // CONFIGURATION
            List<WxStruct> wxGribFinal = new List<WxStruct>();
            List<double[]> wxPoints = new List<double[]>();
            string noaaMetarZip = Path.GetTempPath() + "noaa.metar.csv.gz";
            string noaaGfsZip = Path.GetTempPath() + "noaa.gfs.grib2";
            string gfsSource2 = "z.pgrb2.1p00.f";
            string gfsVariables = "&lev_surface=on&lev_mean_sea_level=on&lev_1000_mb=on&lev_100_mb=on&lev_10_m_above_ground=on&lev_150_mb=on&lev_200_mb=on&lev_250_mb=on&lev_2_m_above_ground=on&lev_300_mb=on&lev_350_mb=on&lev_40_mb=on&lev_450_mb=on&lev_50_mb=on&lev_550_mb=on&lev_600_mb=on&lev_650_mb=on&lev_70_mb=on&lev_750_mb=on&lev_800_mb=on&lev_850_mb=on&lev_900_mb=on&lev_950_mb=on&lev_975_mb=on&lev_high_cloud_layer=on&lev_low_cloud_layer=on&lev_middle_cloud_layer=on&var_DPT=on&var_PRMSL=on&var_HGT=on&var_TMP=on&var_UGRD=on&var_VGRD=on&var_VIS=on&var_HCDC=on&var_LCDC=on&var_MCDC=on&var_CAPE=on&var_CIN=on&var_LFTX=on&var_PRATE=on&var_CRAIN=on&var_CSNOW=on";
            string gfsSubRegion;
            // The request box comes from the points at the radius distance due north, east, south
            // and west of the aircraft. Beyond 85° latitude a fixed polar band is requested
            // instead.
            if (aclat >= -85)
            {
                if (aclat <= 85)
                {
                    gfsSubRegion = "&subregion=&toplat=" + ((float)GeoClass.PointAtDistance(new GeoClass.Coord() { lat = aclat, lon = aclon }, GeoClass.ToRad(0), radius).lat).ToString(CultureInfo.InvariantCulture) +
                    "&rightlon=" + ((float)GeoClass.PointAtDistance(new GeoClass.Coord() { lat = aclat, lon = aclon }, GeoClass.ToRad(90), radius).lon).ToString(CultureInfo.InvariantCulture) +
                    "&bottomlat=" + ((float)GeoClass.PointAtDistance(new GeoClass.Coord() { lat = aclat, lon = aclon }, GeoClass.ToRad(180), radius).lat).ToString(CultureInfo.InvariantCulture) +
                    "&leftlon=" + ((float)GeoClass.PointAtDistance(new GeoClass.Coord() { lat = aclat, lon = aclon }, GeoClass.ToRad(270), radius).lon).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    gfsSubRegion = "&subregion=&toplat=90&rightlon=360&bottomlat=80&leftlon=0";
                }
            }
            else
            {
                gfsSubRegion = "&subregion=&toplat=-80&rightlon=360&bottomlat=-90&leftlon=0";
            }

            string gfsDir = "&dir=/gfs.";
            string gribDay = string.Empty;
            string gribDatetimeHour = string.Empty;
            string gribTime = string.Empty;
            DateTime gribDatetime;

            DateTime currentTime = DateTime.UtcNow;
            // For a time within the last hour, the cycle is chosen six hours back when fewer than
            // four hours have passed since a six-hour boundary. The forecast hour is the elapsed
            // time rounded down to three hours. Examples: hour 14 gives cycle "06" with forecast
            // "006"; hour 17 gives cycle "12" with forecast "003".
            if (currentTime.Subtract(_datetime).TotalMinutes <= 60)
            {
                int gribDatetimeSum;
                if (_datetime.Hour - ((_datetime.Hour / 6) * 6) < 4)
                {
                    gribDatetime = _datetime.AddHours(-6);
                    gribDatetimeSum = 6;
                }
                else
                {
                    gribDatetime = _datetime;
                    gribDatetimeSum = 0;
                }

                gribDay = gribDatetime.Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                gribDatetimeHour = ((gribDatetime.Hour / 6) * 6).ToString().PadLeft(2, '0');
                gribTime = ((gribDatetimeSum + (_datetime.Hour / 3 * 3)) - ((_datetime.Hour / 6) * 6)).ToString().PadLeft(3, '0');
            }
            else
            {
                // Older times use the most recent cycle at least six hours earlier and always take
                // forecast "006". For example, hours 0–5 use the "18" cycle of the previous day.
                if (int.Parse(_datetimeHour) >= 18)
                {
                    gribDatetimeHour = "12";
                    gribDay = _datetimeStamp;
                }
                else if (int.Parse(_datetimeHour) >= 12)
                {
                    gribDatetimeHour = "06";
                    gribDay = _datetimeStamp;
                }
                else if (int.Parse(_datetimeHour) >= 6)
                {
                    gribDatetimeHour = "00";
                    gribDay = _datetimeStamp;
                }
                else
                {
                    gribDatetimeHour = "18";
                    DateTime previousDay = _datetime.AddDays(-1);
                    gribDay = previousDay.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                }

                DateTime todaydt = DateTime.UtcNow;
                // A time more than nine days in the past is replaced by the day nine days before
                // now, keeping the chosen cycle hour.
                if (todaydt.Subtract(_datetime).TotalDays > 9)
                {
                    todaydt = todaydt.AddDays(-9);
                    gribDay = todaydt.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                }

                gribTime = "006";
            }

            try
            {
                // FETCH GRIB
                if (gribLatestTime == default || (gribDay + gribDatetimeHour + gribTime) != gribLatestTime || gribSubRegion != gfsSubRegion)
                {
                    using (WebClient gribDownload = new WebClient())
                    {
                        gribDownload.DownloadFile(_gfsSource + gribDatetimeHour + gfsSource2 + gribTime + gfsVariables + gfsSubRegion + gfsDir + gribDay + "/" + gribDatetimeHour + "/atmos", noaaGfsZip);
                    }

                    gribLatestTime = gribDay + gribDatetimeHour + gribTime;
                    gribSubRegion = gfsSubRegion;
                }

                FileStream stream = new FileStream(noaaGfsZip, FileMode.Open, FileAccess.Read);
                Grib2Input g2Input = new Grib2Input(stream);
                g2Input.scan(false, false);
                Grib2Data g2Data = new Grib2Data(stream);
                bool pointsListed = false;
                int recordColumn = 3;
                // Each discipline-0 record adds one column per kept point. The first such record
                // creates one row per grid point within the radius, holding its index + 1,
                // latitude and longitude. Each record then fills the next column starting at 3.
                // pointIndex counts kept points in scan order, so every record must cover the same
                // grid for the columns to line up.
                foreach (Grib2Record g2Rec in g2Input.Records)
                {
                    float[] data = g2Data.getData(g2Rec.getGdsOffset(), g2Rec.getPdsOffset());

                    int dataIndex = 0;
                    int pointIndex = 0;
                    // When the grid crosses 180 (Lo1 below 180, Lo2 at or above it), Lo2 is kept
                    // unwrapped so the scan can run past 180, and each scanned value is wrapped
                    // into −180..180 through lon2. Otherwise both ends are wrapped the same way;
                    // for example, 350 wraps to −10.
                    double lastLon = (g2Rec.GDS.Lo2 >= 180 && g2Rec.GDS.Lo1 < 180) ? g2Rec.GDS.Lo2 : (((g2Rec.GDS.Lo2 + 180) % 360) - 180);
                    if (g2Rec.Is.Discipline == 0)
                    {
                        for (double lat = g2Rec.GDS.La1; lat <= g2Rec.GDS.La2; lat += g2Rec.GDS.Dy)
                        {
                            double lon = ((g2Rec.GDS.Lo1 + 180) % 360) - 180;
                            while (lon <= lastLon)
                            {
                                double lon2 = (g2Rec.GDS.Lo2 >= 180 && g2Rec.GDS.Lo1 < 180) ? (((lon + 180) % 360) - 180) : lon;
                                if (GeoClass.Dist(aclat, aclon, lat, lon2) <= radius)
                                {
                                    if (!pointsListed)
                                    {
                                        // The row size is the record count plus three, which
                                        // covers all records even though non-zero-discipline
                                        // records add no column.
                                        double[] newPoint = new double[g2Input.Records.Count + recordColumn];
                                        newPoint[0] = dataIndex + 1;
                                        newPoint[1] = lat;
                                        newPoint[2] = lon2;
                                        wxPoints.Add(newPoint);
                                    }

                                    wxPoints[pointIndex][recordColumn] = data[dataIndex];
                                    pointIndex++;
                                }

                                dataIndex++;
                                lon += g2Rec.GDS.Dx;
                            }
                        }

                        pointsListed = true;
                        recordColumn++;
                    }
                }

                stream.Close();
                // The time written into each row is the cycle time plus the forecast hours.
                DateTime gribValidTime = DateTime.ParseExact(gribDay + gribDatetimeHour, "yyyyMMddHH", CultureInfo.InvariantCulture);
                gribValidTime = gribValidTime.AddHours(Convert.ToDouble(gribTime));
                string gribRawTime = gribValidTime.ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture);
                WxStruct[] wxGribCs = new WxStruct[wxPoints.Count];

                // Rows are built in parallel over index ranges. Each index writes only its own
                // array slot, so the order matches wxPoints.
                Parallel.ForEach(Partitioner.Create(0, wxGribCs.Length), range =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                        {
                            // The column indices are fixed by the requested variable list and
                            // differ when gribTime is "000". Ids are the grid index + 1
                            // zero-padded to five characters, so 42 gives "00042". Wind direction
                            // is atan2(u, v) in degrees plus 180, so u = 5 and v = 0 give 270.
                            // Speed converts m/s to knots, so 5 m/s gives 10 kt. Visibility above
                            // 24133 becomes the cap; otherwise it is converted from metres to
                            // miles and capped.
                            WxStruct wxRow = new WxStruct()
                            {
                                station_id = wxPoints[i][0].ToString().PadLeft(5, '0'),
                                raw_time = gribRawTime,
                                lat = (float)wxPoints[i][1],
                                lon = (float)wxPoints[i][2],
                                temp_c = Convert.ToInt32(wxPoints[i][87] - 273.15),
                                dewpoint_c = Convert.ToInt32(wxPoints[i][88] - 273.15),
                                wind_dir_degrees = Convert.ToInt32((Math.Atan2(wxPoints[i][89], wxPoints[i][90]) * 57.29577951308232) + 180),
                                wind_speed_kt = Convert.ToInt32(Math.Sqrt((wxPoints[i][89] * wxPoints[i][89]) + (wxPoints[i][90] * wxPoints[i][90])) * 1.943844),
                                wind_gusts = 0,
                                wind_variance = 0,
                                wind_vrb = false,
                                visibility_statute_mi = (int)wxPoints[i][4] > 24133 ? _maxSurfaceVis : Math.Min((float)(wxPoints[i][4] * 0.000621371), _maxSurfaceVis),
                                altim_in_hg = (float)Math.Round(wxPoints[i][3] * 0.0002953, 2),
                                elevation_m = Convert.ToInt32(wxPoints[i][85]),
                                dist_from_ac = 0,
                                humidity = WxClass.Humidity(wxPoints[i][87] - 273.15, wxPoints[i][88] - 273.15),
                                wx_string = ((int)wxPoints[i][gribTime == "000" ? 95 : 98] < (int)TsGeneralThreshold ? string.Empty : (int)wxPoints[i][gribTime == "000" ? 96 : 99] > -15 ? "TS" : string.Empty) + ((int)wxPoints[i][gribTime == "000" ? 93 : 96] == 1 ? "RA" : string.Empty) + ((int)wxPoints[i][gribTime == "000" ? 92 : 95] == 1 ? "SN" : string.Empty),
                            };

                            // Precipitation intensity comes from one more column: below 0.000694
                            // the weather is prefixed with "-", and at 0.002 or above with "+".
                            if (wxRow.wx_string.Contains("RA") || wxRow.wx_string.Contains("SN"))
                            {
                                if (wxPoints[i][gribTime == "000" ? 91 : 92] < 0.000694)
                                {
                                    wxRow.wx_string = "-" + wxRow.wx_string;
                                }
                                else if (wxPoints[i][gribTime == "000" ? 91 : 92] >= 0.002)
                                {
                                    wxRow.wx_string = "+" + wxRow.wx_string;
                                }
                            }

                            wxRow.winds_aloft_grib = new List<int[]>();
                            // Steps n1 from 81 down to 5 in fours, giving 20 groups. Each entry is
                            // {height in hundreds of feet, temperature in °C, direction, speed in
                            // kt}. Later code treats the list as ordered by increasing height.
                            for (int n1 = 81; n1 >= 5; n1 = n1 - 4)
                            {
                                // HEIGHT, TEMP, DIR, SPEED
                                if (n1 == 81)
                                {
                                    // For n1 = 81 the height comes from column n1+3 and the
                                    // temperature from n1, with the wind in n1+1 and n1+2. For the
                                    // other groups the height is in n1, the temperature in n1+1
                                    // and the wind in n1+2 and n1+3.
                                    wxRow.winds_aloft_grib.Add(new int[] { Convert.ToInt32(wxPoints[i][n1 + 3] * 0.0328084), Convert.ToInt32(wxPoints[i][n1] - 273.15), Convert.ToInt32(Math.Atan2(wxPoints[i][n1 + 1], wxPoints[i][n1 + 2]) * 57.29577951308232 + 180), Convert.ToInt32(Math.Sqrt((wxPoints[i][n1 + 1] * wxPoints[i][n1 + 1]) + (wxPoints[i][n1 + 2] * wxPoints[i][n1 + 2])) * 1.943844) });
                                }
                                else
                                {
                                    wxRow.winds_aloft_grib.Add(new int[] { Convert.ToInt32(wxPoints[i][n1] * 0.0328084), Convert.ToInt32(wxPoints[i][n1 + 1] - 273.15), Convert.ToInt32((Math.Atan2(wxPoints[i][n1 + 2], wxPoints[i][n1 + 3]) * 57.29577951308232) + 180), Convert.ToInt32(Math.Sqrt((wxPoints[i][n1 + 2] * wxPoints[i][n1 + 2]) + (wxPoints[i][n1 + 3] * wxPoints[i][n1 + 3])) * 1.943844) });
                                }
                            }

                            // Must follow the aloft list above, because both CreateWindsAloftExt
                            // and GetAloftLvl read winds_aloft_grib.
                            wxRow.winds_aloft_simu = CreateWindsAloftExt(wxRow);
                            // Two letters plus a three-digit level, such as "ST045". It gives CU
                            // when one more column is negative and ST otherwise. The level is the
                            // height above ground where the temperature reaches −10 °C.
                            wxRow.cloud_ttlvl = ((wxPoints[i][gribTime == "000" ? 94 : 97] < 0) ? "CU" : "ST") + GetAloftLvl(wxRow, -10).ToString().PadLeft(3, '0');
                            wxRow.sky_condition = string.Empty;
                            // Three cover columns are each mapped with the bands >90 OVC, >60 BKN,
                            // >30 SCT and >0 FEW. Their bases are the heights where the
                            // temperature falls to the dewpoint, to 0 °C and to −40 °C. When TS is
                            // present, the first two layers are tagged CB.
                            if ((int)wxPoints[i][gribTime == "000" ? 97 : 101] > 90)
                            {
                                wxRow.sky_condition += "OVC";
                            }
                            else if ((int)wxPoints[i][gribTime == "000" ? 97 : 101] > 60)
                            {
                                wxRow.sky_condition += "BKN";
                            }
                            else if ((int)wxPoints[i][gribTime == "000" ? 97 : 101] > 30)
                            {
                                wxRow.sky_condition += "SCT";
                            }
                            else if ((int)wxPoints[i][gribTime == "000" ? 97 : 101] > 0)
                            {
                                wxRow.sky_condition += "FEW";
                            }

                            if ((int)wxPoints[i][gribTime == "000" ? 97 : 101] > 0)
                            {
                                wxRow.sky_condition = wxRow.sky_condition + GetAloftLvl(wxRow, wxRow.dewpoint_c).ToString().PadLeft(3, '0') + (wxRow.wx_string.Contains("TS") ? "CB " : " ");
                            }

                            if ((int)wxPoints[i][gribTime == "000" ? 98 : 103] > 90)
                            {
                                wxRow.sky_condition += "OVC";
                            }
                            else if ((int)wxPoints[i][gribTime == "000" ? 98 : 103] > 60)
                            {
                                wxRow.sky_condition += "BKN";
                            }
                            else if ((int)wxPoints[i][gribTime == "000" ? 98 : 103] > 30)
                            {
                                wxRow.sky_condition += "SCT";
                            }
                            else if ((int)wxPoints[i][gribTime == "000" ? 98 : 103] > 0)
                            {
                                wxRow.sky_condition += "FEW";
                            }

                            if ((int)wxPoints[i][gribTime == "000" ? 98 : 103] > 0)
                            {
                                wxRow.sky_condition = wxRow.sky_condition + GetAloftLvl(wxRow, 0).ToString().PadLeft(3, '0') + (wxRow.wx_string.Contains("TS") ? "CB " : " ");
                            }

                            // When neither of the first two layers exists, TS is removed from the
                            // weather, so thunder is reported only under such cloud.
                            if (wxRow.sky_condition == string.Empty)
                            {
                                wxRow.wx_string = wxRow.wx_string.Replace("TS", string.Empty);
                            }

                            if ((int)wxPoints[i][gribTime == "000" ? 99 : 105] > 90)
                            {
                                wxRow.sky_condition += "OVC";
                            }
                            else if ((int)wxPoints[i][gribTime == "000" ? 99 : 105] > 60)
                            {
                                wxRow.sky_condition += "BKN";
                            }
                            else if ((int)wxPoints[i][gribTime == "000" ? 99 : 105] > 30)
                            {
                                wxRow.sky_condition += "SCT";
                            }
                            else if ((int)wxPoints[i][gribTime == "000" ? 99 : 105] > 0)
                            {
                                wxRow.sky_condition += "FEW";
                            }

                            if ((int)wxPoints[i][gribTime == "000" ? 99 : 105] > 0)
                            {
                                wxRow.sky_condition += GetAloftLvl(wxRow, -40).ToString().PadLeft(3, '0');
                            }

                            wxRow.sky_condition = wxRow.sky_condition.Trim();
                            // Drops leading layers that do not lie below the next one. For
                            // example, "BKN045 SCT030 FEW250" loses BKN045 because 045 ≥ 030 and
                            // then stops, since 030 < 250.
                            while (wxRow.sky_condition.Contains(" ") && int.Parse(wxRow.sky_condition.Substring(3, 3)) >= int.Parse(wxRow.sky_condition.Substring(wxRow.sky_condition.IndexOf(' ') + 4, 3)))
                            {
                                wxRow.sky_condition = wxRow.sky_condition.Remove(0, wxRow.sky_condition.IndexOf(' ') + 1);
                            }

                            // The synthetic report keeps the CB tags, and WxGridSky reads them
                            // from raw_text. The tags are then removed from sky_condition on the
                            // next line.
                            wxRow.raw_text = wxRow.station_id + " " + DateTime.UtcNow.ToString("ddHHmmZ") + " " + string.Format("{0:000}", wxRow.wind_dir_degrees) + string.Format("{0:00}", wxRow.wind_speed_kt) + "KT " + Math.Round(wxRow.visibility_statute_mi) + "SM " + (wxRow.wx_string == string.Empty ? string.Empty : wxRow.wx_string + " ") + (wxRow.sky_condition == string.Empty ? string.Empty : wxRow.sky_condition + " ") + string.Format("{0:00}", wxRow.temp_c) + "/" + string.Format("{0:00}", wxRow.dewpoint_c) + " A" + wxRow.altim_in_hg.ToString().Replace(".", string.Empty);
                            wxRow.sky_condition = wxRow.sky_condition.Replace("CB", string.Empty);

                            wxGribCs[i] = wxRow;
                        }
                });

                wxGribFinal = wxGribCs.ToList();

                // FETCH METAR
                if (metarLatestTime == default || _datetime.Subtract(DateTime.ParseExact(metarLatestTime, "yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture)).TotalMinutes > 15)
                {
                    using (WebClient metarEDownload = new WebClient())
                    {
                        metarEDownload.DownloadFile(_metarESource, noaaMetarZip);
                    }

                    metarLatestTime = _datetime.ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture);
                }

                StreamReader zippedStreamDecompressed = new StreamReader(new GZipStream(File.OpenRead(noaaMetarZip), CompressionMode.Decompress));
                string[] metarLines = zippedStreamDecompressed.ReadToEnd().Split('\n');
                zippedStreamDecompressed.Close();

                ConcurrentQueue<WxStruct> concurrentMetarRows = new ConcurrentQueue<WxStruct>();
                ConcurrentQueue<WxStruct> concurrentAllRows = new ConcurrentQueue<WxStruct>();

                // Lines are parsed in parallel into concurrent queues, so row order is not
                // preserved. Any line that fails to parse, header lines included, is dropped by
                // the empty catch.
                Parallel.ForEach(Partitioner.Create(0, metarLines.Length), range =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                        {
                            WxStruct wxRow = new WxStruct();
                            string[] metarFields = metarLines[i].Split(',');
                            try
                            {
                                wxRow.station_id = metarFields[1];
                                wxRow.raw_text = metarFields[0];
                                wxRow.raw_time = metarFields[2];
                                wxRow.lat = (float)double.Parse(metarFields[3], CultureInfo.InvariantCulture);
                                wxRow.lon = (float)double.Parse(metarFields[4], CultureInfo.InvariantCulture);
                                // The row is enqueued into the all-stations queue before the
                                // remaining fields are filled. As a struct copy, each _wxAll row
                                // carries only id, text, time and position.
                                concurrentAllRows.Enqueue(wxRow);

                                if (GeoClass.Dist(aclat, aclon, wxRow.lat, wxRow.lon) <= radius)
                                {
                                    wxRow.temp_c = Convert.ToInt32(double.Parse(metarFields[5], CultureInfo.InvariantCulture));
                                    wxRow.dewpoint_c = Convert.ToInt32(double.Parse(metarFields[6], CultureInfo.InvariantCulture));
                                    // A VRB wind gets direction 0 here; FetchWxDataVrb later
                                    // replaces it with a neighbour's direction.
                                    wxRow.wind_vrb = metarFields[7] == "VRB";
                                    wxRow.wind_dir_degrees = !wxRow.wind_vrb ? int.Parse(metarFields[7]) : 0;
                                    wxRow.wind_speed_kt = metarFields[8] != string.Empty ? int.Parse(metarFields[8]) : 0;
                                    wxRow.humidity = WxClass.Humidity(double.Parse(metarFields[5], CultureInfo.InvariantCulture), double.Parse(metarFields[6], CultureInfo.InvariantCulture));

                                    // Add variance to metar
                                    Match varsMatch = Regex.Match(wxRow.raw_text, @"\b(\d\d\d)V(\d\d\d)\b");
                                    wxRow.wind_variance = varsMatch.Success ? GeoClass.BearingDiffAbs(int.Parse(varsMatch.Groups[1].Value), int.Parse(varsMatch.Groups[2].Value)) : 0;

                                    wxRow.wind_gusts = metarFields[9] != string.Empty ? int.Parse(metarFields[9]) : 0;
                                    // A value containing "+" means at-or-above and is replaced by
                                    // the surface cap.
                                    wxRow.visibility_statute_mi = metarFields[10].Contains("+") ? _maxSurfaceVis : Math.Min((float)double.Parse(metarFields[10], CultureInfo.InvariantCulture), _maxSurfaceVis);
                                    wxRow.altim_in_hg = (float)double.Parse(metarFields[11], CultureInfo.InvariantCulture);
                                    wxRow.wx_string = metarFields[21];
                                    wxRow.sky_condition = string.Empty;
                                    // Builds layers as cover + base, where the base is padded to
                                    // five digits and cut to three, so "2500" becomes "02500" and
                                    // then "025", giving "BKN025". Layers after the first are
                                    // separated by spaces.
                                    if (metarFields[22] != string.Empty)
                                    {
                                        wxRow.sky_condition = metarFields[22];
                                    }

                                    if (metarFields[23] != string.Empty)
                                    {
                                        wxRow.sky_condition += metarFields[23].PadLeft(5, '0').Substring(0, 3);
                                    }

                                    if (metarFields[24] != string.Empty)
                                    {
                                        wxRow.sky_condition += " " + metarFields[24] + metarFields[25].PadLeft(5, '0').Substring(0, 3);
                                    }

                                    if (metarFields[26] != string.Empty)
                                    {
                                        wxRow.sky_condition += " " + metarFields[26] + metarFields[27].PadLeft(5, '0').Substring(0, 3);
                                    }

                                    if (metarFields[28] != string.Empty)
                                    {
                                        wxRow.sky_condition += " " + metarFields[28] + metarFields[29].PadLeft(5, '0').Substring(0, 3);
                                    }

                                    wxRow.elevation_m = int.Parse(metarFields[43]);
                                    wxRow.dist_from_ac = 0;

                                    // Stations with elevation 9999 are kept out of _wxMetar,
                                    // although they remain in _wxAll.
                                    if (wxRow.elevation_m != 9999)
                                    {
                                        concurrentMetarRows.Enqueue(wxRow);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                });

                List<WxStruct> wxMetar = concurrentMetarRows.ToList();
                List<WxStruct> wxGrib = wxGribFinal;
                // VRB winds must be resolved before merging so that the merged rows carry real
                // directions.
                wxMetar = FetchWxDataVrb(wxMetar);
                List<WxStruct> wxNew = FetchWxDataCombine(wxMetar, wxGrib);

                // Clone airport weather
                wxNew = FetchWxDataCloneRouteMetar(wxNew);
                _wxMetar.Clear();
                _wxGrib.Clear();
                _wxNew.Clear();
                _wxAll.Clear();
                _wxMetar = wxMetar;
                _wxGrib = wxGrib;
                _wxNew = wxNew;
                _wxAll = concurrentAllRows.ToList();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gives each VRB station the direction of the nearest non-VRB station among its eight
        /// nearest neighbours, together with a variance of 270. If all eight are VRB, direction
        /// stays 0 with no variance.
        /// </summary>
        private List<WxStruct> FetchWxDataVrb(List<WxStruct> wxData)
        {
            for (int i = 0; i < wxData.Count; i++)
            {
                WxStruct wxRow = wxData[i];
                if (wxRow.wind_vrb)
                {
                    List<WxStruct> neighborpt = FetchWxDataNearest(wxData, wxRow.lat, wxRow.lon, 8);
                    foreach (WxStruct rowStruct in neighborpt)
                    {
                        if (!rowStruct.wind_vrb)
                        {
                            wxRow.wind_dir_degrees = rowStruct.wind_dir_degrees;
                            wxRow.wind_variance = 270;
                            break;
                        }
                    }
                }

                wxData[i] = wxRow;
            }

            return wxData;
        }

        /// <summary>
        /// For each row, it can attach external winds aloft taken from the same station id or from
        /// the nearest entry in wxAloftGrib. It then always builds synthetic winds aloft from the
        /// surface values and resamples them with CreateWindsAloftExt. The dist values are written
        /// into the caller's wxAloftGrib entries.
        /// </summary>
        private List<WxStruct> FetchWxDataAloft(List<WxStruct> wxData, List<WxAloftStruct> wxAloftGrib)
        {
            for (int i = 0; i < wxData.Count; i++)
            {
                WxStruct wxRow = wxData[i];
                WxAloftStruct wxAloft = new WxAloftStruct();

                wxRow.winds_aloft_grib = new List<int[]>();
                wxRow.winds_aloft_grib_string = string.Empty;
                wxRow.winds_aloft_grib_station_id = string.Empty;

                if (wxRow.winds_aloft_grib_string == string.Empty && wxAloftGrib.Count > 0)
                {
                    if (wxAloftGrib.Exists(j => j.station_id == wxRow.station_id))
                    {
                        wxAloft = wxAloftGrib.Find(j => j.station_id == wxRow.station_id);
                        wxAloft.dist = 0;
                    }
                    else
                    {
                        for (int j = 0; j < wxAloftGrib.Count; j++)
                        {
                            wxAloft = wxAloftGrib[j];
                            wxAloft.dist = GeoClass.Dist(wxAloft.lat, wxAloft.lon, wxRow.lat, wxRow.lon);
                            wxAloftGrib[j] = wxAloft;
                        }

                        wxAloftGrib = wxAloftGrib.OrderBy(o => o.dist).ToList();
                        wxAloft = wxAloftGrib[0];
                    }

                    // External data is used only when it lies within 1000 and was updated no more
                    // than 48 hours before Datetime. Its string format is
                    // "level,temp,dir,speed|…".
                    if (wxAloft.dist < 1000)
                    {
                        if ((_datetime - DateTime.Parse(wxAloft.last_update)).TotalHours <= 48)
                        {
                            string[] arloft = wxAloft.winds_aloft_string.Split('|');
                            List<int[]> arloftGrid = new List<int[]>();
                            for (int k = 0; k < arloft.Count(); k++)
                            {
                                string[] data = arloft[k].Split(',');
                                int[] newData = new int[]
                                {
                                    Convert.ToInt32(data[0]),
                                    Convert.ToInt32(data[1]),
                                    Convert.ToInt32(data[2]),
                                    Convert.ToInt32(data[3]),
                                };

                                arloftGrid.Add(newData);
                            }

                            if (FetchWxDataAloftSanityCheck(wxRow))
                            {
                                wxRow.winds_aloft_grib = arloftGrid;
                                wxRow.winds_aloft_grib_string = wxAloft.winds_aloft_string;
                                wxRow.winds_aloft_grib_station_id = wxAloft.station_id;
                            }
                        }
                    }
                }

                // Create synthetic winds aloft data
                int rowtemp = wxRow.temp_c;
                string rowWinds = string.Empty;
                // Builds one synthetic entry per calculated level. Temperature drops by 10 at
                // index 0, by 6 at indices 1–4 and by 10 at indices 5–8, and is held after that.
                // Speed is the surface speed plus 4 per level and direction stays at the surface
                // direction. Example: 15 °C and 10 kt give 5°/14, −1°/18, −7°/22 and so on, with
                // the temperature held at −59 from index 8.
                for (int aloftindex = 0; aloftindex < _aloftlevelsCalc.Count(); aloftindex++)
                {
                    if (aloftindex == 0)
                    {
                        rowtemp = rowtemp - 10;
                    }
                    else if (aloftindex < 5)
                    {
                        rowtemp = rowtemp - 6;
                    }
                    else if (aloftindex < 9)
                    {
                        rowtemp = rowtemp - 10;
                    }

                    rowWinds = rowWinds + _aloftlevelsCalc[aloftindex].ToString() + "," + rowtemp.ToString() + "," + wxRow.wind_dir_degrees.ToString() + "," + (wxRow.wind_speed_kt + ((aloftindex + 1) * 4)).ToString() + "|";
                }

                // Removes the trailing "|" before the string is parsed back into arrays.
                wxRow.winds_aloft_calc_string = rowWinds.Substring(0, rowWinds.Length - 1);

                string[] arloftCalc = wxRow.winds_aloft_calc_string.Split('|');
                List<int[]> arloftCalcGrid = new List<int[]>();
                for (int arsimindex = 0; arsimindex < arloftCalc.Count(); arsimindex++)
                {
                    string[] data = arloftCalc[arsimindex].Split(',');
                    int[] newData = new int[]
                    {
                        Convert.ToInt32(data[0]),
                        Convert.ToInt32(data[1]),
                        Convert.ToInt32(data[2]),
                        Convert.ToInt32(data[3]),
                    };

                    arloftCalcGrid.Add(newData);
                }

                wxRow.winds_aloft_calc = arloftCalcGrid;

                wxRow.winds_aloft_simu = CreateWindsAloftExt(wxRow);
                wxData[i] = wxRow;
            }

            return wxData;
        }

        /// <summary>
        /// Rejects aloft data when any level is more than 20 °C warmer than the surface
        /// temperature.
        /// </summary>
        private bool FetchWxDataAloftSanityCheck(WxStruct wxRow)
        {
            foreach (int[] item in wxRow.winds_aloft_grib)
            {
                if (item[1] > wxRow.temp_c + 20)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the visibility of ADES and then ADEP to every row within 200 of the airport.
        /// Because ADEP is applied second, rows near both airports end up with ADEP's visibility.
        /// Airports not found in the list are skipped.
        /// </summary>
        private List<WxStruct> FetchWxDataCloneRouteMetar(List<WxStruct> wxData)
        {
            WxStruct wxRow = new WxStruct();
            WxStruct airportRow = new WxStruct();
            string[] importantrows = new string[] { _ades, _adep };

            for (int i = 0; i < 2; i++)
            {
                string airport = importantrows[i];
                if (airport != string.Empty && wxData.Exists(j => j.station_id == airport))
                {
                    airportRow = wxData.Find(j => j.station_id == airport);
                    for (int k = 0; k < wxData.Count; k++)
                    {
                        wxRow = wxData[k];
                        if (GeoClass.Dist(wxRow.lat, wxRow.lon, airportRow.lat, airportRow.lon) < 200)
                        {
                            wxRow.visibility_statute_mi = airportRow.visibility_statute_mi;
                            wxData[k] = wxRow;
                        }
                    }
                }
            }

            return wxData;
        }

        /// <summary>
        /// Adjusts each METAR row using its nearest GRIB point and returns the METAR rows plus
        /// every GRIB point farther than 40 from every METAR station. wxGrib must not be empty,
        /// because index [0] of the nearest list is read.
        /// </summary>
        private List<WxStruct> FetchWxDataCombine(List<WxStruct> wxMetar, List<WxStruct> wxGrib)
        {
            for (int i = 0; i < wxMetar.Count; i++)
            {
                WxStruct metarRow = wxMetar[i];
                WxStruct gribPoint = FetchWxDataNearest(wxGrib, metarRow.lat, metarRow.lon, 1)[0];
                metarRow.winds_aloft_grib_station_id = gribPoint.station_id;

                // Shift the GRIB cloud levels by the elevation difference to the station
                double elevDiff = Convert.ToInt32((gribPoint.elevation_m - metarRow.elevation_m) * 0.0328084);
                string cloudType = gribPoint.cloud_ttlvl.Substring(0, 2);
                int shiftedLvl = Math.Max(0, int.Parse(gribPoint.cloud_ttlvl.Substring(2, 3)) + (int)elevDiff);
                metarRow.cloud_ttlvl = cloudType + shiftedLvl.ToString().PadLeft(3, '0');
                // A report with at least one full layer gets the GRIB top layer appended, shifted,
                // when that layer lies above the GRIB cloud_ttlvl level while the report's own top
                // layer is at or below the station's.
                if (gribPoint.sky_condition != string.Empty && metarRow.sky_condition.Length > 5)
                {
                    if (int.Parse(gribPoint.sky_condition.Substring(gribPoint.sky_condition.LastIndexOf(' ') + 1).Substring(3, 3)) > int.Parse(gribPoint.cloud_ttlvl.Substring(2, 3)) &&
                        int.Parse(metarRow.sky_condition.Substring(metarRow.sky_condition.LastIndexOf(' ') + 1).Substring(3, 3)) <= int.Parse(metarRow.cloud_ttlvl.Substring(2, 3)))
                    {
                        shiftedLvl = Math.Max(0, int.Parse(gribPoint.sky_condition.Substring(gribPoint.sky_condition.Length - 3, 3)) + (int)elevDiff);
                        metarRow.sky_condition += " " + gribPoint.sky_condition.Substring(gribPoint.sky_condition.Length - 6, 3) + shiftedLvl.ToString().PadLeft(3, '0');
                    }
                }
                else if (metarRow.sky_condition.Length < 6)
                {
                    if (metarRow.sky_condition != "SKC" && gribPoint.sky_condition != string.Empty)
                    {
                        int skyPerfect = metarRow.sky_condition == "CLR" ? 120 : 50;

                        metarRow.sky_condition = string.Empty;
                        foreach (string layer in gribPoint.sky_condition.Split(' '))
                        {
                            int layerLvl = int.Parse(layer.Substring(3, 3)) + (int)elevDiff;

                            if (layerLvl >= skyPerfect)
                            {
                                metarRow.sky_condition += " " + layer.Substring(0, 3) + layerLvl.ToString().PadLeft(3, '0');
                            }
                        }

                        metarRow.sky_condition = metarRow.sky_condition.Trim();
                    }
                    else
                    {
                        metarRow.sky_condition = string.Empty;
                    }
                }

                wxMetar[i] = metarRow;
            }

            List<WxStruct> wxNew = new List<WxStruct>(wxMetar);
            for (int i = 0; i < wxGrib.Count; i++)
            {
                List<WxStruct> nearestPt = FetchWxDataNearest(wxMetar, wxGrib[i].lat, wxGrib[i].lon, 1);

                if (nearestPt.Count == 0 || GeoClass.Dist(wxGrib[i].lat, wxGrib[i].lon, nearestPt[0].lat, nearestPt[0].lon) > 40)
                {
                    wxNew.Add(wxGrib[i]);
                }
            }

            return wxNew;
        }

        /// <summary>
        /// Converts tokens such as "BKN030&amp;CB" into coverage digit + type + level. The coverage
        /// is FEW 1, SCT 3, BKN 5, OVC 8. The type is taken from the tag, or from cloud_ttlvl's two
        /// letters when the level is at or below its level, or is CI above it. Tokens that do not
        /// match are copied unchanged. The rest of the token after the tag is kept.
        /// </summary>
        private string TransformSkyStringAndSetCoverage(string sky, string ttlvl, List<WxStruct> wxData)
        {
            string skyoutput = string.Empty;
            string othersky = string.Empty;
            string[] tempsky = sky.Split(' ');
            Hashtable skyCoverageValue = new Hashtable() { { "FEW", 1 }, { "SCT", 3 }, { "BKN", 5 }, { "OVC", 8 } };

            // Combine all sky conditions
            foreach (WxStruct wx in wxData)
            {
                othersky = othersky + wx.sky_condition + " ";
            }

            foreach (string x in tempsky)
            {
                Match m = Regex.Match(x, @"(FEW|SCT|BKN|OVC)(\d\d\d)(&?(\w?\w?)(.*))");
                if (m.Success)
                {
                    string skytype = m.Groups[4].Value == string.Empty ? (Convert.ToInt32(m.Groups[2].Value) <= Convert.ToInt32(ttlvl.Substring(2, 3))) ? ttlvl.Substring(0, 2) : "CI" : m.Groups[4].Value;
                    int coveragevar = (int)skyCoverageValue[m.Groups[1].Value];
                    // With more than one layer, the coverage rises when the neighbours' combined
                    // reports hold enough heavy cover: BKN becomes 7 with more than two BKN/OVC
                    // and 6 with more than one; SCT becomes 4 and FEW becomes 2 with more than two
                    // SCT/BKN/OVC. Example: "BKN030 OVC080" with ttlvl "ST060" and three
                    // neighbouring BKN/OVC gives "7ST030 8CI080".
                    if (tempsky.Count() > 1)
                    {
                        if (m.Groups[1].Value == "BKN" && Regex.Matches(othersky, "(BKN|OVC)").Count > 2)
                        {
                            coveragevar = 7;
                        }
                        else if (m.Groups[1].Value == "BKN" && Regex.Matches(othersky, "(BKN|OVC)").Count > 1)
                        {
                            coveragevar = 6;
                        }
                        else if (m.Groups[1].Value == "SCT" && Regex.Matches(othersky, "(SCT|BKN|OVC)").Count > 2)
                        {
                            coveragevar = 4;
                        }
                        else if (m.Groups[1].Value == "FEW" && Regex.Matches(othersky, "(SCT|BKN|OVC)").Count > 2)
                        {
                            coveragevar = 2;
                        }
                    }

                    skyoutput = skyoutput + " " + coveragevar.ToString() + skytype + m.Groups[2].Value;
                    if (m.Groups[5].Value != string.Empty)
                    {
                        skyoutput += m.Groups[5].Value;
                    }
                }
                else
                {
                    skyoutput = skyoutput + " " + x;
                }

                skyoutput = skyoutput.Trim();
            }

            return skyoutput;
        }

        /// <summary>
        /// Returns the height above the station, in hundreds of feet, where the temperature first
        /// falls to the given value. It returns 0 when the surface is already at or below that
        /// value or the crossing level is not above the station. The level is interpolated linearly
        /// from the level below, or from the surface when there is none. Example: elevation 0, 15
        /// °C, and levels {10, 9°} and {30, −3°} give 25 for 0 °C.
        /// </summary>
        private int GetAloftLvl(WxStruct wxStruct, int temp)
        {
            if (wxStruct.temp_c <= temp)
            {
                return 0;
            }
            else
            {
                int elevFt = Convert.ToInt32(wxStruct.elevation_m * 0.0328084);
                // FindIndex returns −1 when no level is that cold, and then the indexing below
                // throws.
                int level = wxStruct.winds_aloft_grib.FindIndex(w => w[1] <= temp);
                if (wxStruct.winds_aloft_grib[level][0] <= elevFt)
                {
                    return 0;
                }
                else
                {
                    return (level != 0) && ((wxStruct.winds_aloft_grib[level - 1][0] - elevFt) > 2) ? wxStruct.winds_aloft_grib[level][0] - Convert.ToInt32((double)(wxStruct.winds_aloft_grib[level][0] - wxStruct.winds_aloft_grib[level - 1][0]) / (double)(wxStruct.winds_aloft_grib[level][1] - wxStruct.winds_aloft_grib[level - 1][1]) * (wxStruct.winds_aloft_grib[level][1] - temp)) - elevFt :
                        wxStruct.winds_aloft_grib[level][0] - Convert.ToInt32((double)(wxStruct.winds_aloft_grib[level][0] - elevFt) / (double)(wxStruct.winds_aloft_grib[level][1] - wxStruct.temp_c) * (wxStruct.winds_aloft_grib[level][1] - temp)) - elevFt;
                }
            }
        }

        /// <summary>
        /// Weighting totals passed to InterpolateWindsAloft. The interpolation code reads only
        /// sum_weights, and WxGridInterpolate also fills sum_dist.
        /// </summary>
        public struct WeightingStruct
        {
            public double sum_dist;
            public double sum_weights;
            public double num_temp_c;
            public double num_dewpoint_c;
            public double num_humidity;
            public double num_visibility_statute_mi;
            public double num_altim_in_hg;
            public double num_elevation_m;
            public double num_wind_gusts;
            public double num_wind_variance;
        }

        /// <summary>
        /// External winds-aloft record read by FetchWxDataAloft. last_update must parse with
        /// DateTime.Parse, and dist is filled in by that method.
        /// </summary>
        public struct WxAloftStruct
        {
            public string station_id;
            public float lat;
            public float lon;
            public string last_update;
            public string winds_aloft_string;
            public double dist;
        }

        /// <summary>
        /// A fixed grid point built by the constructor, with a four-hex-digit id.
        /// </summary>
        private struct WxGridListStruct
        {
            public string id;
            public float lat;
            public float lon;
        }

        /// <summary>
        /// One weather point, either a METAR station, a GRIB point or a grid point, carried through
        /// every stage. It is a struct, so edits made to a local copy must be written back into the
        /// list.
        /// </summary>
        public struct WxStruct
        {
            /// <summary>
            /// Five-character zero-padded ids mark GRIB points, four-hex-digit ids mark grid points
            /// adopted from GRIB, and shorter ids are treated as METAR stations.
            /// </summary>
            public string station_id;
            public string raw_text;
            public string raw_time;
            public string interpolated_from;
            public float lat;
            public float lon;
            public int temp_c;
            public int dewpoint_c;
            public int humidity;
            public int wind_dir_degrees;
            public int wind_speed_kt;
            public int wind_variance;
            public int wind_variance_calc;
            public string wind_variance_calc_descr;
            public int wind_gusts;
            public int wind_gusts_calc;
            public string wind_gusts_calc_descr;
            public bool wind_vrb;
            public float visibility_statute_mi;
            /// <summary>
            /// Outside-cloud (from) and in-cloud (to) visibility in statute miles, set by WxGridVis
            /// and WxGridVisSmooth.
            /// </summary>
            public double vis_from;
            public double vis_to;
            public string vis_descr;
            public float altim_in_hg;
            public string wx_string;
            public string wx_string_p3d;
            public string sky_condition;
            public string sky_p3d_native;
            public string sky_p3d_smooth;
            public int elevation_m;
            public string winds_aloft_grib_string;
            public string winds_aloft_grib_station_id;
            public string winds_aloft_calc_string;
            /// <summary>
            /// Each entry is {level in hundreds of feet, temperature °C, direction, speed kt}.
            /// winds_aloft_simu has exactly one entry per simulated level.
            /// </summary>
            public List<int[]> winds_aloft_grib;
            public List<int[]> winds_aloft_calc;
            public List<int[]> winds_aloft_simu;
            /// <summary>
            /// The finished weather line produced by WxGridString.
            /// </summary>
            public string p3d;
            public string p3d_turb_descr;
            /// <summary>
            /// Distance to the last query point, set on the copies returned by FetchWxDataNearest.
            /// </summary>
            public double dist_from_ac;
            /// <summary>
            /// Two-letter cloud type plus a three-digit level, such as "CU045". WxGridSky and
            /// TransformSkyStringAndSetCoverage read it by substring, so it must keep this form.
            /// </summary>
            public string cloud_ttlvl;
        }
    }
}
