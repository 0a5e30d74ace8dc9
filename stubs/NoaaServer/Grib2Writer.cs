// Part of the NOAA stand-in: writes GRIB2 messages, one field each, discipline 0, grid template 3.0
// (1-degree latitude/longitude, scanned west to east and south to north), product template 4.0,
// data representation template 5.0 (simple packing) and no bitmap.
namespace P3DWX.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    public class Grib2Writer
    {
        private readonly MemoryStream _out = new MemoryStream();
        private readonly DateTime _run;
        private readonly int _forecastHour;
        private readonly List<byte> _grid = new List<byte>();

        public Grib2Writer(DateTime run, int forecastHour, int south, int north, int lo1, int lo2, int ni, int nj)
        {
            _run = run;
            _forecastHour = forecastHour;
            Put(_grid, 72, 4);
            Put(_grid, 3, 1);
            Put(_grid, 0, 1);
            Put(_grid, ni * nj, 4);
            Put(_grid, 0, 2);
            Put(_grid, 0, 2);
            Put(_grid, 6, 1);
            Put(_grid, 0, 15);
            Put(_grid, ni, 4);
            Put(_grid, nj, 4);
            Put(_grid, 0, 4);
            Put(_grid, 0xFFFFFFFF, 4);
            Put(_grid, south * 1000000L, 4);
            Put(_grid, lo1 * 1000000L, 4);
            Put(_grid, 48, 1);
            Put(_grid, north * 1000000L, 4);
            Put(_grid, lo2 * 1000000L, 4);
            Put(_grid, 1000000, 4);
            Put(_grid, 1000000, 4);
            // Scanning mode 0x40 lists rows from south to north; the GFS grids NOAA serves scan
            // north to south, with scanning mode 0.
            Put(_grid, 0x40, 1);
        }

        public void Add(int category, int number, int surfaceType, int surfaceValue, int decimalScale, List<Atmosphere> points, Func<Atmosphere, double> field)
        {
            double[] scaled = points.Select(p => field(p) * Math.Pow(10, decimalScale)).ToArray();
            float reference = (float)Math.Floor(scaled.Min());
            long[] packed = scaled.Select(v => (long)Math.Round(v - reference)).ToArray();
            int bits = 0;
            while ((1L << bits) <= packed.Max())
            {
                bits++;
            }

            List<byte> body = new List<byte>();
            Put(body, 21, 4);
            Put(body, 1, 1);
            Put(body, 7, 2);
            Put(body, 0, 2);
            Put(body, 2, 1);
            Put(body, 1, 1);
            Put(body, 1, 1);
            Put(body, _run.Year, 2);
            Put(body, _run.Month, 1);
            Put(body, _run.Day, 1);
            Put(body, _run.Hour, 1);
            Put(body, 0, 2);
            Put(body, 0, 1);
            Put(body, 1, 1);
            body.AddRange(_grid);

            Put(body, 34, 4);
            Put(body, 4, 1);
            Put(body, 0, 4);
            Put(body, category, 1);
            Put(body, number, 1);
            Put(body, 2, 1);
            Put(body, 0, 1);
            Put(body, 96, 1);
            Put(body, 0, 3);
            Put(body, 1, 1);
            Put(body, _forecastHour, 4);
            Put(body, surfaceType, 1);
            Put(body, 0, 1);
            Put(body, surfaceValue, 4);
            Put(body, 255, 1);
            Put(body, 0, 5);

            Put(body, 21, 4);
            Put(body, 5, 1);
            Put(body, points.Count, 4);
            Put(body, 0, 2);
            Put(body, BitConverter.SingleToUInt32Bits(reference), 4);
            Put(body, 0, 2);
            Put(body, decimalScale, 2);
            Put(body, bits, 1);
            Put(body, 0, 1);

            Put(body, 6, 4);
            Put(body, 6, 1);
            Put(body, 255, 1);

            byte[] data = new byte[((packed.Length * bits) + 7) / 8];
            long bitPos = 0;
            foreach (long x in packed)
            {
                for (int b = bits - 1; b >= 0; b--, bitPos++)
                {
                    data[bitPos >> 3] |= (byte)(((x >> b) & 1) << (7 - (int)(bitPos & 7)));
                }
            }

            Put(body, 5 + data.Length, 4);
            Put(body, 7, 1);
            body.AddRange(data);

            List<byte> message = new List<byte>(Encoding.ASCII.GetBytes("GRIB"));
            Put(message, 0, 2);
            Put(message, 0, 1);
            Put(message, 2, 1);
            Put(message, 16 + body.Count + 4, 8);
            message.AddRange(body);
            message.AddRange(Encoding.ASCII.GetBytes("7777"));
            _out.Write(message.ToArray(), 0, message.Count);
        }

        public byte[] ToArray()
        {
            return _out.ToArray();
        }

        // Big-endian; a negative value as a sign bit and a magnitude, as GRIB2 stores signed numbers
        private static void Put(List<byte> bytes, long value, int length)
        {
            ulong magnitude = (ulong)Math.Abs(value) | (value < 0 ? 1UL << ((length * 8) - 1) : 0);
            for (int i = length - 1; i >= 0; i--)
            {
                bytes.Add(i < 8 ? (byte)(magnitude >> (i * 8)) : (byte)0);
            }
        }
    }
}
