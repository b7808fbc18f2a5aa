/*
 * Tests the server's HL7 timestamp formatting for UTC offsets given in minutes, and checks that
 * its OBX writer produces a correct Base64 attachment. Out-of-range offsets and a local-kind date
 * are expected to throw; the timestamp tests use an unspecified-kind date.
 */
using NUnit.Framework;
using System;

namespace UnitTestSpec
{
	class HL7InterfaceTest
	{
		static DateTime TestDateTime = new(2022, 1, 26, 12, 51, 12);

		/// <summary>
		/// Offsets are minutes: 541 is 9 h 1 min, so 12:51:12 becomes 21:52:12 with suffix +0901,
		/// and -630 gives 02:21:12 with -1030.
		/// </summary>
		[TestCase(0, "20220126125112+0000")]
		[TestCase(-630, "20220126022112-1030")]
		[TestCase(630, "20220126232112+1030")]
		[TestCase(541, "20220126215212+0901")]
		public void GetHL7DateTime_2Parameter_Pass(int offset, string result)
        {
            Assert.AreEqual(result, VALRARIX.Server.HL7Interface.GetHL7DateTime(TestDateTime, offset));
        }

		[TestCase(6000)]
		[TestCase(-6000)]
		[TestCase(6001)]
		[TestCase(-6001)]
		public void GetHL7DateTime_2Parameter_InvalidOffset(int offset)
        {
			Assert.Throws<ArgumentOutOfRangeException>(() =>
			{
				VALRARIX.Server.HL7Interface.GetHL7DateTime(TestDateTime, offset);
			});
		}

		[Test]
		public void GetHL7DateTime_2Parameter_InvalidDateTime()
        {
			Assert.Throws<ArgumentException>(() =>
			{
				VALRARIX.Server.HL7Interface.GetHL7DateTime(new DateTime(TestDateTime.Ticks, DateTimeKind.Local), 0);
			});
		}

		/// <summary>
		/// A stream may give fewer bytes than asked for; the attachment must still be one Base64
		/// string of the whole file.
		/// </summary>
		[Test]
		public void WriteOBXImport_ShortReads_GiveOneValidBase64()
		{
			byte[] pdf = new byte[10000];
			new Random(7).NextBytes(pdf);
			var output = new System.IO.MemoryStream();
			// Disposing the writer flushes its buffered text into output before ToArray reads it.
			using (var writer = new System.IO.StreamWriter(output))
				VALRARIX.Server.HL7Interface.WriteOBXImport(writer, 2, "pdf", "Display segment as PDF", new DateTime(TestDateTime.Ticks, DateTimeKind.Utc), new TrickleStream(pdf));
			string obx = System.Text.Encoding.UTF8.GetString(output.ToArray());
			// The test expects the Base64 data at field 5 split on '|', then component 4 split on
			// '^'.
			CollectionAssert.AreEqual(pdf, Convert.FromBase64String(obx.Split('|')[5].Split('^')[4]));
		}

		/// <summary>Gives at most 1000 bytes a read, as a network stream may.</summary>
		class TrickleStream : System.IO.MemoryStream
		{
			public TrickleStream(byte[] data) : base(data) { }
			/// <summary>
			/// Capping each read at 1000 bytes forces at least ten reads for the 10000-byte input.
			/// </summary>
			public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1000));
		}
	}
}
