using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using CefSharp.WinForms;
using CloudSql;
using DeviceInterfaces;
using Microsoft.Win32;
using NUnit.Framework;
using VALRARIX.Client;

namespace UnitTestSpec
{
	using Shared = VALRARIX.Shared;

	/// <summary>
	/// The client's everyday jobs after sign-in (023), as its pages reach them through the objects
	/// they bind (cefSharp_Lists, cefSharp_Patient, cefSharp_Summary, cefSharp_Common) and as the
	/// tray and Windows reach them, against the cloud stand-in (stubs/cloud, started by .ci/run).
	/// The client runs here as Main runs it once its start checks are done: the VALRARIXForm on a
	/// UI thread of its own, then RunBeforeExit (and the sleep restarter) when it closes. A site is
	/// signed up from the login page; the licence stand-in grants no licence, so the client stays
	/// on the no-licence page, and the tests go on from where the program goes once a licence lets
	/// it (OnPinEntered: the patients loaded, the dashboard shown). Jobs behind the cloud-sync
	/// licence check are refused there, and their work after the check is run as the sync runs it.
	/// The client's data folder is this fixture's own; one already there is moved aside meanwhile.
	/// </summary>
	[NonParallelizable]
	class EvlaLor_JobsTest
	{
		private const string Password = "jobs password", Pin = "2468";
		private const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		private static readonly Type Program = typeof(Settings).Assembly.GetType("VALRARIX.Client.Program", true);
		private const string WspKey = @"SOFTWARE\WSP\VERS";

		private static readonly ThreadExceptionEventHandler HandleThread = (ThreadExceptionEventHandler)Delegate.CreateDelegate(typeof(ThreadExceptionEventHandler), Program.GetMethod("HandleThread", Any));

		private string SiteID, MovedAside;
		private VALRARIXForm Form;
		private Thread UiThread;

		#region The client as Main runs it

		private static object Get(Type type, string name, object instance = null) => type.GetField(name, Any).GetValue(instance);
		private static void Set(Type type, string name, object value, object instance = null) => type.GetField(name, Any).SetValue(instance, value);

		private static object Run(Type type, string name, object instance, params object[] args)
		{
			try
			{
				return type.GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(instance, args);
			}
			catch (TargetInvocationException ex)
			{
				ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
				throw;
			}
		}

		/// <summary>
		/// Main's steps from the browser's setup on (the HTML folder beside the program), then its
		/// form until it closes, RunBeforeExit, and the sleep restarter when sleep closed it.
		/// </summary>
		private void StartClient()
		{
			if (!(bool)Get(Program, "WasCefSharpSetup"))
				Run(Program, "SetupCefSharp", null, Path.Combine(Shared.PROGRAM_FOLDER, "HTML"));
			Set(Program, "DoDatabaseBackupOnClose", 1);
			Set(Program, "GotGlobalSemaphore", true);
			Set(Program, "_IsVisibleNotificationState", true);
			Set(Program, "AlreadySetToSleep", 0);
			Set(Program, "OnSessionSwitch_IsIn", 0);
			Set(typeof(VALRARIXForm), "AllowQuit", false);
			Form = null;
			var shown = new ManualResetEventSlim();
			UiThread = new Thread(() =>
			{
				Application.ThreadException -= HandleThread;
				Application.ThreadException += HandleThread;
				if ((int)Get(Program, "AlreadySetToSleep") == 0)
				{
					Form = new VALRARIXForm();
					Set(Program, "MainForm", Form);
					Form.Shown += (s, e) => shown.Set();
					// The process's end stops the window's push-message subscription.
					Form.FormClosed += (s, e) => ((CancellationTokenSource)Get(typeof(VALRARIXForm), "SSETokenSource", s))?.Cancel();
					Application.Run(Form);
				}
				Run(Program, "RunBeforeExit", null);
				if ((int)Get(Program, "AlreadySetToSleep") == 1)
					Run(Program, "StartSleepRestarter", null);
			});
			UiThread.SetApartmentState(ApartmentState.STA);
			UiThread.Start();
			Assert.IsTrue(shown.Wait(60000), "the client's window did not show");
		}

