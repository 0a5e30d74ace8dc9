// Part of the NOAA stand-in: a simple made-up atmosphere at one point, computed from its position
// (not a forecast): sea-level pressure, terrain, a temperature falling 6.5 K/km down to 216.65 K,
// winds turning (veering or backing) and growing with height, and cloud and precipitation fields that vary across a box.
namespace P3DWX.Stubs
{
    using System;

    public class Atmosphere
    {
        private const double Lapse = 0.0065;
        private const double Tropopause = 216.65;
        private const double GasConstant = 287.05;
        private const double Gravity = 9.80665;
        private readonly double _la;
        private readonly double _lo;
        private readonly double _seaLevelTemp;

        public Atmosphere(int lat, int lon)
        {
            _la = lat * Math.PI / 180;
            _lo = lon * Math.PI / 180;
            _seaLevelTemp = 303 - (0.6 * Math.Abs(lat)) + (4 * Math.Sin(_lo * 3));
            Prmsl = 101325 + (1500 * Math.Sin(_la * 3) * Math.Cos(_lo * 2));
            Terrain = Math.Max(0, 900 * Math.Sin(_la * 7) * Math.Cos(_lo * 5));
            Spread = 6 + (6 * Math.Sin((_la * 10) + (_lo * 20)));
            Cell = Math.Sin(_la * 40) * Math.Cos(_lo * 40);
            bool precip = Cell > 0.3;
            Rain = precip && Temperature(Terrain + 2) > 275 ? 1 : 0;
            Snow = precip && Rain == 0 ? 1 : 0;
            PrecipRate = precip ? (Cell - 0.3) * 0.004 : 0;
            Visibility = precip ? 1000 + (24000 * (1 - Cell)) : 24135;
            LowCloud = Percent(50 + (60 * Cell));
            MiddleCloud = Percent(40 + (60 * Math.Sin((_lo * 30) + (_la * 10))));
            HighCloud = Percent(30 + (70 * Math.Cos((_la * 25) - (_lo * 15))));
        }

        public double Prmsl { get; }

        public double Terrain { get; }

        public double Spread { get; }

        // -1..1: above 0.3 it rains or snows, above 0.5 storms can grow
        public double Cell { get; }

        public double Rain { get; }

        public double Snow { get; }

        public double PrecipRate { get; }

        public double Visibility { get; }

        public double LowCloud { get; }

        public double MiddleCloud { get; }

        public double HighCloud { get; }

        // Geopotential height (m) of a pressure level, standard lapse rate below the tropopause, isothermal above
        public double Height(int mb)
        {
            double exponent = GasConstant * Lapse / Gravity;
            double tropopausePa = Prmsl * Math.Pow(Tropopause / _seaLevelTemp, 1 / exponent);
            if (mb * 100 >= tropopausePa)
            {
                return _seaLevelTemp / Lapse * (1 - Math.Pow(mb * 100 / Prmsl, exponent));
            }

            return ((_seaLevelTemp - Tropopause) / Lapse) + (GasConstant * Tropopause / Gravity * Math.Log(tropopausePa / (mb * 100)));
        }

        public double Temperature(double height)
        {
            return Math.Max(Tropopause, _seaLevelTemp - (Lapse * height));
        }

        public double U(double height)
        {
            return -Speed(height) * Math.Sin(Direction(height));
        }

        public double V(double height)
        {
            return -Speed(height) * Math.Cos(Direction(height));
        }

        // The direction the wind blows from, in radians
        private double Direction(double height)
        {
            return (250 + (40 * Math.Sin(_la * 20)) + (30 * Math.Cos(_lo * 15)) + (height / 400 * Math.Cos(_lo * 20))) * Math.PI / 180;
        }

        private double Speed(double height)
        {
            return Math.Min(60, 3 + (4 * Math.Abs(Math.Sin((_lo * 7) + (_la * 5)))) + (height / 400));
        }

        private static double Percent(double value)
        {
            return Math.Round(Math.Min(100, Math.Max(0, value)));
        }
    }
}
