using Communication.IO.Tools;
using NUnit.Framework;
using SCPInterface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnitTestSpec
{
    class SCPTest
    {
        static byte[] U16(int v) => BitConverter.GetBytes((ushort)v);
        static byte[] I32(int v) => BitConverter.GetBytes(v);

        static void Field(List<byte> s, int id, params byte[] data)
        {
            s.Add((byte)id); s.AddRange(U16(data.Length)); s.AddRange(data);
        }

        static byte[] Text(string t) => Encoding.ASCII.GetBytes(t + "\0");

        /// <summary>
        /// Writes the CRC-CCITT of everything after the first two bytes into those two bytes.
        /// </summary>
        static void SetCRC(byte[] block)
        {
            using var ms = new MemoryStream(block, 2, block.Length - 2);
            Array.Copy(U16(CRCTool.CalcCRCITT(ms)), block, 2);
        }

        static byte[] SectionHeader(int id, int length) =>
            new List<byte> { 0, 0 }.Concat2(U16(id), I32(length), new byte[] { 20, 20, 0, 0, 0, 0, 0, 0 });

        /// <summary>
        /// A small SCP-ECG file: section 0 (pointers to sections 0-2), section 1 (patient fields)
        /// and a section 2 that only has to survive a rewrite unchanged.
        /// </summary>
        static byte[] BuildScp(Action<List<byte>> extraFields = null)
        {
            var s1 = new List<byte>(SectionHeader(1, 0));
            Field(s1, 0x00, Text("SMITH"));
            Field(s1, 0x01, Text("JOHN"));
            Field(s1, 0x02, Text("ID42"));
            Field(s1, 0x05, 0xB2, 0x07, 3, 14);    // 1970-03-14
            Field(s1, 0x06, 0xB4, 0x00, 1);        // 180 cm
            Field(s1, 0x07, 0x50, 0x00, 1);        // 80 kg
            Field(s1, 0x08, 1);                    // male
            Field(s1, 0x19, 0xE8, 0x07, 6, 2);     // 2024-06-02
            Field(s1, 0x1A, 9, 30, 15);            // 09:30:15
            extraFields?.Invoke(s1);
            s1.AddRange(new byte[] { 0xFF, 0, 0 });
            if (s1.Count % 2 != 0) s1.Add(0);
            var section1 = s1.ToArray();
            Array.Copy(I32(section1.Length), 0, section1, 4, 4);
            SetCRC(section1);

            var section2 = new List<byte>(SectionHeader(2, 24)).Concat2(Encoding.ASCII.GetBytes("ECGDATA!"));
            SetCRC(section2);

            const int section0Length = 16 + 3 * 10;
            var s0 = new List<byte>(SectionHeader(0, section0Length));
            int pointer = 7;
            foreach (var (id, length) in new[] { (0, section0Length), (1, section1.Length), (2, section2.Length) })
            {
                s0.AddRange(U16(id)); s0.AddRange(I32(length)); s0.AddRange(I32(pointer));
                pointer += length;
            }
            var section0 = s0.ToArray();
            SetCRC(section0);

            var file = new List<byte> { 0, 0 }.Concat2(I32(6 + section0.Length + section1.Length + section2.Length), section0, section1, section2);
            SetCRC(file);
            return file;
        }

        static void AssertCRC(byte[] block, int start, int length)
        {
            using var ms = new MemoryStream(block, start + 2, length - 2);
            Assert.AreEqual(BitConverter.ToUInt16(block, start), CRCTool.CalcCRCITT(ms));
        }

        [Test]
        public void ReadsPatientFieldsAndRewritesThemWithFreshCRCs()
        {
            byte[] original = BuildScp();
            var scp = new SCP(original);
            Assert.AreEqual("SMITH", scp.LastName);
            Assert.AreEqual("JOHN", scp.FirstName);
            Assert.AreEqual("ID42", scp.ID);
            Assert.AreEqual(new DateTime(1970, 3, 14), scp.BirthDate);
            Assert.AreEqual(SCP.Sex.Male, scp.Gender);
            Assert.AreEqual(180, scp.Height);
            Assert.AreEqual(80, scp.WeightKG);
            Assert.AreEqual(176, scp.WeightLB);
            Assert.AreEqual(new DateTime(2024, 6, 2, 9, 30, 15), scp.TestDate);
            Assert.IsTrue(scp.IsForPatient("JOHN", "SMITH", new DateTime(1970, 3, 14)));

            scp.LastName = "SMITH-JONES";
            scp.EldeRa_Comments = "Sinus rhythm";
            byte[] saved;
            using (var input = new MemoryStream(original)) saved = scp.Save(input);

            var again = new SCP(saved);
            Assert.AreEqual("SMITH-JONES", again.LastName);
            Assert.AreEqual("Sinus rhythm", again.EldeRa_Comments);
            Assert.AreEqual("ID42", again.ID);
            Assert.AreEqual(new DateTime(1970, 3, 14), again.BirthDate);
            Assert.AreEqual(BitConverter.ToInt32(saved, 2), saved.Length);

            AssertCRC(saved, 0, saved.Length);
            int section0Length = BitConverter.ToInt32(saved, 6 + 4);
            AssertCRC(saved, 6, section0Length);
            int section1Length = BitConverter.ToInt32(saved, 6 + 16 + 10 + 2);
            AssertCRC(saved, 6 + section0Length, section1Length);
            int section2Pointer = BitConverter.ToInt32(saved, 6 + 16 + 20 + 6);
            Assert.AreEqual("ECGDATA!", Encoding.ASCII.GetString(saved, section2Pointer - 1 + 16, 8));
        }

        [Test]
        public void ReadsTheConfirmedFlagAfterElevenOtherFields()
        {
            var scp = new SCP(BuildScp(s1 =>
            {
                Field(s1, 0xC9, new List<byte> { 1 }.Concat2(Text("Normal ECG")));
                Field(s1, 0xCA, Text("Sinus rhythm"));
                Field(s1, 0xCC, 1);
            }));
            Assert.AreEqual("Normal ECG", scp.EldeRa_Interpretation);
            Assert.IsTrue(scp.EldeRa_InterpretationConfirmed);
        }
    }

    static class ByteListExtension
    {
        public static byte[] Concat2(this List<byte> list, params byte[][] parts)
        {
            foreach (var part in parts) list.AddRange(part);
            return list.ToArray();
        }
    }
}