		/// <summary>Waits for the client to end (its form closed and Main's last steps run).</summary>
		private void WaitClientEnded()
		{
			Assert.IsTrue(UiThread.Join(60000), "the client did not end");
			UiThread = null;
			// The process's end also stops the window's pipe listener (ListenAtVALRARIXInstancePipeAsync),
			// which goes on while AlreadySetToSleep is 0: one still waiting is woken to see it.
			Set(Program, "AlreadySetToSleep", 1);
			string pipeName = (string)typeof(VALRARIXForm).GetProperty("VALRARIXInstancePipeName", Any).GetValue(null);
			for (int i = 0; i < 20; i++)
				using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, System.IO.Pipes.PipeDirection.InOut))
				{
					try
					{
						pipe.Connect(500);
					}
					catch (TimeoutException)
					{
						break;
					}
					BobsMethods.Misc.SendPipeMessage(pipe, "ended", false);
					Thread.Sleep(200);
				}
		}

		private void OnUiThread(Action action) => Form.Invoke(action);

		private void ClickTray(string menuItem)
		{
			var item = (MenuItem)Get(typeof(VALRARIXForm), menuItem, Form);
			OnUiThread(item.PerformClick);
		}

		private ChromiumWebBrowser Browser => (ChromiumWebBrowser)Get(typeof(VALRARIXForm), "Browser", Form);

		/// <summary>A page's call: binds the object as the page does, then calls its method by the name the page uses.</summary>
		private object Page(string objectName, string method, params object[] args)
		{
			Assert.IsTrue(Browser.JavascriptObjectRepository.BindObjectAsync(objectName).GetAwaiter().GetResult());
			return Browser.JavascriptObjectRepository.CallAsync(objectName, method, args).GetAwaiter().GetResult();
		}

		/// <summary>What the page's JSON.parse makes of a page call's answer.</summary>
		private static object Json(object json) => new JavaScriptSerializer().DeserializeObject((string)json);

		#endregion

		/// <summary>The device leaves its site in the cloud, so another site may register it.</summary>
		private static void ForgetDevice() =>
			CloudSqlMisc.OpenNonQuery("DELETE FROM `Device` WHERE `DeviceID` = @DeviceID AND `Program` = 'valrarix-client';", null,
				new CloudSqlParameter("@DeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID });

		[OneTimeSetUp]
		public void SignUp()
		{
			ForgetDevice();
			Settings.SetSharedProperties();
			if (Directory.Exists(Settings.DATA_FOLDER))
			{
				MovedAside = Settings.DATA_FOLDER + ".beforejobs";
				Directory.Move(Settings.DATA_FOLDER, MovedAside);
			}
			Directory.CreateDirectory(Settings.DATA_FOLDER);
			// A new process holds no key, site or settings yet.
			foreach (string field in new[] { "_PasswordKey", "_SiteID", "_SiteDetails", "CurrentSettings" })
				Set(typeof(Settings), field, null);
			// Setup's database (032, stubs/setup), then Main: the settings, the plug-ins (WinSpiroPRO,
			// its stand-in program registered as SpirometryPluginTest registers it).
			Settings.CreateLocalDatabase();
			Settings.CurrentSettings = Settings.GetUserSettings(null);
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(WspKey))
				key.SetValue("Path", Path.Combine(Shared.PROGRAM_FOLDER, "devices", "winspiroPRO"));
			Settings.DeviceIntegrations.Clear();
			Run(Program, "CurrentDomain_AssemblyLoad", null, (object)null, new AssemblyLoadEventArgs(Assembly.LoadFrom(Path.Combine(Shared.PROGRAM_FOLDER, "WinSpiroPROInterface.dll"))));
			StartClient();
			StringAssert.StartsWith("internal://local/eula.html", Browser.Address);

			// The EULA, then a new site signed up on the login page. No licence is granted.
			Page("cefSharp_Login", "confirmEULA", true);
			SiteID = "jobs" + DateTime.UtcNow.Ticks.ToString("x");
			Assert.AreEqual(1, Page("cefSharp_Login", "signupAsync", "Jobs Practice", "", "Dr Jobs", "0400 000 000", "jobs@example.com", SiteID, Password, Pin));
			Assert.IsTrue(Settings.IsPinnedIn());
			StringAssert.StartsWith("internal://local/nolicence.html", Browser.Address);
			// As OnPinEntered goes on once licensed.
			Settings.RefreshPatients(null);
			Form.LoadBrowserPage(VALRARIXForm.AvailablePageEnum.Home);
		}

		[OneTimeTearDown]
		public void PutDataBack()
		{
			if (UiThread != null)
			{
				ClickTray("menuQuit");
				WaitClientEnded();
			}
			// The closed window no longer hears the settings' events.
			Settings.PinEntered = Settings.PinExited = Settings.LoggedOut = null;
			Set(Program, "MainForm", null);
			Settings.Logout();
			Settings.ClearPatients();
			Settings.DeviceIntegrations.Clear();
			ForgetDevice();
			Shared.FlushLogger();
			SQLiteConnection.ClearAllPools();
			Directory.Delete(Settings.DATA_FOLDER, true);
			if (MovedAside != null)
				Directory.Move(MovedAside, Settings.DATA_FOLDER);
		}

		#region Patients and tests as the client keeps them

		private static IDictionary<string, object> Find(object list, long id) =>
			((object[])list).Cast<IDictionary<string, object>>().SingleOrDefault(p => Convert.ToInt64(p["id"]) == id);

		/// <summary>A patient added on the dashboard; its id.</summary>
		private long AddPatient(string lastName, string firstName, string dob)
		{
			var patient = (IDictionary<string, object>)Json(Page("cefSharp_Patient", "addPatient", lastName, firstName, dob, "Female", "170", "70", "Asian", "5", "Quit"));
			return Convert.ToInt64(patient["id"]);
		}

		/// <summary>
		/// A WinSpiroPRO session of the patient, recorded at the given time and kept as StartTest
		/// keeps a performed test (Patient.AddTest), then marked for upload as the page's Upload
		/// does (StartTestUpload) when asked.
		/// </summary>
		private static Test AddTest(long patientID, DateTime recorded, bool upload)
		{
			Patient patient = Settings.IndexedPatients[patientID];
			Test test = TestExtension.CreateTest(Settings.DeviceIntegrations["WinSpiro"], TestTypeEnum.Spirometry, null, null);
			test.PopulateFrom(patient);
			test.TestDateTime = recorded;
			test.AddFile("pdf", new byte[] { 0x25, 0x50, 0x44, 0x46 });
			Assert.IsTrue(patient.AddTest(test));
			if (upload)
				test.SetToUpload(null);
			return test;
		}

		private static long Count(string sql, params SQLiteParameter[] parameters)
		{
			using (var connection = new SQLiteConnection(Settings.GetSiteConnectionString()))
			using (SQLiteCommand command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = sql;
				command.Parameters.AddRange(parameters);
				return (long)command.ExecuteScalar();
			}
		}

		#endregion

		[Test]
		public void AddPatient_EveryFieldStoredAndAFutureBirthRefused()
		{
			var added = (IDictionary<string, object>)Json(Page("cefSharp_Patient", "addPatient", "O'Brien", "Maeve", "1961-07-14", "Female", "168", "61", "Caucasian", "12", "Quit"));
			long id = Convert.ToInt64(added["id"]);

			// Read back from the site database, as the next PIN entry loads it.
			Settings.RefreshPatients(null);
			var patient = Find(Json(Page("cefSharp_Lists", "getPatients")), id);
			Assert.AreEqual("O'Brien", patient["lastName"]);
			Assert.AreEqual("Maeve", patient["firstName"]);
			Assert.AreEqual("1961-07-14", patient["dob"]);
			Assert.AreEqual("Female", patient["gender"]);
			Assert.AreEqual(168, Convert.ToDouble(patient["height"]));
			Assert.AreEqual(61, Convert.ToDouble(patient["weightKG"]));
			Assert.AreEqual("Caucasian", patient["race"]);
			Assert.AreEqual(12, patient["packYears"]);
			Assert.AreEqual("Quit", patient["smokingStatus"]);
			Assert.AreEqual("Manual", patient["status"]);

			int count = Settings.Patients.Count;
			var ex = Assert.Throws<InvalidOperationException>(() => Page("cefSharp_Patient", "addPatient", "Later", "Lou", DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), "Male", "", "", "", "", ""));
			StringAssert.Contains("impossible demographics", ex.Message);
			Settings.RefreshPatients(null);
			Assert.AreEqual(count, Settings.Patients.Count);
		}

		[Test]
		public void SavePatient_TrueWhenChangedFalseWhenNot()
		{
			long id = AddPatient("Edits", "Eddie", "1950-01-02");
			object[] changed = { id, "Edits", "Eddie", "1950-01-02", "Male", "181", "90", "Black", "3", "Yes" };

			Assert.AreEqual(true, Page("cefSharp_Patient", "savePatient", changed));
			Settings.RefreshPatients(null);
			var patient = Find(Json(Page("cefSharp_Lists", "getPatients")), id);
			Assert.AreEqual("Male", patient["gender"]);
			Assert.AreEqual(181, Convert.ToDouble(patient["height"]));
			Assert.AreEqual("Black", patient["race"]);

			// Saved again as the page shows it (showPatient fills every field from the list): nothing changed, the smoking status kept.
			var shown = new[] { "lastName", "firstName", "dob", "gender", "height", "weightKG", "race", "packYears", "smokingStatus" }.Select(k => (object)Convert.ToString(patient[k]));
			Assert.AreEqual(false, Page("cefSharp_Patient", "savePatient", new object[] { id }.Concat(shown).ToArray()));
			Assert.AreEqual(SmokingEnum.Yes, Settings.IndexedPatients[id].SmokingStatus);
		}

		[Test]
		public void GetPatients_TheListThePageReadsInNameOrder()
		{
			long zed = AddPatient("Zzlast", "Zed", "1990-03-04"), abel = AddPatient("Aafirst", "Abel", "1991-05-06");

			var list = ((object[])Json(Page("cefSharp_Lists", "getPatients"))).Cast<IDictionary<string, object>>().Select(p => Convert.ToInt64(p["id"])).ToList();

			Assert.AreEqual(0, list.IndexOf(abel));
			Assert.AreEqual(list.Count - 1, list.IndexOf(zed));
		}

		[Test]
		public void GetTests_ThePatientsTestsThePageReads()
		{
			long id = AddPatient("Tested", "Tess", "1980-08-08");
			Test test = AddTest(id, DateTime.Now.AddMinutes(-5), false);

			var tests = (object[])Json(Page("cefSharp_Lists", "getTests", id));

			var only = (IDictionary<string, object>)tests.Single();
			Assert.AreEqual(test.GetLocalID(), only["id"]);
			Assert.AreEqual("Spirometry", only["type"]);
			Assert.AreEqual("WinSpiro", only["software"]);
			CollectionAssert.AreEqual(new[] { "pdf" }, (object[])only["fileType"]);
			Assert.AreEqual(false, only["allowUpload"]);
			// The page offers Review only where this is true.
			Assert.AreEqual(true, only["canReview"]);
		}

		[Test]
		public void TestTypes_OfferTheInstalledPlugInsSoftware()
		{
			var types = (IDictionary<string, object>)Json(Page("cefSharp_Lists", "getTestTypes"));

			CollectionAssert.AreEquivalent(new[] { "spirometry" }, types.Keys);
			var winSpiro = (IDictionary<string, object>)((IDictionary<string, object>)types["spirometry"])["WinSpiro"];
			Assert.AreEqual("WinSpiroPRO", winSpiro["name"]);
			Assert.AreEqual("MIR", winSpiro["vendor"]);
		}

		[Test]
		public void ArchivePatient_WithoutTestsDeletedWithTestsArchived()
		{
			long untested = AddPatient("Gone", "Gail", "1970-01-01"), tested = AddPatient("Kept", "Kim", "1971-01-01");
			Test test = AddTest(tested, DateTime.Now.AddHours(-1), false);

			Assert.AreEqual(true, Page("cefSharp_Patient", "deletePatientAsync", untested));
			Assert.AreEqual(false, Page("cefSharp_Patient", "deletePatientAsync", tested));

			Settings.RefreshPatients(null);
			var list = Json(Page("cefSharp_Lists", "getPatients"));
			Assert.IsNull(Find(list, untested));
			Assert.AreEqual(true, Find(list, tested)["isArchived"]);
			Assert.AreEqual(true, ((IDictionary<string, object>)((object[])Json(Page("cefSharp_Lists", "getTests", tested))).Single())["isArchived"]);
		}

		[Test, Order(1)]
		public void Dashboard_SevenDayGraphCompletedAndImprovedFromTheSitesTests()
		{
			// Only tests marked for upload count: three this week (two today), two the week before.
			// It runs first, before other tests add theirs.
			long id = AddPatient("Counted", "Cora", "1960-06-06");
			AddTest(id, DateTime.Today.AddHours(1), true);
			AddTest(id, DateTime.Today.AddHours(2), true);
			AddTest(id, DateTime.Today.AddDays(-2).AddHours(3), true);
			AddTest(id, DateTime.Today.AddDays(-9).AddHours(3), true);
			AddTest(id, DateTime.Today.AddDays(-10).AddHours(3), true);
			AddTest(id, DateTime.Today.AddHours(3), false);

			string[] graph = ((string)Page("cefSharp_Summary", "getGraph")).Split('\n');
			Assert.AreEqual("date,total", graph[0]);
			Assert.AreEqual(8, graph.Length);
			Assert.AreEqual(DateTime.Today.AddDays(-6).ToString("yyyy-MM-dd"), graph[1].Split(',')[0]);
			Assert.AreEqual(DateTime.Today.ToString("yyyy-MM-dd") + ",2", graph[7]);
			Assert.AreEqual(DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd") + ",1", graph[5]);
			Assert.AreEqual(3, Page("cefSharp_Summary", "getCompletedReportCount"));
			Assert.AreEqual(50, Page("cefSharp_Summary", "getPercentageImproved"));
		}

		private static IDictionary<string, object> JsonObject(object json) => (IDictionary<string, object>)Json(json);

		[Test]
		public void Settings_DefaultsCurrentAndSaveWithTheAutostartRunEntry()
		{
			var defaults = JsonObject(Page("cefSharp_Common", "getDefaultsSettings"));
			Assert.AreEqual((int)Settings.AutoStartSoftwareEnum.YesButMinimized, defaults["AutoStartSoftware"]);
			Assert.AreEqual(true, defaults["MinimiseAfterReport"]);
			Assert.IsFalse(defaults.ContainsKey("Key"));

			// The page sends back the values it changed.
			Page("cefSharp_Common", "saveSettings", new Dictionary<string, object> { { "AutoStartSoftware", 2 }, { "MinimiseAfterReport", false } });

			var current = JsonObject(Page("cefSharp_Common", "getCurrentSettings"));
			Assert.AreEqual(2, current["AutoStartSoftware"]);
			Assert.AreEqual(false, current["MinimiseAfterReport"]);
			Assert.AreEqual(SiteID, current["Username"]);
			using (RegistryKey run = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
				Assert.AreEqual("\"" + Path.Combine(Shared.PROGRAM_FOLDER, "EvlaLor.exe") + "\"", run.GetValue("valrarix-client"));

			Page("cefSharp_Common", "saveSettings", new Dictionary<string, object> { { "AutoStartSoftware", 0 } });
			using (RegistryKey run = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
				Assert.IsNull(run.GetValue("valrarix-client"));
			Page("cefSharp_Common", "saveSettings", new Dictionary<string, object> { { "AutoStartSoftware", 1 }, { "MinimiseAfterReport", true } });
		}

		[Test]
		public void Settings_ResetWarningsShowsThePromptsAgain()
		{
			Page("cefSharp_Common", "saveSettings", new Dictionary<string, object> { { "HideArchiveWarning", true }, { "HideUploadWarning", true } });
			Assert.AreEqual(true, JsonObject(Page("cefSharp_Common", "getCurrentSettings"))["HideUploadWarning"]);

			Page("cefSharp_Common", "btnOptionsGeneral_ResetWarnings_Click", null, null);

			var current = JsonObject(Page("cefSharp_Common", "getCurrentSettings"));
			Assert.AreEqual(false, current["HideArchiveWarning"]);
			Assert.AreEqual(false, current["HideUploadWarning"]);
		}

		/// <summary>The rows a setting has in the database that keeps it, by the SID they are under.</summary>
		private static List<string> SettingRows(string setting)
		{
			var rows = new List<string>();
			foreach (string database in new[] { Settings.DATABASE_LOCATION, Settings.GetSiteDatabasePath() })
				using (var connection = new SQLiteConnection(Settings.GetConnectionString(false, database)))
				using (SQLiteCommand command = connection.CreateCommand())
				{
					connection.Open();
					command.CommandText = "SELECT [UserID] FROM [ShortSettings] WHERE [Setting] = @Setting;";
					command.Parameters.Add(new SQLiteParameter("@Setting", setting));
					using (SQLiteDataReader reader = command.ExecuteReader())
						while (reader.Read())
						{
							var sid = (byte[])reader["UserID"];
							rows.Add((database == Settings.DATABASE_LOCATION ? "VALRARIX " : "site ") + (sid.SequenceEqual(Shared.LOCAL_SID) ? "machine" : sid.SequenceEqual(Shared.CURRENT_SID) ? "user" : "other"));
						}
				}
			return rows;
		}

		[Test]
		public void SettingRows_PerUserAndPerMachine()
		{
			// A user's setting under the user, in the site's database; a machine-wide one under
			// the machine; a value equal to the default leaves no row of the user's.
			Page("cefSharp_Common", "saveSettings", new Dictionary<string, object> { { "IncludeArchived", true }, { "HidePDFMessage", true } });
			CollectionAssert.Contains(SettingRows("HidePDFMessage"), "site user");
			CollectionAssert.AreEqual(new[] { "site machine" }, SettingRows("IncludeArchived"));

			Page("cefSharp_Common", "saveSettings", new Dictionary<string, object> { { "HidePDFMessage", false } });
			CollectionAssert.DoesNotContain(SettingRows("HidePDFMessage"), "site user");
			Assert.AreEqual(false, Settings.CurrentSettings[Settings.UserSettings.HidePDFMessage]);
			Page("cefSharp_Common", "saveSettings", new Dictionary<string, object> { { "IncludeArchived", false } });
		}

		[Test]
		public void Information_GlobalsBatteryAndTheNetworkCheck()
		{
			var information = (IDictionary<string, object>)Json(Page("cefSharp_Common", "getInformation"));
			StringAssert.IsMatch("^[0-9A-F]{4}-[0-9A-F]{4}$", (string)information["serialNumber"]);
			Assert.AreEqual(SiteID, information["siteID"]);
			Assert.AreEqual(BobsMethods.Misc.bin2hex(Shared.ComputerID), information["deviceID"]);
			Assert.AreEqual(false, information["isPinSaved"]);
			Assert.AreEqual(Shared.GetVersion().ToString(), information["version"]);

			var globals = (IDictionary<string, object>)Json(Page("cefSharp_Common", "getGlobals"));
			Assert.AreEqual("1300 000 000", globals["supportPhoneNumber"]);
			Assert.AreEqual(false, globals["isDiagnostic"]);

			// This machine's battery, as /sys/class/power_supply tells it (none: null).
			bool hasBattery = Directory.Exists("/sys/class/power_supply") && Directory.GetDirectories("/sys/class/power_supply")
				.Any(supply => File.Exists(Path.Combine(supply, "type")) && File.ReadAllText(Path.Combine(supply, "type")).Trim() == "Battery");
			object battery = Page("cefSharp_Common", "getBatteryDetails");
			if (hasBattery)
				Assert.That(Convert.ToInt32(((IDictionary<string, object>)Json(battery))["percentage"]), Is.InRange(0, 100));
			else
				Assert.IsNull(battery);

			Assert.AreEqual(true, Page("cefSharp_Common", "isNetworkWorkingAsync", 5000));
			string cloud = Environment.GetEnvironmentVariable("CLOUDSQL_SERVER");
			try
			{
				// The cloud's web services down: nothing answers where the setting points.
				Environment.SetEnvironmentVariable("CLOUDSQL_SERVER", "http://127.0.0.1:9/");
				Assert.AreEqual(false, Page("cefSharp_Common", "isNetworkWorkingAsync", 5000));
			}
			finally
			{
				Environment.SetEnvironmentVariable("CLOUDSQL_SERVER", cloud);
			}
		}

		private static string ClientLog()
		{
			Shared.FlushLogger();
			return File.ReadAllText(Path.Combine(Settings.LOGGING_DATA_FOLDER, $"ln{DateTime.Now:yyyyMMdd}_{Settings.PROGRAM_NAME}_{Environment.UserName}.txt"));
		}

		[Test]
		public void PageLogReportAndNote_LandInTheClientsLog()
		{
			string mark = Guid.NewGuid().ToString("N");

			Page("cefSharp_Common", "log", 1, "Page /dashboard.html: " + mark);
			Page("cefSharp_Common", "report", "Page /dashboard.html: broken " + mark, false);
			Page("cefSharp_Common", "addNote", "note " + mark);

			StringAssert.Contains("ERROR [", ClientLog());
			StringAssert.Contains("Page /dashboard.html: " + mark, ClientLog());
			StringAssert.Contains("Reported: Page /dashboard.html: broken " + mark, ClientLog());
			StringAssert.Contains("note " + mark, File.ReadAllText(Path.Combine(Settings.LOGGING_DATA_FOLDER, $"{Settings.PROGRAM_NAME}_{Environment.UserName}_note.txt")));
		}

		#region The cloud

		private static CloudSqlParameter In(string name, CloudSqlDbType type, object value) => new CloudSqlParameter(name, type, 0) { Value = value ?? DBNull.Value };

		private static object CloudScalar(string sql, params CloudSqlParameter[] parameters) => CloudSqlMisc.OpenScalarAsync(sql, null, parameters).GetAwaiter().GetResult();

		/// <summary>
		/// The server's part (010 Cloud.ScheduleTest): a test of an EMR's patient scheduled on this
		/// device, the details encrypted with the site's key, the identity as the server makes it.
		/// </summary>
		private void ScheduleFromServer(string lastName, string firstName, DateTime dob, string testType)
		{
			byte[] details;
			using (var stream = new MemoryStream())
			using (var writer = new BobsMethods.BlobWriter(6, stream, System.Text.Encoding.UTF8, false))
			using (var rijndael = BobsMethods.Misc.GetRijndael(Shared.GetKey(), null))
			{
				PatientInfoExtension.UnfillPatientParameters(new PatientInfo { FirstName = firstName, LastName = lastName, BirthDate = dob, Gender = SexEnum.Female }, writer);
				details = BobsMethods.Misc.Encrypt(stream.ToArray(), rijndael, true);
			}
			byte[] hashKey;
			using (var sha = System.Security.Cryptography.SHA512.Create())
				hashKey = sha.ComputeHash(BobsMethods.Cryptography.GeneratePasswordKeyAsync(SiteID, Password).Result);
			var success = new CloudSqlParameter("@Success", CloudSqlDbType.Byte, 0) { Direction = System.Data.ParameterDirection.Output };
			CloudSqlMisc.OpenNonQuery("ScheduleTest4", null, In("@SiteID", CloudSqlDbType.VarChar, SiteID), In("@HashKey", CloudSqlDbType.Binary, hashKey),
				In("@EMRID", CloudSqlDbType.VarChar, "BP" + lastName), In("@EMRSoftware", CloudSqlDbType.VarChar, "Best Practice"), In("@Details", CloudSqlDbType.VarBinary, details),
				In("@IdentityHash", CloudSqlDbType.Binary, Shared.GenerateIdentityHash(firstName, lastName, dob)), In("@TestType", CloudSqlDbType.VarChar, testType),
				In("@TargetMachineID", CloudSqlDbType.VarChar, Settings.GetFormattedSerialNumber()), success);
			Assert.AreEqual((sbyte)1, success.Value);
		}

		/// <summary>
		/// DoDataSyncAsync's steps after its licence check (ValidateForCloudSyncAsync), holding the
		/// data-sync semaphore as it holds it.
		/// </summary>
		private void SyncAfterLicenceCheck() => UnderSyncLock(() =>
			{
				Set(typeof(VALRARIXForm), "_OldScheduledTestIDs", Settings.IndexedScheduledTests.Keys.ToList(), Form);
				Cloud.GetPendingDeactivationStatusAsync().GetAwaiter().GetResult();
				Assert.IsTrue(Cloud.ValidateCurrentSiteKeyAsync().GetAwaiter().GetResult());
				using (var cnnSite = new SQLiteConnection(Settings.GetSiteConnectionString()))
				{
					cnnSite.Open();
					Assert.IsTrue(Cloud.SynchroniseDataAsync(cnnSite.CreateCommand()).GetAwaiter().GetResult());
				}
				((System.Threading.Tasks.Task)Run(typeof(VALRARIXForm), "OnDataSyncFinishedAsync", Form)).GetAwaiter().GetResult();
			});

		/// <summary>Runs <paramref name="act"/> holding the client's data-sync lock, once a sync that holds it has ended.</summary>
		private void UnderSyncLock(Action act)
		{
			var semaphore = (SemaphoreSlim)Get(typeof(VALRARIXForm), "DataSyncSemaphore", Form);
			Assert.IsTrue(semaphore.Wait(60000), "a sync did not end");
			try
			{
				act();
			}
			finally
			{
				semaphore.Release();
			}
		}

		private void WaitForPage(string page) => Assert.That(() => Browser.Address, Does.StartWith("internal://local/" + page).After(60000, 100));

		#endregion

		[Test]
		public void CloudSync_RefusedAtTheLicenceCheckAndASecondSyncIsNotRefused()
		{
			Form.LoadBrowserPage(VALRARIXForm.AvailablePageEnum.Home);

			// A sync an earlier step started (sign-up, a push message) may still hold the
			// data-sync semaphore: the page's call is accepted once it is back.
			Assert.That(() => Page("cefSharp_Common", "startDataSync", true), Is.True.After(10000, 200));

			// The licence stand-in answers "disabled": the client shows its no-licence page.
			WaitForPage("nolicence.html");
			Assert.AreEqual(false, Settings.CurrentSettings[Settings.UserSettings.HasBaseLicence]);
			Form.LoadBrowserPage(VALRARIXForm.AvailablePageEnum.Home);
			Assert.That(() => Page("cefSharp_Common", "startDataSync", true), Is.True.After(10000, 200));
			WaitForPage("nolicence.html");
			Form.LoadBrowserPage(VALRARIXForm.AvailablePageEnum.Home);
		}

		[Test]
		public void CloudSync_StartedByThePushMessageAndAfterATest()
		{
			Form.LoadBrowserPage(VALRARIXForm.AvailablePageEnum.Home);
			Shared.SendNotifyBroadcastSSEAsync(SiteID, Settings.GetFormattedSerialNumber(), "cloudSync").GetAwaiter().GetResult();
			WaitForPage("nolicence.html");

			Form.LoadBrowserPage(VALRARIXForm.AvailablePageEnum.Home);
			long id = AddPatient("Blower", "Bea", "1975-03-03");
			Assert.IsNotNull(Page("cefSharp_Patient", "startTest", id, "spirometry", "WinSpiro"));
			WaitForPage("nolicence.html");
			Form.LoadBrowserPage(VALRARIXForm.AvailablePageEnum.Home);
		}

		[Test]
		public void CloudSync_AfterTheLicenceCheckUpDownSettingsAndPurge()
		{
			long up = AddPatient("Upload", "Ursula", "1955-05-05");
			Test uploaded = AddTest(up, DateTime.Now.AddMinutes(-30), true);
			ScheduleFromServer("Download", "Dora", new DateTime(1966, 6, 6), "ECG");
			// The user's setting changed on the device goes up; one the cloud locks for the device comes down.
			Page("cefSharp_Common", "saveSettings", new Dictionary<string, object> { { "HideHelpMessage", true } });
			CloudSqlMisc.OpenNonQuery("INSERT INTO `SmallDeviceSettings` (`DeviceID`, `Program`, `Setting`, `State`, `Value`) VALUES (@DeviceID, 'valrarix-client', 'AutoStartTests', 2, 0) ON DUPLICATE KEY UPDATE `State` = 2, `Value` = 0;", null,
				In("@DeviceID", CloudSqlDbType.VarBinary, Shared.ComputerID));
			long archived = AddPatient("Archived", "Archie", "1944-04-04"), gone = AddPatient("Archived", "Agnes", "1945-05-05");
			AddTest(archived, DateTime.Now.AddDays(-20), false).SetArchiveFlag(DateTime.UtcNow.AddDays(-8), null);
			AddTest(archived, DateTime.Now.AddDays(-19), false).SetArchiveFlag(DateTime.UtcNow.AddDays(-1), null);
			AddTest(gone, DateTime.Now.AddDays(-30), false);
			Settings.IndexedPatients[gone].SetArchiveFlag(DateTime.UtcNow.AddDays(-9), null);

			int updates = System.Text.RegularExpressions.Regex.Matches(ClientLog(), "StartUpdate --silent").Count;

			SyncAfterLicenceCheck();

			// The sync's update check runs in the background, without the updater's window.
			Assert.AreEqual(updates + 1, System.Text.RegularExpressions.Regex.Matches(ClientLog(), "StartUpdate --silent").Count);
			Patient patient = Settings.IndexedPatients[up];
			Assert.IsNotNull(patient.CloudID);
			CollectionAssert.AreEqual(patient.IdentityHash, (byte[])CloudScalar("SELECT `IdentityHash` FROM `Patient` WHERE `ID` = @ID;", In("@ID", CloudSqlDbType.Int64, patient.CloudID)));
			Assert.AreEqual(1, Convert.ToInt32(CloudScalar("SELECT `FilesComplete` FROM `Test` WHERE `PatientID` = @ID AND `TestDate` = @Date;",
				In("@ID", CloudSqlDbType.Int64, patient.CloudID), In("@Date", CloudSqlDbType.Int64, uploaded.TestDateTime.Ticks))));
			Assert.AreNotEqual("", ((IDictionary<string, object>)((object[])Json(Page("cefSharp_Lists", "getTests", up))).Single())["dateUploaded"]);

			var scheduled = ((object[])Json(Page("cefSharp_Lists", "getPatients"))).Cast<IDictionary<string, object>>().Single(p => (string)p["lastName"] == "Download");
			Assert.AreEqual("Scheduled", scheduled["status"]);
			Assert.AreEqual("Best Practice", scheduled["software"]);

			Assert.AreEqual(1, Convert.ToInt32(CloudScalar("SELECT `Value` FROM `SmallSettings` WHERE `DeviceID` = @DeviceID AND `Setting` = 'HideHelpMessage' AND `UserSID` = @SID;",
				In("@DeviceID", CloudSqlDbType.VarBinary, Shared.ComputerID), In("@SID", CloudSqlDbType.VarBinary, Shared.CURRENT_SID))));
			Assert.AreEqual(false, Settings.CurrentSettings[Settings.UserSettings.AutoStartTests]);

			Assert.AreEqual(1, Count("SELECT COUNT(1) FROM [Test] WHERE [PatientID] = @ID;", new SQLiteParameter("@ID", archived)));
			Assert.AreEqual(0, Count("SELECT COUNT(1) FROM [Patient] WHERE [ID] = @ID;", new SQLiteParameter("@ID", gone)));
			Assert.AreEqual(0, Count("SELECT COUNT(1) FROM [Test] WHERE [PatientID] = @ID;", new SQLiteParameter("@ID", gone)));
			Assert.IsFalse(Settings.IndexedPatients.ContainsKey(gone));
		}

		[Test]
		public void PatientUploadCutShort_UploadedAgainAtTheNextSyncUnderItsIntent()
		{
			// An upload cut short before the cloud had it leaves its intent row (UploadPatientAsync
			// writes it first); the next sync uploads the patient again, the intent row already there.
			long id = AddPatient("Interrupted", "Ida", "1949-09-09");
			AddTest(id, DateTime.Now.AddMinutes(-10), true);
			using (var connection = new SQLiteConnection(Settings.GetSiteConnectionString()))
			using (SQLiteCommand command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = "INSERT INTO [UploadPatientIntent] ([PatientID], [Date]) VALUES (@ID, @Date);";
				command.Parameters.Add(new SQLiteParameter("@ID", id));
				command.Parameters.Add(new SQLiteParameter("@Date", System.Data.DbType.DateTime) { Value = DateTime.UtcNow.AddMinutes(-5) });
				command.ExecuteNonQuery();
			}

			SyncAfterLicenceCheck();

			Patient patient = Settings.IndexedPatients[id];
			Assert.IsNotNull(patient.CloudID);
			Assert.AreEqual(0, Count("SELECT COUNT(1) FROM [UploadPatientIntent];"));
			Assert.AreEqual(1L, Convert.ToInt64(CloudScalar("SELECT COUNT(*) FROM `Patient` WHERE `SiteID` = @SiteID AND `IdentityHash` = @Hash;",
				In("@SiteID", CloudSqlDbType.VarChar, SiteID), In("@Hash", CloudSqlDbType.Binary, patient.IdentityHash))));
		}

		[Test]
		public void ArchivePatient_ScheduledInTheCloudHasItsCloudSchedulesCancelled()
		{
			ScheduleFromServer("Cancelled", "Cass", new DateTime(1977, 7, 7), "Spirometry");
			SyncAfterLicenceCheck();
			Patient patient = Settings.Patients.Single(p => p.LastName == "Cancelled");
			AddTest(patient.GetNumericID(), DateTime.Now.AddMinutes(-2), false);
			var cloudID = In("@ID", CloudSqlDbType.Int64, patient.CloudID);
			Assert.AreEqual(1L, Convert.ToInt64(CloudScalar("SELECT COUNT(*) FROM `ScheduledTest` WHERE `PatientID` = @ID;", cloudID)));

			Assert.AreEqual(false, Page("cefSharp_Patient", "deletePatientAsync", patient.GetNumericID()));
			// The page's call queued the cancelling and started DeleteScheduledAsync in the background, which stops at
			// its licence check here (the site has no licence) before it takes the sync lock; the queue is run by
			// whoever holds that lock next. The test waits for the lock (a sync an earlier step asked for may hold it),
			// then runs the queue under it, as a sync does (OnDataSyncFinishedAsync).
			UnderSyncLock(() => Assert.AreEqual(true, ((System.Threading.Tasks.Task<bool>)Run(typeof(VALRARIXForm), "DeleteScheduledAsync", Form, false, false)).GetAwaiter().GetResult()));

			Assert.IsTrue(Cloud.DeleteScheduledPatientList.IsEmpty);
			Assert.AreEqual(0L, Convert.ToInt64(CloudScalar("SELECT COUNT(*) FROM `ScheduledTest` WHERE `PatientID` = @ID;", In("@ID", CloudSqlDbType.Int64, patient.CloudID))));
			Assert.IsTrue(patient.GetIsArchived());
			Assert.AreEqual(0, Count("SELECT COUNT(1) FROM [ScheduledTest] WHERE [PatientID] = @ID;", new SQLiteParameter("@ID", patient.GetNumericID())));
		}

		/// <summary>
		/// Archiving a patient's schedules inside the caller's transaction leaves that transaction
		/// to the caller: its rollback undoes the archiving.
		/// </summary>
		[Test]
		public void DeleteScheduledTests_InTheCallersTransaction_IsUndoneByItsRollback()
		{
			long id = AddPatient("Undone", "Uma", "1966-06-16");
			using (var connection = new SQLiteConnection(Settings.GetSiteConnectionString()))
			{
				connection.Open();
				using (SQLiteTransaction transaction = connection.BeginTransaction())
				using (SQLiteCommand command = connection.CreateCommand())
				{
					command.Transaction = transaction;
					Settings.IndexedPatients[id].DeleteScheduledTests(command);
					transaction.Rollback();
				}
			}
			Assert.AreEqual(0, Count("SELECT COUNT(1) FROM [Patient] WHERE [ID] = @ID AND [ArchiveFlag] IS NOT NULL;", new SQLiteParameter("@ID", id)));
		}

		/// <summary>
		/// A test or a review started while another test holds the client is refused, and leaves
		/// both locks as they were: syncs run again and the other test keeps its hold.
		/// </summary>
		[Test]
		public void StartOrReviewWhileAnotherTestRuns_RefusedLeavingTheLocksAsTheyWere()
		{
			long id = AddPatient("Busy", "Bo", "1972-02-02");
			Test test = AddTest(id, DateTime.Now.AddHours(-1), false);
			var testOccurring = (SemaphoreSlim)Get(typeof(VALRARIXForm), "TestOccurringSemaphore", Form);
			Assert.IsTrue(testOccurring.Wait(60000));
			try
			{
				Assert.Throws<InvalidOperationException>(() => Page("cefSharp_Patient", "reviewTest", test.GetLocalID()));
				UnderSyncLock(() => { });
				Assert.IsNull(Page("cefSharp_Patient", "startTest", id, "spirometry", "WinSpiro"));
				UnderSyncLock(() => { });
				Assert.IsFalse(SpinWait.SpinUntil(() => testOccurring.CurrentCount != 0, 3000), "the refused start let go of the other test's hold");
			}
			finally
			{
				testOccurring.Release();
			}
		}

		[Test]
		public void IdentityHash_SameOnTheDeviceAndInTheCloudSoAnEditedCloudPatientStaysOneRow()
		{
			var dob = new DateTime(1988, 8, 18);
			ScheduleFromServer("Sameperson", "Sam", dob, "ECG");
			SyncAfterLicenceCheck();
			Patient patient = Settings.Patients.Single(p => p.LastName == "Sameperson");
			CollectionAssert.AreEqual(Shared.GenerateIdentityHash("Sam", "Sameperson", dob), patient.IdentityHash);

			// Edited on the device (its details saved again), then synced: still the cloud's patient.
			Assert.AreEqual(true, Page("cefSharp_Patient", "savePatient", patient.GetNumericID(), "Sameperson", "Sam", "1988-08-18", "Female", "166", "", "", "", ""));
			SyncAfterLicenceCheck();

			var rows = Settings.Patients.Where(p => p.LastName == "Sameperson").ToList();
			Assert.AreEqual(1, rows.Count);
			Assert.IsFalse(rows[0].GetIsArchived());
			Assert.AreEqual(patient.CloudID, rows[0].CloudID);
		}

		#region The window, the tray and Windows

		/// <summary>
		/// The client started again as its user starts it, then on from the PIN page as the
		/// program goes once licensed (the patients loaded, the dashboard shown).
		/// </summary>
		private void RestartClient()
		{
			StartClient();
			WaitForPage("pin.html");
			Page("cefSharp_Login", "enterPin", Pin, false);
			WaitForPage("nolicence.html");
			Settings.RefreshPatients(null);
			Form.LoadBrowserPage(VALRARIXForm.AvailablePageEnum.Home);
		}

		private static string[] CommandLine(int pid) => File.ReadAllText($"/proc/{pid}/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);

		/// <summary>The processes started from this test: they carry its mark in their environment.</summary>
		private static List<int> MarkedProcesses(string mark)
		{
			var found = new List<int>();
			foreach (string folder in Directory.GetDirectories("/proc"))
			{
				if (!int.TryParse(Path.GetFileName(folder), out int pid) || pid == System.Diagnostics.Process.GetCurrentProcess().Id)
					continue;
				try
				{
					if (File.ReadAllText(Path.Combine(folder, "environ")).Split('\0').Contains("EVLALOR_JOBSTEST=" + mark))
						found.Add(pid);
				}
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
			}
			return found;
		}

		[Test]
		public void Tray_CloseHidesShowBringsBackAndThePagesCloseHidesToo()
		{
			// The window's close button.
			OnUiThread(Form.Close);
			Assert.That(() => Form.Visible, Is.False.After(10000, 100));
			Assert.IsTrue(UiThread.IsAlive);

			ClickTray("menuShow");
			Assert.That(() => Form.Visible, Is.True.After(10000, 100));

			Page("cefSharp_Common", "close");
			Assert.That(() => Form.Visible, Is.False.After(10000, 100));
			Assert.IsTrue(UiThread.IsAlive);
			ClickTray("menuShow");
			Assert.That(() => Form.Visible, Is.True.After(10000, 100));
		}

		[Test]
		public void Quit_EndsTheClientAndBacksUpItsDatabasesKeepingSevenDays()
		{
			Directory.CreateDirectory(Settings.BACKUP_FOLDER);
			string old = Path.Combine(Settings.BACKUP_FOLDER, "20000101.db"), recent = Path.Combine(Settings.BACKUP_FOLDER, "20000102.db");
			File.WriteAllBytes(old, new byte[0]);
			File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
			File.WriteAllBytes(recent, new byte[0]);
			File.SetLastWriteTime(recent, DateTime.Now.AddDays(-6));
			long id = AddPatient("Backed", "Betty", "1959-09-09");

			ClickTray("menuQuit");
			WaitClientEnded();

			Assert.IsTrue(File.Exists(Path.Combine(Settings.BACKUP_FOLDER, $"{DateTime.Now:yyyyMMdd}.db")));
			string site = Path.Combine(Settings.BACKUP_FOLDER, $"{SiteID}{DateTime.Now:yyyyMMdd}.db");
			using (var connection = new SQLiteConnection(Settings.GetConnectionString(false, site)))
			using (SQLiteCommand command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = "SELECT COUNT(1) FROM [Patient] WHERE [ID] = @ID;";
				command.Parameters.Add(new SQLiteParameter("@ID", id));
				Assert.AreEqual(1L, command.ExecuteScalar());
			}
			Assert.IsFalse(File.Exists(old));
			Assert.IsTrue(File.Exists(recent));
			RestartClient();
		}

		[Test]
		public void SessionLock_ClosesForSleepAndTheRestarterStartsTheClientAgain()
		{
			string mark = Guid.NewGuid().ToString("N");
			int started = System.Text.RegularExpressions.Regex.Matches(ClientLog(), "EvlaLor.exe started").Count;
			Environment.SetEnvironmentVariable("EVLALOR_JOBSTEST", mark);
			try
			{
				// No session events arrive here: the lock is raised as the handler receives it.
				MethodInfo onSessionSwitch = Program.GetMethod("OnSessionSwitch", Any);
				OnUiThread(() => onSessionSwitch.Invoke(null, new object[] { null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock) }));
				WaitClientEnded();

				// VALRARIXSleepRestarter.exe starts EvlaLor.exe again (hidden in the tray, as AutoStartSoftware asks).
				int client = 0;
				Assert.That(() => client = MarkedProcesses(mark).FirstOrDefault(pid => CommandLine(pid).Any(arg => arg.EndsWith("/EvlaLor.exe"))), Is.Not.Zero.After(60000, 500));
				CollectionAssert.Contains(CommandLine(client), "-m");
				Assert.That(() => System.Text.RegularExpressions.Regex.Matches(ClientLog(), "EvlaLor.exe started").Count, Is.EqualTo(started + 1).After(60000, 500));
			}
			finally
			{
				Environment.SetEnvironmentVariable("EVLALOR_JOBSTEST", null);
				foreach (int pid in MarkedProcesses(mark))
					try { System.Diagnostics.Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
			}
			RestartClient();
		}

		[Test]
		public void AnErrorOnTheWindowOpensTheErrorDialogWithItsDetails()
		{
			string mark = Guid.NewGuid().ToString("N");
			bool thrown = false;
			// An error raised in the window's own message handling reaches the handler Main
			// registers (Application.ThreadException).
			OnUiThread(() =>
			{
				Form.Paint += (s, e) =>
				{
					if (!thrown)
					{
						thrown = true;
						throw new InvalidOperationException("jobs error " + mark);
					}
				};
				Form.Invalidate();
			});
			ErrorForm dialog = null;
			Assert.That(() => dialog = Application.OpenForms.OfType<ErrorForm>().FirstOrDefault(), Is.Not.Null.After(30000, 100));
			var details = (TextBox)Get(typeof(ErrorForm), "lblDetails", dialog);
			var panel = (Panel)Get(typeof(ErrorForm), "pnlBorder", dialog);
			MethodInfo click = typeof(Control).GetMethod("OnClick", Any);
			try
			{
				Assert.That(() => dialog.Visible, Is.True.After(10000, 100));
				Assert.IsFalse(dialog.Invoke(new Func<bool>(() => panel.Controls.Contains(details))) is true);

				dialog.Invoke(new Action(() => click.Invoke(Get(typeof(ErrorForm), "btnDetails", dialog), new object[] { EventArgs.Empty })));

				Assert.IsTrue(dialog.Invoke(new Func<bool>(() => panel.Controls.Contains(details))) is true);
				StringAssert.Contains("jobs error " + mark, details.Text);
			}
			finally
			{
				dialog.Invoke(new Action(() => click.Invoke(Get(typeof(ErrorForm), "btnClose", dialog), new object[] { EventArgs.Empty })));
			}
			// Then the error is reported and the client ends, as Main's handler does.
			WaitClientEnded();
			Environment.ExitCode = 0;
			StringAssert.Contains("Error: Handled Exception", ClientLog());
			StringAssert.Contains("jobs error " + mark, ClientLog());
			RestartClient();
		}

		[Test]
		public void Coviu_OfferedWhereAllowedAndInstalledAndStartedFromTheDashboard()
		{
			const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\coviu";
			var before = System.Diagnostics.Process.GetProcessesByName("COVIU").Select(p => p.Id).ToList();
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstall))
				key.SetValue("UninstallString", Path.Combine(Shared.PROGRAM_FOLDER, "coviu", "Update.exe") + " --uninstall");
			try
			{
				Assert.AreEqual(false, Page("cefSharp_Common", "isCoviuOffered"));
				Page("cefSharp_Common", "saveSettings", new Dictionary<string, object> { { "COVIU_ClientAllow", true } });
				Assert.AreEqual(true, Page("cefSharp_Common", "isCoviuOffered"));

				Page("cefSharp_Common", "startCoviu");
				Assert.That(() => System.Diagnostics.Process.GetProcessesByName("COVIU").Length, Is.EqualTo(before.Count + 1).After(10000, 100));
				// Open already: not started twice.
				Assert.AreEqual(true, Page("cefSharp_Common", "startCoviu"));
				Assert.AreEqual(before.Count + 1, System.Diagnostics.Process.GetProcessesByName("COVIU").Length);
			}
			finally
			{
				Page("cefSharp_Common", "saveSettings", new Dictionary<string, object> { { "COVIU_ClientAllow", false } });
				Registry.CurrentUser.DeleteSubKeyTree(uninstall, false);
				foreach (var process in System.Diagnostics.Process.GetProcessesByName("COVIU").Where(p => !before.Contains(p.Id)))
					process.Kill();
			}
		}

		#endregion
	}
}
