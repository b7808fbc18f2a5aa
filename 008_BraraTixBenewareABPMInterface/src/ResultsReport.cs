using GDTInterface;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace BraraTix.BenewareABPMInterface
{
    /// <summary>
    /// This class is designed to turn a Beneware results response from the GDT into a report.
    /// </summary>
    public class ResultsReport
    {
        /// <summary>
        /// This dataset is generated after taking the results recieved in the 6220 and presenting it in a more useful manner.
        /// </summary>
        private DataTable generatedTable;
        /// <summary>
        /// This is the patient for which we are generating a report.
        /// </summary>
        private GDTPatient patient;

        #region RegEx definitions
        /// <summary>
        /// Regular expression used to split lines in a patient 6220 into an array.
        /// </summary>
        private static Regex rgxLineSeparater = new Regex("\r\n");
        /// <summary>
        /// Used to split results lines into a more useful array.
        /// </summary>
        private static Regex rgxColumnDelimiter = new Regex(", ");
        /// <summary>
        /// Used to identify benewaere result lines so they can be split.
        /// </summary>
        private static Regex rgxResultsLine = new Regex(@"[0-9]{1,3}, [0-9-: ]{16}, [0-9]{1,3} [0-9]{1,3}, [0-9]{1,3}, [0-9]{1,3}");
        /// <summary>
        /// Used to identify text lines.
        /// </summary>
        private static Regex rgxInterpLine = new Regex(@"^[\w \d,.:()<>]+$");
        #endregion

        #region formatting parameters
        /// <summary>
        /// Two line breaks used to separate sections of the report.
        /// </summary>
        private static string lineBreak = "\r\n\r\n";
        /// <summary>
        /// Format for datetimes in the generated report.
        /// </summary>
        private static string dateFormat = "yyyy-MM-dd HH:mm";
        /// <summary>
        /// The width of each column when generating the patient info section of the report.
        /// </summary>
        private static int patientInfoColWidth = 24;
        /// <summary>
        /// The width of each column when generating the summary in the report.
        /// </summary>
        private static int summaryColWidth = 12;
        /// <summary>
        /// The number of columns in the summary. Needed to split up rows.
        /// </summary>
        private static int numSummaryColumns = 6;
        /// <summary>
        /// The number of columns in a results line.
        /// </summary>
        private static int numResultsColumnns = 5;
        /// <summary>
        /// The names of the rows in the summary.
        /// </summary>
        private static string[] summaryRowNames = new string[]
        {
            "SBP (mmHg)",
            "DBP (mmHg)",
            "MBP (mmHg)",
            "HR (BPM)"
        };
        #endregion

        /// <summary>
        /// This is a structure that is used to store the same information as the GDT 6220 would.
        /// </summary>
        internal class BenewareResult
        {
            /// <summary>
            /// variable describing the device's reading number. (I don't think it should be confused with the 'Index' parameter.)
            /// </summary>
            internal int TestNum;
            /// <summary>
            /// Systolic blood pressure. Used in results summary.
            /// </summary>
            internal int SBP;
            /// <summary>
            /// Diastolic blood pressure. Used in results summary.
            /// </summary>
            internal int DBP;
            /// <summary>
            /// Mean blood pressure. Used in results summary.
            /// </summary>
            internal int MBP;
            /// <summary>
            /// Heart rate. Used in results summary.
            /// </summary>
            internal int HR;
            /// <summary>
            /// Date and time the reading was taken.
            /// </summary>
            internal DateTime TestDate;
            /// <summary>
            /// Dictionary used to relate a result to the string the device uses to describe it.
            /// </summary>
            internal Dictionary<string, object> TestResults = new Dictionary<string, object>();
            /// <summary>
            /// The constructor that takes relevant portions of a recived result string and prettyifys it.
            /// </summary>
            internal BenewareResult(string testNum, string testDate, string sbpdbp, string mbp, string hr)
            {
                // The blood-pressure field holds systolic and diastolic separated by one space,
                // for example "128 84", so index 0 is SBP and index 1 is DBP.
                string[] bpsplit = sbpdbp.Split(' ');
                TestResults.Add("testNum", int.Parse(testNum));
                TestNum = (int)TestResults["testNum"];
                // These keys must match summaryRowNames exactly, because GenerateTable looks
                // readings up by those names and casts them to int.
                TestResults.Add("SBP (mmHg)", int.Parse(bpsplit[0]));
                SBP = (int)TestResults["SBP (mmHg)"];
                TestResults.Add("DBP (mmHg)", int.Parse(bpsplit[1]));
                DBP = (int)TestResults["DBP (mmHg)"];
                TestResults.Add("MBP (mmHg)", int.Parse(mbp));
                MBP = (int)TestResults["MBP (mmHg)"];
                TestResults.Add("HR (BPM)", int.Parse(hr));
                HR = (int)TestResults["HR (BPM)"];
                // DateTime.Parse reads the date text using the current culture's date rules.
                TestResults.Add("testDate", DateTime.Parse(testDate));
                TestDate = (DateTime)TestResults["testDate"];
            }
        }
        /// <summary>
        /// The index of the current line in the split results string.
        /// </summary>
        private int recordIndex = 3;
        /// <summary>
        /// The list of all results from a patient.
        /// </summary>
        private List<BenewareResult> totalResults = new List<BenewareResult>();
        /// <summary>
        /// The list of results from a patient sorted by day.
        /// </summary>
        private List<BenewareResult> dayResults = new List<BenewareResult>();
        /// <summary>
        /// The list of results from a patient sorted by night.
        /// </summary>
        private List<BenewareResult> nightResults = new List<BenewareResult>();
        /// <summary>
        /// List of lines from the intrepretation section of the results.
        /// </summary>
        private List<string> interpretationLines = new List<string>();

        /// <summary>
        /// The final report
        /// </summary>
        public string Report = "";
        /// <summary>
        /// The formatted test data for a GDT Document.
        /// </summary>
        private string[] FormattedData;

        /// <summary>
        /// Constructor used to generate report given a GDT object.
        /// </summary>
        /// <param name="gdt">GDT object from the BenewareABPM</param>
        public ResultsReport(GDTPatient gdt)
        {
            //Assigns the patient and initializes generatedTable.
            patient = gdt;
            // Five untyped string columns match the five fields of a result line. Rows are
            // converted to BenewareResult only when the report is generated.
            generatedTable = new DataTable();

            //Creates columns in generatedtable.
            for (int c = 0; c < numResultsColumnns; c++)
                generatedTable.Columns.Add();

            //If no Beneware results are found, throw an exception.
            if (string.IsNullOrEmpty(gdt.FormattedResults))
                throw new ArgumentException("No Beneware results found in specified GDT patient.");

            //Splits formatted results and creates the report from that data.
            FormattedData = rgxLineSeparater.Split(gdt.FormattedResults.Trim('\n', '\r')); //This takes the result from the GDT and splits it by lines.
            // Reading stops at the first line that fails the pattern. Result lines after a gap or
            // a malformed line are never read.
            while (IsResultLine(recordIndex))
            {
                string[] split = SplitResultLine();
                if (split != null)
                    generatedTable.Rows.Add(split);
                ++recordIndex;
            }
            // One line between the results block and the interpretation block is skipped without
            // being checked, so the interpretation must start exactly one line after the last
            // result line.
            ++recordIndex;
            while (IsInterpretationLine(recordIndex))
            {
                interpretationLines.Add(FormattedData[recordIndex]);
                ++recordIndex;
            }

            Report = GenerateReport();
        }

        #region individual row content generation
        /// <summary>
        /// Verifies if a line is a result line.
        /// </summary>
        private bool IsResultLine(int index)
        {
            // The length check comes first so that reading past the last line stops the loop
            // instead of throwing.
            return index < FormattedData.Length &&
                   !string.IsNullOrWhiteSpace(FormattedData[index]) &&
                   rgxResultsLine.IsMatch(FormattedData[index]);
        }
        /// <summary>
        /// Checks if a line matches the structure of an intrepretation line.
        /// </summary>
        private bool IsInterpretationLine(int index)
        {
            // Interpretation lines may contain only word characters, spaces and , . : ( ) < >. Any
            // other character ends the section.
            return index < FormattedData.Length &&
                   !string.IsNullOrWhiteSpace(FormattedData[index]) &&
                   rgxInterpLine.IsMatch(FormattedData[index]);
        }
        /// <summary>
        /// Splits a line by its column delimiter.
        /// </summary>
        private string[] SplitResultLine()
        {
            string line = FormattedData[recordIndex];
            return rgxColumnDelimiter.Split(line);
        }
        #endregion

        #region report generation section
        /// <summary>
        /// Generates a section header.
        /// </summary>
        private string GenerateHeader(string title)
        {
            string line = "";
            title = title + " ";
            line += title;
            // Headers are padded with '#' to 72 characters (12 x 6). For example, "Summary " is 8
            // characters, followed by 64 '#'. A title of 72 characters or more makes the repeat
            // count negative and throws.
            line += string.Concat(Enumerable.Repeat("#", (summaryColWidth * numSummaryColumns) - title.Length));
            line += lineBreak;
            return line;
        }
        #region patient info section
        /// <summary>
        /// Generates the patient info section of the report.
        /// </summary>
        /// <returns></returns>
        private string GeneratePatientInfo()
        {
            /// <summary>
            /// Generates a formatted portion of the patient info section column.
            /// </summary>
            string GenerateDemographicColumn(string columnName, string value, int numColumns)
            {
                string column1 = columnName + value;
                // Each entry is padded to 24 characters per column it spans. A name plus value
                // longer than that is left unpadded.
                return column1 += string.Concat(Enumerable.Repeat(" ", Math.Max(0, patientInfoColWidth * numColumns - column1.Length)));
            }
            /// <summary>
            /// This generates the patient info seciton in a readable format.
            /// </summary>
            /// <returns></returns>
            string GenerateDemographics()
            {
                string demographics = "";
                //Initializes colllection for subsections in the demographic portion of the report.
                Dictionary<string, string> patientDetails = new Dictionary<string, string>();
                patientDetails.Add("Patient ID: ", patient.ID);
                patientDetails.Add("First name: ", patient.FirstName);
                patientDetails.Add("Surname: ", patient.LastName);
                patientDetails.Add("DOB: ", patient.BirthDate.ToString("yyyy-MM-dd"));
                patientDetails.Add("Height: ", patient.Height.ToString());
                patientDetails.Add("Weight: ", patient.Weight.ToString());
                //Sets gender.
                switch (patient.Gender)
                {
                    case Sex.male:
                        patientDetails.Add("Gender: ", "M"); break;
                    case Sex.female:
                        patientDetails.Add("Gender: ", "F"); break;
                    case Sex.unknown:
                        patientDetails.Add("Gender: ", "U"); break;
                }
                //Adds time of first and last tests from export as useful information.
                DateTime earliestTest = totalResults[0].TestDate;
                DateTime latestTest = totalResults.Last().TestDate;
                patientDetails.Add("Test Time: ", earliestTest.ToString(dateFormat) + " ~ " + latestTest.ToString(dateFormat));

                int cidx = 1;
                foreach (KeyValuePair<string, string> row in patientDetails)
                {
                    // Test Time spans two columns so that it fits both dates, e.g. "2024-01-01
                    // 08:00 ~ 2024-01-02 08:00".
                    demographics += row.Key == "Test Time: " ?
                    GenerateDemographicColumn(row.Key, row.Value, 2) :
                    GenerateDemographicColumn(row.Key, row.Value, 1);
                    // A line break follows every third entry. Entries come out in the order they
                    // were added, so Test Time, the seventh entry, starts the third line.
                    if (cidx % 3 == 0)
                        demographics += "\r\n";
                    ++cidx;
                }

                return demographics;
            }
            string patientSection = "";
            // This check follows GenerateDemographics being declared, but patient is already
            // dereferenced in GenerateReport before this point.
            if (patient == null)
                return patientSection;
            patientSection += GenerateHeader("Patient Info");
            patientSection += GenerateDemographics();
            return patientSection + lineBreak;
        }
        #endregion
        #region summary section
        /// <summary>
        /// Generates the summary portion of the report.
        /// </summary>
        /// <returns></returns>
        private string GenerateSummarySection(List<BenewareResult> results, string sectionName)
        {
            /// <summary>
            /// Generates the header for the subsection as a table.
            /// </summary>
            /// <returns></returns>
            string GenerateSummaryTableHeader()
            {
                string header = "";
                string[] columnNames = new string[] { "", "Min", "Average", "Max", "STDEV", "CV" };
                foreach (string columnName in columnNames)
                    header += columnName + string.Concat(Enumerable.Repeat(" ", summaryColWidth - columnName.Length));
                // The dashed rule is 72 characters, the same width as the section headers.
                header += "\r\n" + string.Concat(Enumerable.Repeat("-", summaryColWidth * numSummaryColumns));
                header += "\r\n";
                return header;
            }
            string summarySection = "";
            summarySection += GenerateSectionInfo();
            summarySection += GenerateSummaryTableHeader();
            // The time-range line, column header and rows are appended in this order to form one
            // block per Total, Day and Night.
            summarySection += GenerateTable(results);
            summarySection += lineBreak;
            return summarySection;

            //Used to generate section time consraints into a readable frormat.
            string GenerateSectionInfo()
            {
                string info = "";
                switch (sectionName)
                {
                    case "Total":
                        // Index 0 and Last() need at least one reading. GenerateReport has already
                        // read totalResults[0] before this runs.
                        DateTime earliestTest = results[0].TestDate;
                        DateTime latestTest = results.Last().TestDate;
                        info += sectionName + string.Format(" ({0} --> {1})", earliestTest.ToString(dateFormat), latestTest.ToString(dateFormat)) + lineBreak;
                        break;
                    case "Day":
                        // This printed range is fixed text and is not taken from the
                        // classification in GetResultsFromTable.
                        info += sectionName + " (05:01 --> 22:00)" + lineBreak;
                        break;
                    case "Night":
                        info += sectionName + " (22:00 --> 05:01)" + lineBreak;
                        break;
                }
                return info;
            }
        }
        /// <summary>
        /// Generates a row for the summary section of the report.
        /// </summary>
        internal static string GenerateSummaryRow(string[] inputs, bool isMBP, string minTestDate = "", string maxTestDate = "")
        {
            string summaryRow = "";
            for (int c = 0; c < inputs.Length; c++)
            {
                string column = "";
                // The min and max columns hold the value, then the time, then a trailing space
                // within 12 characters. "(HH:mm)" is 7 characters, so the value is padded to 4.
                // For example, "120" becomes "120 (08:15) ". With an empty time, the value is
                // padded to 11 and followed by one space.
                if (c == 1) //Generates min column and appends a testDate 
                    column = inputs[c] + string.Concat(Enumerable.Repeat(" ", summaryColWidth - inputs[c].Length - (minTestDate.Length + 1))) + minTestDate + " ";
                else if (c == 3) //Same but max index.
                    column = inputs[c] + string.Concat(Enumerable.Repeat(" ", summaryColWidth - inputs[c].Length - (maxTestDate.Length + 1))) + maxTestDate + " ";
                else
                    column = inputs[c] + string.Concat(Enumerable.Repeat(" ", summaryColWidth - inputs[c].Length));
                summaryRow += column;
            }
            return summaryRow += "\r\n";

        }
        /// <summary>
        /// Generates the summary table.
        /// </summary>
        /// <param name="results"></param>
        /// <returns></returns>
        private string GenerateTable(List<BenewareResult> results)
        {
            string rows = "";
            if (results.Count > 0) //Avoids produing empty rows with NaN results.
            {
                for (int r = 0; r < summaryRowNames.Length; r++)
                {
                    //Gets min, max, and average from the subsections results.
                    DateTime minTime = results.OrderBy(result => (int)result.TestResults[summaryRowNames[r]]).First().TestDate;
                    DateTime maxTime = results.OrderByDescending(result => (int)result.TestResults[summaryRowNames[r]]).First().TestDate;
                    int min = results.Min(result => (int)result.TestResults[summaryRowNames[r]]);
                    int max = results.Max(result => (int)result.TestResults[summaryRowNames[r]]);
                    double avg = results.Average(result => (int)result.TestResults[summaryRowNames[r]]);
                    // This divides by the count, not count - 1, so it is the population standard
                    // deviation. For readings 110 and 130 the average is 120 and the deviation is
                    // 10.
                    double stdev = results.Average(result => Math.Pow((int)result.TestResults[summaryRowNames[r]] - avg, 2)); //Keep exponent at 2 for SD.
                    stdev = Math.Sqrt(stdev); //Square root the result.
                    // For example, a deviation of 12 with an average of 120 gives 10.00 (percent).
                    // An average of zero would give infinity or NaN here.
                    double cv = stdev / avg * 100; //Multiply results of stdev and divide by the average to get your coefficient of variation.

                    //Assembles the summary row.
                    var summaryRowInputs = new string[] { summaryRowNames[r], min.ToString(), avg.ToString("N2"), max.ToString(), stdev.ToString("N2"), cv.ToString("N2") };
                    // Index 2 is MBP in summaryRowNames, and its row is written without the min
                    // and max times.
                    if (r == 2) //Generates a summary row that doesn't produce the date, for MBP.
                        rows += GenerateSummaryRow(summaryRowInputs,
                            true);
                    else //Generates a typical summary row,
                        rows += GenerateSummaryRow(summaryRowInputs,
                            false,
                            minTime.ToString("(HH:mm)"),
                            maxTime.ToString("(HH:mm)"));
                }
            }
            else //Generates a table that indicates the lack of results.
                for (int r = 0; r < summaryRowNames.Length; r++)
                {
                    // With no readings, every row shows "#" and no times. This keeps Min, Max and
                    // Average off an empty list, where they would throw.
                    var summaryRowInputs = new string[] { summaryRowNames[r], "#", "#", "#", "#", "#" };
                    rows += GenerateSummaryRow(summaryRowInputs, true);
                }
            return rows;
        }
        /// <summary>
        /// Generates the summary section of the report.
        /// </summary>
        /// <returns></returns>
        private string GenerateSummary()
        {
            string summary = "";
            //Avoids generating a summary without a results table.
            if (generatedTable == null)
                return summary;

            summary += GenerateHeader("Summary");
            summary += GenerateSummarySection(totalResults, "Total");
            summary += GenerateSummarySection(dayResults, "Day");
            summary += GenerateSummarySection(nightResults, "Night");
            return summary;
        }
        #endregion
        #region interpretation section
        /// <summary>
        /// Generates the interpretation section of the report.
        /// </summary>
        /// <returns></returns>
        private string GenerateInterpretation()
        {
            string interpretation = "";
            interpretation += GenerateHeader("Interpretation");
            // The first interpretation line is written as a heading and the rest are tab-indented.
            // Without an interpretation line the section is left empty.
            interpretation += interpretationLines.FirstOrDefault() + "\r\n";
            for (int t = 1; t < interpretationLines.Count; t++)
                interpretation += "\t" + interpretationLines[t] + "\r\n";
            return interpretation;
        }
        #endregion
        #region results prases
        /// <summary>
        /// Converts the datatable to result objects and splits them up by time they were taken.
        /// </summary>
        /// <returns></returns>
        private void GetResultsFromTable()
        {
            foreach (DataRow row in generatedTable.Rows)
            {
                BenewareResult result;
                try //try to save the row as a benewareresult.
                {
                    result = new BenewareResult((string)row[0], (string)row[1], (string)row[2], (string)row[3], (string)row[4]);
                }
                catch
                {
                    // Any parse failure in a row becomes this ArgumentException and the underlying
                    // exception is discarded, so the constructor never returns a partially filled
                    // report.
                    throw new ArgumentException("Invalid results supplied. Please only use this classwith Beneware GDT output files.");
                }
                //Results taken outside of the 5am - 10pm timeframe are treated as night results.
                if (result.TestDate.Hour >= 5 && (result.TestDate.Hour > 5 || result.TestDate.Minute > 1) &&
                    result.TestDate.Hour < 22)
                    dayResults.Add(result);
                else
                    nightResults.Add(result);
                totalResults.Add(result);
            }
        }
        #endregion
        #endregion
        /// <summary>
        /// Split the reports into sub methods
        /// </summary>
        /// <returns></returns>
        private string GenerateReport()
        {
            string report = "";
            GetResultsFromTable();
            // This must follow GetResultsFromTable, which fills totalResults. It throws if no
            // result line was read, because index 0 does not exist.
            patient.TestDateTime = totalResults[0].TestDate;
            report += GeneratePatientInfo();
            report += GenerateSummary();
            report += GenerateInterpretation();
            return report;
        }
    }
}
