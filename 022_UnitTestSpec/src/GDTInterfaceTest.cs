using DeviceInterfaces;
using GDTInterface;
using NUnit.Framework;
using System;
using System.IO;
using System.Linq;

namespace UnitTestSpec
{
    class GDTInterfaceTest
    {
        /// <summary>A GDT line: length of the whole line (CRLF included), field, content.</summary>
        static string Line(int field, string content) => $"{9 + content.Length:000}{field:0000}{content}\r\n";

        [Test]
        public void WritesARequestForAPatientAndReadsTheResultIntoATest()
        {
            new PretendDevice("tst");
            var test = new PretendSpirometry { ID = "42", FirstName = "Jane", LastName = "Doe", BirthDate = new DateTime(1980, 2, 1), Gender = SexEnum.Female, Height = 165 };
            string folder = Path.Combine(Path.GetTempPath(), "GDTInterfaceTest");
            Directory.CreateDirectory(folder);
            string request = Path.Combine(folder, "input.gdt"), result = Path.Combine(folder, "output.gdt");

            GDTPatient.CreateFrom(test, test.Software).WriteFile(request, CommandType.Create);
            string text = File.ReadAllText(request);
            string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.AreEqual("01380006302", lines[0]);
            Assert.AreEqual($"0148100{text.Length:00000}", lines[1]);
            CollectionAssert.IsSubsetOf(new[] { "0143000tst42", "0123101Doe", "0133102Jane", "017310301021980", "01031102", "0123622165" }, lines);

            File.WriteAllText(result, Line(8000, "6310") + Line(3000, "tst42") + Line(3622, "166") + Line(6200, "05032024")
                + Line(6201, "093000") + Line(6220, "FEV1 2.9") + Line(6305, "/tmp/spiro.pdf"));
            var answer = new GDTPatient(result);
            Assert.AreEqual(test.Software.PatientIDToMedicalSoftware(test.ID), answer.ID);
            Assert.AreEqual("/tmp/spiro.pdf", answer.TestFiles.Single());
            test.PopulateFromGDT(answer);
            Assert.AreEqual(new DateTime(2024, 3, 5, 9, 30, 0, DateTimeKind.Local).ToUniversalTime(), test.TestDateTime);
            Assert.AreEqual(166, test.Height);
            Assert.AreEqual("42", test.ID);
            Assert.AreEqual("Jane", test.FirstName);
        }
    }
}
