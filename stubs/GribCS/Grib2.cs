// Stand-in for the GribCS library (namespace Seaware.GribCS.Grib2), which no package registry serves.
// It really decodes GRIB2 from a seekable stream, with only the members that P3DWX calls:
// edition 2 messages (sections 0 to 8, several fields per message allowed), grid template 3.0
// (regular latitude/longitude, micro-degrees), product templates are skipped (4.0 is what is served),
// data representation template 5.0 (simple packing) and no bitmap. Anything else throws NotSupportedException.
namespace Seaware.GribCS.Grib2
{
    using System;
    using System.Buffers.Binary;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    public class Grib2Input
    {
        private readonly Stream _stream;

        public Grib2Input(Stream stream)
        {
            _stream = stream;
        }

        public List<Grib2Record> Records { get; } = new List<Grib2Record>();

        // Reads every message's sections and lists one record per product (section 4);
        // firstRecordOnly stops after the first one, the second flag is the caller's and changes nothing here
        public void scan(bool firstRecordOnly, bool productsOnly)
        {
            Records.Clear();
            long start = 0;
            while (start + 16 <= _stream.Length)
            {
                byte[] indicator = Grib2Section.ReadAt(_stream, start, 16);
                if (Encoding.ASCII.GetString(indicator, 0, 4) != "GRIB" || indicator[7] != 2)
                {
                    throw new InvalidDataException("No GRIB2 message at offset " + start);
                }

                Grib2IndicatorSection ind = new Grib2IndicatorSection() { Discipline = indicator[6] };
                long end = start + (long)BinaryPrimitives.ReadUInt64BigEndian(indicator.AsSpan(8));
                Grib2GridDefinitionSection gds = null;
                long gdsOffset = 0;
                long pos = start + 16;
                while (pos + 4 <= end)
                {
                    byte[] head = Grib2Section.ReadAt(_stream, pos, 4);
                    if (Encoding.ASCII.GetString(head) == "7777")
                    {
                        break;
                    }

                    head = Grib2Section.ReadAt(_stream, pos, 5);

                    if (head[4] == 3)
                    {
                        gdsOffset = pos;
                        gds = new Grib2GridDefinitionSection(Grib2Section.Read(_stream, pos));
                    }
                    else if (head[4] == 4)
                    {
                        Records.Add(new Grib2Record(ind, gds, gdsOffset, pos));
                        if (firstRecordOnly)
                        {
                            return;
                        }
                    }

                    pos += BinaryPrimitives.ReadUInt32BigEndian(head);
                }

                start = end;
            }
        }
    }

    public class Grib2Record
    {
        private readonly long _gdsOffset;
        private readonly long _pdsOffset;

        public Grib2Record(Grib2IndicatorSection indicator, Grib2GridDefinitionSection gds, long gdsOffset, long pdsOffset)
        {
            Is = indicator;
            GDS = gds;
            _gdsOffset = gdsOffset;
            _pdsOffset = pdsOffset;
        }

        public Grib2IndicatorSection Is { get; }

        public Grib2GridDefinitionSection GDS { get; }

        public long getGdsOffset()
        {
            return _gdsOffset;
        }

        public long getPdsOffset()
        {
            return _pdsOffset;
        }
    }

    public class Grib2IndicatorSection
    {
        public int Discipline { get; set; }
    }

    // Grid definition template 3.0, angles in degrees
    public class Grib2GridDefinitionSection
    {
        public Grib2GridDefinitionSection(byte[] section)
        {
            int template = BinaryPrimitives.ReadUInt16BigEndian(section.AsSpan(12));
            if (template != 0)
            {
                throw new NotSupportedException("Grid definition template 3." + template);
            }

            La1 = Grib2Section.Signed(section, 46, 4) / 1e6;
            Lo1 = Grib2Section.Signed(section, 50, 4) / 1e6;
            La2 = Grib2Section.Signed(section, 55, 4) / 1e6;
            Lo2 = Grib2Section.Signed(section, 59, 4) / 1e6;
            Dx = Grib2Section.Signed(section, 63, 4) / 1e6;
            Dy = Grib2Section.Signed(section, 67, 4) / 1e6;
        }

        public double La1 { get; }

        public double Lo1 { get; }

        public double La2 { get; }

        public double Lo2 { get; }

        public double Dx { get; }

        public double Dy { get; }
    }

    public class Grib2Data
    {
        private readonly Stream _stream;

        public Grib2Data(Stream stream)
        {
            _stream = stream;
        }

        // The values of the record whose product (section 4) starts at pdsOffset, in the grid's scanning order
        public float[] getData(long gdsOffset, long pdsOffset)
        {
            long pos = pdsOffset + Grib2Section.Read(_stream, pdsOffset).Length;
            byte[] drs = Grib2Section.Read(_stream, pos);
            int template = BinaryPrimitives.ReadUInt16BigEndian(drs.AsSpan(9));
            if (drs[4] != 5 || template != 0)
            {
                throw new NotSupportedException("Data representation template 5." + template);
            }

            int count = (int)BinaryPrimitives.ReadUInt32BigEndian(drs.AsSpan(5));
            float reference = BinaryPrimitives.ReadSingleBigEndian(drs.AsSpan(11));
            double binaryScale = Math.Pow(2, Grib2Section.Signed(drs, 15, 2));
            double decimalScale = Math.Pow(10, Grib2Section.Signed(drs, 17, 2));
            int bits = drs[19];
            pos += drs.Length;

            byte[] section = Grib2Section.Read(_stream, pos);
            if (section[4] == 6)
            {
                if (section[5] != 255)
                {
                    throw new NotSupportedException("Bitmap");
                }

                pos += section.Length;
                section = Grib2Section.Read(_stream, pos);
            }

            float[] values = new float[count];
            long bitPos = 5 * 8;
            for (int i = 0; i < count; i++)
            {
                long packed = 0;
                for (int b = 0; b < bits; b++, bitPos++)
                {
                    packed = (packed << 1) | (long)((section[bitPos >> 3] >> (7 - (int)(bitPos & 7))) & 1);
                }

                values[i] = (float)((reference + (packed * binaryScale)) / decimalScale);
            }

            return values;
        }
    }

    internal static class Grib2Section
    {
        public static byte[] ReadAt(Stream stream, long offset, int length)
        {
            stream.Seek(offset, SeekOrigin.Begin);
            byte[] buffer = new byte[length];
            stream.ReadExactly(buffer, 0, length);
            return buffer;
        }

        // A whole section: 4 octets of length, 1 octet of number, then its content
        public static byte[] Read(Stream stream, long offset)
        {
            return ReadAt(stream, offset, (int)BinaryPrimitives.ReadUInt32BigEndian(ReadAt(stream, offset, 4)));
        }

        // GRIB2 signed integers: a sign bit and a magnitude
        public static long Signed(byte[] data, int offset, int length)
        {
            long value = 0;
            for (int i = 0; i < length; i++)
            {
                value = (value << 8) | data[offset + i];
            }

            long sign = 1L << ((length * 8) - 1);
            return (value & sign) != 0 ? -(value & (sign - 1)) : value;
        }
    }
}
