using BobsMethods;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DeviceInterfaces
{
    /// <summary>
    /// One manoeuvre of a spirometry session, with its measurements. Volumes are in litres,
    /// flows in litres per second, times in seconds, ratios as the device reports them; a
    /// measurement the device did not give is null.
    /// </summary>
    public class SpirometryTest : IComparable<SpirometryTest>
    {
        public Spirometry Session;
        /// <summary>
        /// When the manoeuvre was blown, in UTC.
        /// </summary>
        public DateTime TestDate;
        public SpirometryTestTypeEnum Type;
        public SpirometryTestPositionEnum Position;
        public int TestSequenceNumber;

        public float? FVC, FEV05, FEV1, FEV3, FEV6, FEV1_FVC, FEV3_FVC, FEV1_FEV6,
            PEFR, PEFT, FEF25, FEF50, FEF75, FEF25_75, FET, EOTV, EXT_VOL,
            FIVC, FIV05, FIV1, FIV3, FIV1_FIVC, FIV3_FIVC, PIFR, FIF50, FIF25_75, FIF2_1_2, FVC_FIVC,
            MVV, MTV, RR, SVC, O2Saturation, BTPS, Temperature;
        public int? SamplesPerSecond;
        public string MouthpieceID, PhysicianName;
        /// <summary>
        /// The flow-volume curve in the device's own encoding, or null.
        /// </summary>
        public byte[] GraphData;
        private byte[] _ExtraDetails;

        public SpirometryTest() { }

        /// <summary>
        /// The sum of FVC and FEV1, by which the best manoeuvre of a session is chosen (the
        /// ATS/ERS rule); a missing measure counts as 0.
        /// </summary>
        public float ComparisonValue => (FVC ?? 0) + (FEV1 ?? 0);

        /// <summary>
        /// Device-specific data kept with the test, or null.
        /// </summary>
        public virtual byte[] GetExtraDetails() => _ExtraDetails;
        public virtual void SetExtraDetails(byte[] serializedExtraData) { _ExtraDetails = serializedExtraData; }

        /// <summary>
        /// Tests are ordered by when they were blown, then by sequence number.
        /// </summary>
        public int CompareTo(SpirometryTest other)
        {
            if (other == null) return 1;
            int comparison = TestDate.CompareTo(other.TestDate);
            return comparison != 0 ? comparison : TestSequenceNumber.CompareTo(other.TestSequenceNumber);
        }

        /// <summary>
        /// The measurement fields, in the order the binary form holds them.
        /// </summary>
        private static readonly FieldInfo[] _Measures = new[] { nameof(FVC), nameof(FEV05), nameof(FEV1),
            nameof(FEV3), nameof(FEV6), nameof(FEV1_FVC), nameof(FEV3_FVC), nameof(FEV1_FEV6), nameof(PEFR),
            nameof(PEFT), nameof(FEF25), nameof(FEF50), nameof(FEF75), nameof(FEF25_75), nameof(FET), nameof(EOTV),
            nameof(EXT_VOL), nameof(FIVC), nameof(FIV05), nameof(FIV1), nameof(FIV3), nameof(FIV1_FIVC),
            nameof(FIV3_FIVC), nameof(PIFR), nameof(FIF50), nameof(FIF25_75), nameof(FIF2_1_2), nameof(FVC_FIVC),
            nameof(MVV), nameof(MTV), nameof(RR), nameof(SVC), nameof(O2Saturation), nameof(BTPS),
            nameof(Temperature) }.Select(typeof(SpirometryTest).GetField).ToArray();

        /// <summary>
        /// Version 0: a version byte, then the test's date, type, position and sequence number,
        /// every measurement, the text fields, the graph and the extra details.
        /// PopulateFromBinary reads the same fields in the same order.
        /// </summary>
        public byte[] ToBinary()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                stream.WriteByte(0); // version 0
                using (BlobWriter writer = new BlobWriter(38, stream, Encoding.UTF8, false))
                {
                    writer.Write(TestDate.Ticks);
                    writer.Write((byte)Type);
                    writer.Write((byte)Position);
                    writer.Write(TestSequenceNumber);
                    foreach (FieldInfo measure in _Measures)
                        writer.WriteNullable((float?)measure.GetValue(this));
                    writer.WriteNullable(SamplesPerSecond);
                    writer.WriteNullable(MouthpieceID);
                    writer.WriteNullable(PhysicianName);
                    WriteNullableBytes(writer, GraphData);
                    WriteNullableBytes(writer, GetExtraDetails());
                    return stream.ToArray();
                }
            }
        }

        public void PopulateFromBinary(byte[] binary)
        {
            using (MemoryStream stream = new MemoryStream(binary))
            {
                int version = stream.ReadByte();
                if (version != 0) throw new InvalidDataException($"Spirometry test version {version} is not known");
                using (BlobReader reader = new BlobReader(38, stream, Encoding.UTF8, false))
                {
                    TestDate = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                    Type = (SpirometryTestTypeEnum)reader.ReadByte();
                    Position = (SpirometryTestPositionEnum)reader.ReadByte();
                    TestSequenceNumber = reader.ReadInt32();
                    foreach (FieldInfo measure in _Measures)
                        measure.SetValue(this, reader.ReadNullableSingle());
                    SamplesPerSecond = reader.ReadNullableInt32();
                    MouthpieceID = reader.ReadNullableString();
                    PhysicianName = reader.ReadNullableString();
                    GraphData = reader.ReadBoolean() ? reader.ReadBytes() : null;
                    SetExtraDetails(reader.ReadBoolean() ? reader.ReadBytes() : null);
                }
            }
        }

        private static void WriteNullableBytes(BlobWriter writer, byte[] bytes)
        {
            writer.Write(bytes != null);
            if (bytes != null) writer.Write(bytes);
        }
    }
}
