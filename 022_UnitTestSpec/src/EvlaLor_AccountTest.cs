using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using CefSharp.WinForms;
using CloudSql;
using NUnit.Framework;
using VALRARIX.Client;

namespace UnitTestSpec
{
	using Shared = VALRARIX.Shared;

	/// <summary>
	/// The client's account jobs (023) as its pages run them: the page binds cefSharp_Login or
	/// cefSharp_Common and calls a method, against the cloud stand-in (stubs/cloud, started by
	/// .ci/run). Each test starts the client on a data folder of its own as setup and Main leave
	/// it (the local database, the settings read, the window loaded); a device still registered at
	/// the end is signed out, so the cloud holds it for no site. The licence stand-in grants no
	/// licence, so a registered client shows the no-licence page.
	/// </summary>
	[NonParallelizable]
	class EvlaLor_AccountTest
	{
		private const string Password = "account password", Pin = "1357";
		private const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		private static readonly FieldInfo MainForm = typeof(Settings).Assembly.GetType("VALRARIX.Client.Program", true).GetField("MainForm", Any);

		private string MovedAside;
		private bool OwnData;
		private VALRARIXForm Form;

		private ChromiumWebBrowser Browser => (ChromiumWebBrowser)typeof(VALRARIXForm).GetField("Browser", Any).GetValue(Form);

		private string PageShown => Path.GetFileName(new Uri(Browser.Address).AbsolutePath);

		/// <summary>A page's call: binds the object as the page does, then calls its method by the name the page uses.</summary>
		private object Page(string objectName, string method, params object[] args)
		{
			Assert.IsTrue(Browser.JavascriptObjectRepository.BindObjectAsync(objectName).GetAwaiter().GetResult());
			return Browser.JavascriptObjectRepository.CallAsync(objectName, method, args).GetAwaiter().GetResult();
		}

		/// <summary>
		/// The client started as Main starts it (its settings read, its window made and loaded). A
		/// new process keeps nothing in memory: no PIN entered, no site or site details read yet.
		/// </summary>
		private void StartClient()
		{
			Form?.Dispose();
			NewProcess();
			Settings.CurrentSettings = Settings.GetUserSettings(null);
			Form = new VALRARIXForm();
			MainForm.SetValue(null, Form);
			try
			{
				typeof(System.Windows.Forms.Form).GetMethod("OnLoad", Any).Invoke(Form, new object[] { EventArgs.Empty });
			}
			catch (TargetInvocationException ex)
			{
				ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
			}
		}

		private static void NewProcess()
		{
			foreach (string field in new[] { "_PasswordKey", "_SiteID", "_SiteDetails", "CurrentSettings" })
				typeof(Settings).GetField(field, Any).SetValue(null, null);
		}

		private static string NewSiteName() => "acct" + DateTime.UtcNow.Ticks.ToString("x");

		private int SignUp(string site, string pin = Pin) => (int)Page("cefSharp_Login", "signupAsync", "Account Practice", "", "Dr Account", "0400 000 000", "account@example.com", site, Password, pin);

