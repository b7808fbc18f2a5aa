/*
 * Reads one result file written by the spirometry program into a SpirometryTest bound to a
 * session. The file name decides how it is read: single-effort files fill measured values and the
 * pre or post position, and the session summary file fills temperature, mouthpiece, BTPS and
 * prediction details after checking the patient ID. Both kinds check the file's session date and
 * time against the session's. A mismatch throws DeviceException with the messages shared from
 * WinSpiro, which Run tolerates. HasMatchingValues and NotEqual let Run skip efforts already
 * imported.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using DeviceInterfaces;
using BobsMethods;

namespace WinSpiroPROInterface
{
	public class WinSpiroXPSpirometryTest : SpirometryTest
	{
		/// <summary>
		/// Session must be set before parsing, because the time and ID checks read it and may write
		/// it.
		/// </summary>
		public WinSpiroXPSpirometryTest(string wspPath, WSpirometry session)
		{
			this.InitialiseDefaultValues();

			this.Session = session;

			WinSpiroXPTestTypeEnum wspType;
			string outputFilename = Path.GetFileName(wspPath);
			if (outputFilename == "Results.wsp" || outputFilename == "Results2ndBest.wsp" ||
				outputFilename == "Results3rdBest.wsp")
			{
				wspType = WinSpiroXPTestTypeEnum.Pre;
				base.Position = SpirometryTestPositionEnum.Pre;
			}
			else if (outputFilename == "ResultsPostBd.wsp")
			{
				wspType = WinSpiroXPTestTypeEnum.Post;
				base.Position = SpirometryTestPositionEnum.Post;
			}
			else if (outputFilename == "SpiroResults.wsp")
			{
				// The summary file leaves Position unset.
				wspType = WinSpiroXPTestTypeEnum.Results;
			}
			else
			{
				// Any other name, the PDF included, throws before the file is opened.
				throw new ArgumentException("Invalid filename, must be either Results/2ndBest/3rdBest.wsp or ResultsPostBd.wsp", wspPath);
			}

			using (FileStream resultsStream = new FileStream(wspPath, FileMode.Open, FileAccess.Read))
			{
				this.PopulateFromStream(resultsStream, wspType);
			}

		}

		private void InitialiseDefaultValues()
		{	
			// MinValue marks the date as unset; it stays so when the file has no session date and
			// time.
			base.TestDate = DateTime.MinValue;
		}

		/// <summary>
		/// Two tests match when Type is the same and all thirteen values lie within NotEqual's
		/// default tolerance of 0.005.
		/// </summary>
		public bool HasMatchingValues(SpirometryTest spirometryTest)
		{
			if (base.Type != spirometryTest.Type)
			{
				return false;
			}

			if (NotEqual(base.FVC, spirometryTest.FVC))
			{
				return false;
			}

			if (NotEqual(base.FEV1, spirometryTest.FEV1))
			{
				return false;
			}
			if (NotEqual(base.FEV1_FVC, spirometryTest.FEV1_FVC))
			{
				return false;
			}
			if (NotEqual(base.PEFR, spirometryTest.PEFR))
			{
				return false;
			}
			if (NotEqual(base.FEF25_75, spirometryTest.FEF25_75))
			{
				return false;
			}
			if (NotEqual(base.FET, spirometryTest.FET))
			{
				return false;
			}
			if (NotEqual(base.FEV6, spirometryTest.FEV6))
			{
				return false;
			}
			if (NotEqual(base.FEV1_FEV6, spirometryTest.FEV1_FEV6))
			{
				return false;
			}
			if (NotEqual(base.FEV3, spirometryTest.FEV3))
			{
				return false;
			}
			if (NotEqual(base.FEV3_FVC, spirometryTest.FEV3_FVC))
			{
				return false;
			}
			if (NotEqual(base.FEF25, spirometryTest.FEF25))
			{
				return false;
			}
			if (NotEqual(base.FEF50, spirometryTest.FEF50))
			{
				return false;
			}
			if (NotEqual(base.FEF75, spirometryTest.FEF75))
			{
				return false;
			}


			return true;
		}

		/// <summary>
		/// Two nulls are equal and a single null differs; otherwise the values differ only when
		/// more than threshold apart, e.g. 3.120 and 3.124 are equal, 3.12 and 3.13 are not.
		/// </summary>
		public static bool NotEqual(float? float1, float? float2, float threshold = 0.005f)
		{
			if (!float1.HasValue && !float2.HasValue)
			{
				return false;
			}

			if (!float1.HasValue || !float2.HasValue)
			{
				return true;
			}

			if (float1 < float2 - threshold)
			{
				return true;
			}

			if (float1 > float2 + threshold)
			{
				return true;
			}

			return false;
		}

		private bool FindValueFromParam(string paramName, string currentLine, out float? result)
		{
			result = null;
			// The line must start with the name, then a tab, a unit of one to three word
			// characters, '/' or '%', another tab and a number; e.g. "FVC\tL\t3.45" gives 3.45.
			// The tab required after the name stops FEV1 from matching a FEV1/FVC line.
			if (!System.Text.RegularExpressions.Regex.Match(currentLine, "^" + paramName + "\\t[\\w/%]{1,3}\\t[\\d.]+").Success)
			{
				return false;
			}

			float parsedResult;
			// A value of 0, or one that fails to parse, counts as absent and leaves the field
			// null.
			if (float.TryParse(currentLine.Split(new char[1]
			{
			'\t'
			})[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out parsedResult) && parsedResult != 0f)
			{
				result = parsedResult;
				return true;
			}

			return false;
		}

		private void PopulateFromStream(Stream fromMe, WinSpiroXPTestTypeEnum type)
		{
			using (StreamReader fileReader = new StreamReader(fromMe))
			{
				string line = fileReader.ReadLine();
				DateTime sessionDate = DateTime.MinValue;
				while (line != null)
				{

					// Offset 12 skips the 11-letter keyword and its tab, both here and for
					// SESSIONTIME.
					if (Regex.Match(line, "SESSIONDATE\t[\\d/]+").Success)
					{
						sessionDate = DateTime.ParseExact(line.Substring(12), "dd/MM/yyyy", CultureInfo.InvariantCulture);
					}

					// The time is used only after a date was read; it is added to that date and
					// the sum is converted to UTC.
					if (Regex.Match(line, "SESSIONTIME\t[\\d/]+").Success && sessionDate != DateTime.MinValue)
					{
						DateTime sessionTime = DateTime.ParseExact(line.Substring(12), "HH:mm:ss", CultureInfo.InvariantCulture);
						sessionDate = sessionDate.AddHours(sessionTime.Hour);
						sessionDate = sessionDate.AddMinutes(sessionTime.Minute);
						sessionDate = sessionDate.AddSeconds(sessionTime.Second);
						sessionDate = sessionDate.ToUniversalTime();
						base.TestDate = sessionDate;
						// The first file read sets the session time; every later file must carry
						// the same instant or the time mismatch is thrown.
						if (base.Session.TestDateTime != DateTime.MinValue)
						{
							if (sessionDate != base.Session.TestDateTime)
							{
								throw new DeviceException(WinSpiro.InvalidTimeMessage);
							}
						}
						else
						{
							base.Session.TestDateTime = sessionDate;
						}
					}

					if (type == WinSpiroXPTestTypeEnum.Results)
					{
						if (Regex.Match(line, "ID\t[\\d\\w\\W]+").Success)
						{
							// The text after "ID" and its tab is compared, ignoring case, with the
							// session ID as mapped for the program.
							if (base.Session.Software.PatientIDToMedicalSoftware(base.Session.ID).ToLower() != line.Substring(3).ToLower())
							{
								throw new DeviceException(WinSpiro.InvalidIdMessage);
							}
						}
						else if (Regex.Match(line, "PREDICTION EQUATIONS").Success)
						{
							// Offset 21 skips the 20-character heading and one separator; the rest
							// is kept as UTF-8 bytes.
							base.Session.SetExtraDetails(System.Text.Encoding.UTF8.GetBytes(line.Substring(21)));
						}
						else if (Regex.Match(line, "SERIAL").Success)
						{
							base.MouthpieceID = line.Substring(7);
						}
						else if (Regex.Match(line, "BTPS").Success)
						{
							float result;
							// NumberStyles.Float accepts the white space left after the keyword.
							if (float.TryParse(line.Substring(4), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
								base.BTPS = result;
						}
						else if (Regex.Match(line, "TEMPERATURE").Success)
						{
							float fahrenheit;
							// Finds a number followed by a degree sign, or the Unicode replacement
							// character, and then F; dropping the last two characters leaves the
							// number, e.g. "98.6°F" gives 98.6. A failed parse stores 0.
							Match match = Regex.Match(line, "[\\d.]{1,5}[°�]F");
							if (match.Success)
							{
								float.TryParse(match.Value.Remove(match.Value.Length - 2), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out fahrenheit);
								base.Temperature = fahrenheit;
							}
						}
					}
					else
					{
						float? value;
						// Each line sets at most one value, because the first matching name wins;
						// a matched FVC line also sets Type to PreBD, which HasMatchingValues
						// compares.
						if (FindValueFromParam("FVC", line, out value))
						{
							base.Type = SpirometryTestTypeEnum.PreBD;
							base.FVC = value;
						}
						else if (FindValueFromParam("FEV1", line, out value))
						{
							base.FEV1 = value;
						}
						else if (FindValueFromParam("FEV1/FVC", line, out value))
						{
							base.FEV1_FVC = value;
						}
						else if (FindValueFromParam("PEF", line, out value))
						{
							base.PEFR = value;
						}
						else if (FindValueFromParam("FEF2575", line, out value))
						{
							base.FEF25_75 = value;
						}
						else if (FindValueFromParam("FET", line, out value))
						{
							base.FET = value;
						}
						else if (FindValueFromParam("FEV6", line, out value))
						{
							base.FEV6 = value;
						}
						else if (FindValueFromParam("FEV1/FEV6", line, out value))
						{
							base.FEV1_FEV6 = value;
						}
						else if (FindValueFromParam("FEV3", line, out value))
						{
							base.FEV3 = value;
						}
						else if (FindValueFromParam("FEV3/FVC", line, out value))
						{
							base.FEV3_FVC = value;
						}
						else if (FindValueFromParam("FEF25", line, out value))
						{
							base.FEF25 = value;
						}
						else if (FindValueFromParam("FEF50", line, out value))
						{
							base.FEF50 = value;
						}
						else if (FindValueFromParam("FEF75", line, out value))
						{
							base.FEF75 = value;
						}
					}


					line = fileReader.ReadLine();
				}
			}
		}
	}

}
