/*
 * Attaches extra per-test state to Test objects from the device library by keeping a
 * `TestExtensionInfo` for each test in an identity-keyed dictionary, then exposes that state
 * through extension methods that forward to the stored info. Tests usually enter the map through
 * `CreateTest`, either new from a device software or rebuilt from a SQLite row, which calls
 * `IncludeTest` and then `ExtendIfNeeded`. `ExtendIfNeeded` also records the same info object in
 * the matching type-specific map. Most accessors index the map directly, so calling them on a test
 * that was never included throws `KeyNotFoundException`. The file also defines event argument
 * classes and enums for test start, finish, schedule status and actions.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using BobsMethods;
using DeviceInterfaces;
using Shared;

namespace VALRARIX.Client {
	public static class TestExtension {
		// This is the one and only place that maps TestExtensionInfo to a test.
		internal static Dictionary<Test, TestExtensionInfo> ExtensionMapping = new Dictionary<Test, TestExtensionInfo>(ReferenceEqualityComparer.Instance);

		// Private! If a test was re-created as an ECG from a spirometry, then in theory it will
		// have an ECGExtension but the mapping will be incomplete or corrupted.
		// Therefore, this method is private and is only to be called from an INCLUDE method.
		private static TestExtensionInfo ExtendIfNeeded(Test test) {
			TestExtensionInfo result;
			// With no entry yet, the runtime type is checked in the order shown and the first
			// matching branch wins. A type matching none of them throws before anything is added
			// to either map.
			if (!ExtensionMapping.TryGetValue(test, out result)) {
				// Conversion, precedence DO NOT CHANGE.
				if (test is ECG ecg) {
					result = new ECGExtensionInfo(ecg);
					ECGExtension.ExtensionMapping[ecg] = (ECGExtensionInfo)result;
				} else if (test is Spirometry spirometry) {
					result = new SpirometryExtensionInfo(spirometry);
					SpirometryExtension.ExtensionMapping[spirometry] = (SpirometryExtensionInfo)result;
				} else if (test is ABPM abpm) {
					result = new ABPMExtensionInfo(abpm);
					ABPMExtension.ExtensionMapping[abpm] = (ABPMExtensionInfo)result;
				} else if (test is HiddenTest hidden) {
					result = new HiddenTestExtensionInfo(hidden);
					HiddenTestExtension.ExtensionMapping[hidden] = (HiddenTestExtensionInfo)result;
				} else {
					throw new NotImplementedException();
				}

				// `Add` cannot meet a duplicate here, because `TryGetValue` above found no entry
				// for this instance.
				ExtensionMapping.Add(test, result);
			}
			return result;
		}

		private static void IncludeTest(Test includeMe, DateTime? dateUploaded, DateTime? dateArchived) {
			Shared.LoggingNote(LoggingLevel.DEBUG, "TestExtension.IncludeTest");

			// A test that is already included keeps its existing dates, and the dates passed in
			// are ignored.
			if (!ExtensionMapping.ContainsKey(includeMe)) {
				// Create a default extension info for this kind of test
				ExtendIfNeeded(includeMe).SetDateUploaded(dateUploaded);
				// The second call finds the entry created by the first call and returns that same
				// info object.
				ExtendIfNeeded(includeMe).SetDateArchived(dateArchived);
			}
		}

		public static Test CreateTest(DeviceSoftware software, TestTypeEnum testType, DateTime? dateUploaded, DateTime? dateArchived) {
			Shared.LoggingNote(LoggingLevel.DEBUG, "TestExtension.CreateTest (new)");

			if (software == null) {
				throw new ArgumentNullException(nameof(software));
			}
			// Only ECG, Spirometry, ABPM and OAE pass. Any other value, including a combination of
			// values, throws.
			if (testType != TestTypeEnum.ECG && testType != TestTypeEnum.Spirometry && testType != TestTypeEnum.ABPM && !(testType == TestTypeEnum.OAE)) {
				throw new ArgumentException("Must have exactly one flag", nameof(testType));
			}

			Test result = software.CreateTest(testType);
			IncludeTest(result, dateUploaded, dateArchived);
			return result;
		}

		public static Test CreateTest(SQLiteDataReader reader, SQLiteCommand cmdSite, RijndaelManaged rij) {
			Shared.LoggingNote(LoggingLevel.DEBUG, "TestExtension.CreateTest (from database)");

			// The `TestType` column text is parsed case-sensitively, so "ecg" would fail where
			// "ECG" succeeds.
			if (!Enum.TryParse((String)reader["TestType"], false, out TestTypeEnum tt)) {
				throw new NotImplementedException(string.Format("{0} not implemented for \"{1}\".", nameof(CreateTest), reader["TestType"]));
			}

			Test result = null;
			String software = (String)reader["Software"];
			// A software name that is missing from `Settings.DeviceIntegrations` leaves `tool`
			// null, so the null check on `result` below keeps `tool` from being used in that case.
			if (!Settings.DeviceIntegrations.TryGetValue(software, out DeviceSoftware tool)) {
				// A software has been removed!
				// Create a hidden test, which will be seen in the browser as "unrecognised". The only action
				// on such a test is that it can be locally archived.
				result = new HiddenTest(tt);
			}

			if (result == null) {
				// Does the right kind of device exist?
				if (!tool.TestTypes.Contains(tt)) {
					throw new NotImplementedException(string.Format("{0} not implemented for \"{1}\" in \"{2}\".", nameof(CreateTest), tt, software));
				}

				result = tool.CreateTest(tt);
			}
			// `as DateTime?` yields null for a `DBNull` or non-date column value, so empty date
			// columns become null dates. `Populate` must come after `IncludeTest`, because it
			// indexes the map.
			IncludeTest(result, reader["DateUploaded"] as DateTime?, reader["ArchiveFlag"] as DateTime?);
			Populate(result, reader, cmdSite, rij);
			return result;
		}

		public static VALRARIX.Client.Patient GetPatient(this Test test) {
			return ExtensionMapping[test].GetPatient();
		}
		public static void Delete(this Test test, SQLiteCommand cmdSite) {
			ExtensionMapping[test].Delete(cmdSite);
		}
		public static DateTime? GetDateArchived(this Test test) {
			return ExtensionMapping[test].GetDateArchived();
		}
		public static DateTime? GetDateUploaded(this Test test) {
			return ExtensionMapping[test].GetDateUploaded();
		}
		
		internal static IRecorder GetRecording(this Test test) {
			// `== true` makes a null from `?.` count as false. A test therefore counts as a
			// recording only when it implements `IRecorder` and `UsesIRecorder` is set.
			return (test as IRecorder)?.UsesIRecorder == true ? (IRecorder)test : null;
		}
		public static bool IsRecording(this Test test) {
			return GetRecording(test) != null;
		}

		public static bool DoesRecordingRequireListItem(this Test test) {
			IRecorder r = GetRecording(test);
			// This is true for a test that is not a recording, for a completed recording, or when
			// the recorder needs exact session details to retrieve data.
			return r == null || test.State == Test.StateEnum.Completed || r.RecordingRetrievalRequiresExactSessionDetails;
		}

		public static bool WasRecordingStarted(this Test test) {
			IRecorder r = GetRecording(test);
			if (r == null) {
				return false;
			}

			// `DateTime.MinValue` marks a recording whose start time was never set.
			return r.StartRecordingDateTime != DateTime.MinValue;
		}

		public static bool WasRecordingFinished(this Test test) {
			if (GetRecording(test) == null) {
				return false;
			}
			return (test.State == Test.StateEnum.Completed);
		}

		public static byte[] GetFile(this Test test, String fileID, SQLiteCommand cmdSite) {
			return ExtensionMapping[test].GetFileFromDatabase(fileID, cmdSite);
		}

		public static bool GetHasPDF(this Test test) {
			return ExtensionMapping[test].GetHasPDF();
		}
		public static bool GetIsArchived(this Test test) {
			return ExtensionMapping[test].GetIsArchived();
		}
		public static bool IsScheduled(this Test test) {
			// This needs no map entry. For example, ID 42 with type ECG is looked up as "42-ECG".
			return Settings.IndexedScheduledTests.ContainsKey(String.Format("{0}-{1}", test.ID, test.TestType));
		}
		public static string GetLocalID(this Test test) {
			return ExtensionMapping[test].GetLocalID();
		}
		public static long GetNumericID(this Test test) {
			return ExtensionMapping[test].GetNumericID();
		}
		public static byte[] GetPDF(this Test test) {
			return ExtensionMapping[test].GetPDF();
		}
		public static bool GetSaved(this Test test) {
			return ExtensionMapping[test].GetSaved();
		}
		public static void Populate(this Test test, SQLiteCommand cmdSite, RijndaelManaged rij) {
			ExtensionMapping[test].Populate(cmdSite, rij);
		}
		public static void Populate(this Test test, SQLiteDataReader reader, SQLiteCommand cmdSite, RijndaelManaged rij) {
			ExtensionMapping[test].Populate(reader, cmdSite, rij);
		}
		public static void Save(this Test test, SQLiteCommand cmdSite, RijndaelManaged rij) {
			ExtensionMapping[test].Save(cmdSite, rij);
		}
		public static void SetArchiveFlag(this Test test, DateTime? toArchiveDate, SQLiteCommand cmdSite) {
			ExtensionMapping[test].SetArchiveFlag(toArchiveDate, cmdSite);
		}
		public static void SetDateUploaded(this Test test, DateTime? value) {
			// Unlike the getters, this uses `ExtendIfNeeded`, so it works on a test not yet in the
			// map and creates its entry.
			ExtendIfNeeded(test).SetDateUploaded(value);
		}
		public static void SetFile(this Test test, String fileID, byte[] fileContent, SQLiteCommand cmdSite) {
			ExtensionMapping[test].SetFile(fileID, fileContent, cmdSite);
		}
		public static void SetNumericID(this Test test, long value) {
			// Like `SetDateUploaded`, this creates the entry when it is missing instead of
			// throwing.
			ExtendIfNeeded(test).SetNumericID(value);
		}
		public static void SetPDF(this Test test, byte[] value, SQLiteCommand cmdSite) {
			ExtensionMapping[test].SetPDF(value, cmdSite);
		}
		public static void SetToUpload(this Test test, SQLiteCommand cmdSite) {
			ExtensionMapping[test].SetToUpload(cmdSite);
		}
		public static void SetSaved(this Test test) {
			ExtensionMapping[test].SetSaved();
		}
		public static string ToJSON(this Test test) {
			return ExtensionMapping[test].ToJSON();
		}
		public static bool CanUpload(this Test test) {
			return ExtensionMapping[test].CanUpload();
		}

		public static bool GetPerformUpload(this Test test) {
			return ExtensionMapping[test].GetPerformUpload();
		}

		public static void SetPerformUpload(this Test test, bool value) {
			ExtensionMapping[test].SetPerformUpload(value);
		}

	}

	/// <summary>
	/// `Action` and `ChangeDetected` stay writable after construction, while `State` is fixed by
	/// the constructor.
	/// </summary>
	public class TestFinishedEventArgs : EventArgs {
		public TestActionFlags Action;
		public bool ChangeDetected;

		public readonly TestStatusEnum State;

		public TestFinishedEventArgs(TestActionFlags action, bool changeDetected, TestStatusEnum state) {
			this.Action = action;
			this.ChangeDetected = changeDetected;
			this.State = state;
		}
	}

	class TestStartedEventArgs : EventArgs {
		/// <summary>
		/// `Cancel` starts false, and a receiver of the event can set it.
		/// </summary>
		public bool Cancel;
		public TestStartedEventArgs() { }
	}

	public enum ScheduleStatusEnum : byte {
		Manual = 0, Scheduled = 1, Open = 2
	}

	/// <summary>
	/// Being flags, the values combine, so Perform together with Review is 3.
	/// </summary>
	[Flags]
	public enum TestActionFlags : byte {
		None = 0, Perform = 1, Review = 2
	}

	/// <summary>
	/// The values are implicit: Cancelled is 0, Done is 1 and Error is 2.
	/// </summary>
	public enum TestStatusEnum : int {
		Cancelled, Done, Error
	}

}
