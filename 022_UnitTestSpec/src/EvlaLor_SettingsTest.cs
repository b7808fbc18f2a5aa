using NUnit.Framework;

using UnitTestSpec.Properties;

namespace UnitTestSpec
{
	public class EvlaLor_SettingsTest
	{
		/// <summary>
		/// Each entry is one pair of SQL scripts that should compare equal once normalised; the
		/// pair comes from the test resources.
		/// </summary>
		private static object[] SQLComparisons = new object[]
		{
			new object[]
			{
				Resources.CreateScheduledTestA,
				Resources.CreateScheduledTestB
			}
		};

		/// <summary>
		/// Single quote, backslash, backtick and double quote each get a backslash in front. An
		/// existing backslash is doubled, so "\"" becomes "\\\"".
		/// </summary>
		[TestCase("st'u\\f`f\"", "st\\'u\\\\f\\`f\\\"")]
		[TestCase("A \"B\" C", "A \\\"B\\\" C")]
		[TestCase("A 'B' C", "A \\'B\\' C")]
		[TestCase("Joanna \"Jo\"", "Joanna \\\"Jo\\\"")]
		[TestCase("Joanna \\\"Jo\\\"", "Joanna \\\\\\\"Jo\\\\\\\"")]
		public void EscapeForJavascriptStringTest(string escapeMe, string expected)
		{
			Assert.AreEqual(expected, VALRARIX.Client.Settings.EscapeForJavascriptString(escapeMe));
		}

		/// <summary>
		/// Unlike the JavaScript escaper, a single quote is left alone here. Backslash and double
		/// quote each get a backslash in front; a newline is written as its \u escape.
		/// </summary>
		[TestCase("Alan Poe", "Alan Poe")]
		[TestCase("Alan \"CodeGuy\" Poe", "Alan \\\"CodeGuy\\\" Poe")]
		[TestCase("Alan O'Poe", "Alan O'Poe")]
		[TestCase("Alan \\ Poe", "Alan \\\\ Poe")]
		[TestCase("Alan \n Poe", "Alan \\u000a Poe")]
		[TestCase("\"Alan \\ \n O'Poe\"", "\\\"Alan \\\\ \\u000a O'Poe\\\"")]
		public void JsonStringsRequiresEscaping(string escapeMe, string expected)
		{
			Assert.AreEqual(expected, VALRARIX.Client.Settings.EscapeForJsonString(escapeMe));
		}

		[TestCaseSource(typeof(EvlaLor_SettingsTest), nameof(SQLComparisons))]
		public void CommentDifferentInComparedSQL(string sqlA, string sqlB)
		{
			// Only the normalised forms are compared, so the two scripts may differ where the
			// normaliser removes the difference.
			Assert.AreEqual(object.Equals(VALRARIX.Client.Settings.AdjustSQLForComparison(sqlA), VALRARIX.Client.Settings.AdjustSQLForComparison(sqlB)), true);
		}
	}
}