		/// <summary>The site the cloud holds this device for (signed in), or null.</summary>
		private static string CloudSiteOfThisDevice() =>
			CloudSqlMisc.OpenScalar("SELECT `SiteID` FROM `Device` WHERE `DeviceID` = @DeviceID AND `Program` = 'valrarix-client' AND `DateSignedOut` IS NULL;", null,
				new CloudSqlParameter("@DeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID }) as string;

		[SetUp]
		public void StartOnNewData()
		{
			Settings.SetSharedProperties();
			MovedAside = null;
			if (Directory.Exists(Settings.DATA_FOLDER))
			{
				Directory.Move(Settings.DATA_FOLDER, Settings.DATA_FOLDER + ".beforeaccount");
				MovedAside = Settings.DATA_FOLDER + ".beforeaccount";
			}
			Directory.CreateDirectory(Settings.DATA_FOLDER);
			OwnData = true;
			NewProcess();
			Settings.CreateLocalDatabase();
			StartClient();
		}

		[TearDown]
		public void SignOutAndPutDataBack()
		{
			try
			{
				if (Form != null && Settings.IsLoggedIn())
				{
					if (!Settings.IsPinnedIn())
						Settings.EnterPin(Settings.GetPinBytes(Pin), false);
					Assert.IsTrue(Cloud.SignOutAsync().GetAwaiter().GetResult());
				}
			}
			finally
			{
				// A test that stopped before its sign-out leaves the device to no site all the same.
				if (CloudSiteOfThisDevice() != null)
					CloudSqlMisc.OpenNonQuery("UPDATE `Device` SET `DateSignedOut` = 1 WHERE `DeviceID` = @DeviceID AND `Program` = 'valrarix-client';", null,
						new CloudSqlParameter("@DeviceID", CloudSqlDbType.VarBinary, 256) { Value = Shared.ComputerID });
				Settings.PinEntered = Settings.PinExited = Settings.LoggedOut = null;
				MainForm.SetValue(null, null);
				Form?.Dispose();
				Form = null;
				SQLiteConnection.ClearAllPools();
				if (OwnData)
					Directory.Delete(Settings.DATA_FOLDER, true);
				OwnData = false;
				if (MovedAside != null)
					Directory.Move(MovedAside, Settings.DATA_FOLDER);
			}
		}

		[Test]
		public void Eula_AcceptedLoadsTheLoginPage_SkippedNextStartOnlyWhenRemembered()
		{
			Assert.AreEqual("eula.html", PageShown);
			Page("cefSharp_Login", "confirmEULA", false);
			Assert.AreEqual("login.html", PageShown);
			StartClient();
			Assert.AreEqual("eula.html", PageShown);

			Page("cefSharp_Login", "confirmEULA", true);
			Assert.AreEqual("login.html", PageShown);
			// Next start: the device-ID check at load drops no login here (none is stored), so the EULA stays accepted.
			StartClient();
			Assert.AreEqual("login.html", PageShown);
		}

		[Test]
		public void SignUp_MakesTheSiteRegistersThisDeviceAndItsDatabase_ATakenNameIsRefused()
		{
			Page("cefSharp_Login", "confirmEULA", true);
			string site = NewSiteName();
			// A PIN of 3 characters is refused, named, before the cloud makes the site (the name stays free).
			Assert.AreEqual("pin", Assert.Throws<ArgumentException>(() => SignUp(site, "135")).ParamName);

			Assert.AreEqual((int)Cloud.SiteResultEnum.Success, SignUp(site));

			Assert.AreEqual(site, CloudSiteOfThisDevice());
			Assert.AreEqual(site, Settings.CurrentSettings[Settings.UserSettings.Username]);
			Assert.IsTrue(File.Exists(Settings.GetSiteDatabasePath(site)));
			Assert.IsTrue(Settings.IsPinnedIn());
			Assert.AreEqual("Account Practice", Settings.GetSiteDetails(null).PracticeName);
			Assert.AreEqual("nolicence.html", PageShown);
			// The login page reads -1 from sign-up as "That site name is taken."
			Assert.AreEqual(-1, SignUp(site));
		}

		[Test]
		public void Register_ToAnExistingSite_RightCredentialsWrongPasswordAndFieldsOf4To20()
		{
			Page("cefSharp_Login", "confirmEULA", true);
			string site = NewSiteName();
			Assert.AreEqual(1, SignUp(site));
			Assert.AreEqual(true, Page("cefSharp_Common", "logoutAsync"));
			Page("cefSharp_Login", "confirmEULA", false);
			Assert.AreEqual("login.html", PageShown);

			Assert.AreEqual((int)Cloud.SiteResultEnum.SiteCredentials, Page("cefSharp_Login", "loginAsync", site, "wrong password", Pin));
			Assert.Throws<ArgumentException>(() => Page("cefSharp_Login", "loginAsync", "abc", Password, Pin));
			Assert.Throws<ArgumentException>(() => Page("cefSharp_Login", "loginAsync", site, new string('p', 21), Pin));
			Assert.Throws<ArgumentException>(() => Page("cefSharp_Login", "loginAsync", site, Password, "123"));
			Assert.IsNull(CloudSiteOfThisDevice());
			Assert.IsFalse(Settings.IsLoggedIn());

			// Registered; the licence stand-in grants no licence, which the page is told.
			Assert.AreEqual((int)Cloud.SiteResultEnum.NoLicences, Page("cefSharp_Login", "loginAsync", site, Password, Pin));
			Assert.AreEqual(site, CloudSiteOfThisDevice());
			Assert.IsTrue(Settings.IsPinnedIn());
			Assert.AreEqual(false, Settings.CurrentSettings[Settings.UserSettings.HasBaseLicence]);
			Assert.AreEqual("nolicence.html", PageShown);
		}

		[Test]
		public void LicenceCheck_RefusedSoTheNoLicencePageStays_AStoredLicenceSettingIsTurnedOff()
		{
			// Not registered: None, without asking the cloud.
			Assert.AreEqual((int)Cloud.LicenceEnum.None, Page("cefSharp_Login", "checkForBaseLicenceAsync"));
			Page("cefSharp_Login", "confirmEULA", true);
			Assert.AreEqual(1, SignUp(NewSiteName()));

			// The licence stand-in answers Disabled, which switches the licence off even where a setting claims one.
			Settings.LicenceSwitch(true);
			Assert.AreEqual((int)Cloud.LicenceEnum.Disabled, Page("cefSharp_Login", "checkForBaseLicenceAsync"));
			Assert.AreEqual("nolicence.html", PageShown);
			// No page the client serves leads to the dashboard (the information page's Back goes back): only the client loads it, once licensed.
			foreach (string page in Directory.GetFiles(Path.Combine(Shared.PROGRAM_FOLDER, "HTML"), "*.html"))
				StringAssert.DoesNotContain("href=\"dashboard.html\"", File.ReadAllText(page), page);
			StartClient();
			Assert.AreEqual("pin.html", PageShown);
			Page("cefSharp_Login", "enterPin", Pin, false);
			Assert.AreEqual(false, Settings.CurrentSettings[Settings.UserSettings.HasBaseLicence]);
			Assert.AreEqual("nolicence.html", PageShown);
		}

		private class TitledDevice : PretendDevice
		{
			public int Saved;
			public TitledDevice() : base("T") { }
			public override bool IsReportTitleUsed => true;
			public override void SaveSettings() => Saved++;
		}

		[Test]
		public void Pin_RightEntersWrongRefused_RememberedAtStartForgotten_LockLeaves()
		{
			Page("cefSharp_Login", "confirmEULA", true);
			Assert.AreEqual(1, SignUp(NewSiteName()));
			var device = new TitledDevice();
			Settings.DeviceIntegrations["Titled"] = device;
			try
			{
				Page("cefSharp_Common", "lock");
				Assert.IsFalse(Settings.IsPinnedIn());
				Assert.AreEqual("pin.html", PageShown);
				// Signing out needs the key the PIN unlocks, so the PIN page does not offer it.
				StringAssert.DoesNotContain("logoutAsync", File.ReadAllText(Path.Combine(Shared.PROGRAM_FOLDER, "HTML", PageShown)));

				Page("cefSharp_Login", "enterPin", "2468", false);
				Assert.IsFalse(Settings.IsPinnedIn());
				Assert.AreEqual("setInvalidPin();", Browser.ExecutedScripts.Last());
				Assert.AreEqual("pin.html", PageShown);

				// Pinned in: the settings read again and each plug-in given the site's name and saved.
				Page("cefSharp_Login", "enterPin", Pin, true);
				Assert.IsTrue(Settings.IsPinnedIn());
				Assert.AreEqual("nolicence.html", PageShown);
				Assert.AreEqual("Account Practice", Settings.CurrentSettings[Settings.UserSettings.SiteName]);
				Assert.AreEqual("Account Practice", device.ReportTitle);
				Assert.AreEqual(1, device.Saved);

				StartClient();
				Assert.IsTrue(Settings.IsPinnedIn());
				Assert.AreEqual("nolicence.html", PageShown);
				Page("cefSharp_Common", "forgetPin");
				StartClient();
				Assert.IsFalse(Settings.IsPinnedIn());
				Assert.AreEqual("pin.html", PageShown);
			}
			finally
			{
				Settings.DeviceIntegrations.Remove("Titled");
			}
		}

		[Test]
		public void SignOut_TheCloudNoLongerHoldsThisDeviceAndTheEulaLoads()
		{
			Page("cefSharp_Login", "confirmEULA", true);
			Assert.AreEqual(1, SignUp(NewSiteName()));

			Assert.AreEqual(true, Page("cefSharp_Common", "logoutAsync"));

			Assert.IsNull(CloudSiteOfThisDevice());
			Assert.IsFalse(Settings.IsLoggedIn());
			Assert.IsFalse(Settings.IsPinnedIn());
			Assert.Throws<InvalidOperationException>(() => Settings.GetSiteDatabasePath());
			Assert.AreEqual("eula.html", PageShown);
			StartClient();
			Assert.AreEqual("eula.html", PageShown);
		}

		[Test]
		public void PinKey_DerivedFromThePinSaltedWithThisComputer_UnlocksOnlyAKeyMatchingTheSiteKeyHash()
		{
			Page("cefSharp_Login", "confirmEULA", true);
			Assert.AreEqual(1, SignUp(NewSiteName()));
			byte[] pin = Settings.GetPinBytes(Pin), siteKey = Shared.GetKey();
			using (var derive = new Rfc2898DeriveBytes(Encoding.Unicode.GetBytes(Pin), Shared.ComputerID, 250000))
				CollectionAssert.AreEqual(derive.GetBytes(32), Settings.GeneratePinKeyAsync(pin).GetAwaiter().GetResult());
			Settings.ExitPin();
			Assert.IsFalse(Settings.EnterPin(Settings.GetPinBytes("135"), false));
			Assert.IsTrue(Settings.EnterPin(pin, false));

			// A stored key that the PIN decrypts but the site key hash does not match: refused.
			Settings.SetLocalKey(Enumerable.Repeat((byte)7, 32).ToArray(), null, false);
			Settings.ExitPin();
			Assert.IsFalse(Settings.EnterPin(pin, false));
			Assert.IsFalse(Settings.IsPinnedIn());

			Settings.SetPasswordKey(Settings.GeneratePinKeyAsync(pin).GetAwaiter().GetResult());
			Settings.SetLocalKey(siteKey, null, false);
			Assert.IsTrue(Settings.EnterPin(pin, false));
		}

		[Test]
		public void SiteResult_TheCloudsRegistrationAnswersAsThePagesReadThem()
		{
			Page("cefSharp_Login", "confirmEULA", true);
			string first = NewSiteName(), second = NewSiteName() + "b";
			// A new device (not yet at device-ID version 1) first moves its old ID (UpdateDeviceID): no such site, SiteCredentials.
			Assert.AreEqual((int)Cloud.SiteResultEnum.SiteCredentials, Page("cefSharp_Login", "loginAsync", first, Password, Pin));
			// No licence for the new site's device (RegisterBear's -1) still signs the site up.
			Assert.AreEqual(1, SignUp(first));
			// Registered to one site, the device is refused by another (RegisterBear's -3), which keeps its site's details.
			Assert.AreEqual((int)Cloud.SiteResultEnum.WrongSite, SignUp(second));
			Assert.AreEqual(first, CloudSiteOfThisDevice());
			Assert.AreEqual(first, Settings.CurrentSettings[Settings.UserSettings.Username]);
			Assert.AreEqual("Account Practice", Settings.GetSiteDetails(null)?.PracticeName);
		}
	}
}
