using NUnit.Framework;
using System;

namespace UnitTestSpec
{
	class HL7InterfaceTest
	{
		/// <summary>
		/// Unspecified kind. The InvalidDateTime case builds a Local-kind copy of this value to get
		/// a rejection.
		/// </summary>
		static DateTime TestDateTime = new(2022, 1, 26, 12, 51, 12);

		/// <summary>
		/// The offset is in minutes and written as signed hhmm. For example, 541 gives +0901 and
		/// 12:51:12 becomes 21:52:12, while -630 gives -1030 and 02:21:12.
		/// </summary>
		[TestCase(0, "20220126125112+0000")]
		[TestCase(-630, "20220126022112-1030")]
		[TestCase(630, "20220126232112+1030")]
		[TestCase(541, "20220126215212+0901")]
		public void GetHL7DateTime_2Parameter_Pass(int offset, string result)
        {
            Assert.AreEqual(result, VALRARIX.Server.HL7Interface.GetHL7DateTime(TestDateTime, offset));
        }

		/// <summary>
		/// 6000 minutes is 100 hours, which does not fit in two hour digits. The limits sit at 5999
		/// and -5999, which the tests treat as valid.
		/// </summary>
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
			// A Local-kind DateTime is expected to be rejected even with a zero offset.
			Assert.Throws<ArgumentException>(() =>
			{
				VALRARIX.Server.HL7Interface.GetHL7DateTime(new DateTime(TestDateTime.Ticks, DateTimeKind.Local), 0);
			});
		}
	}
}
