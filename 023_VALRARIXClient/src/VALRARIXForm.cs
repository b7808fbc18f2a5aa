/*
 * Hosts the client's main window, where an embedded Chromium browser shows local HTML pages and
 * five bound C# objects give page script access to login, summary, lists, patients/tests and
 * common commands. The form picks the start page from settings and reacts to PIN and logout
 * callbacks from Settings by loading other pages. It drives cloud sync from SSE messages, finished
 * tests and page requests. DataSyncSemaphore lets only one sync or device test run at a time, and
 * a refused sync request sets syncAgain so that a later run picks it up. A user close hides the
 * window in the tray, and a named pipe per session answers a 'showhidden' request by showing it
 * again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using BobsMethods;
using DeviceInterfaces;

namespace VALRARIX.Client
{
	public class VALRARIXForm : Form
	{
		#region DESIGNER STUFF
		private Panel pnlBrowser;
		private MenuItem menuShow;
		private MenuItem menuQuit;
		private ContextMenu notifyIconMenu;
		private NotifyIcon NotifyIcon;

		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Set to 1 by the first disposing call through Interlocked.Exchange, so the body below
		/// runs once even if Dispose is called again or from two threads at once.
		/// </summary>
		private int DisposeCounter;
		protected override void Dispose(bool disposing)
		{
			// The instance pipe and the SSE token source are replaced during the form's life, so
			// only the current ones are disposed here. Either may still be null if the pipe
			// listener or SSE never started.
			if (disposing && Interlocked.Exchange(ref DisposeCounter, 1) == 0)
			{
				if (components != null)
					components.Dispose();
				if (pipeValrarixInstance != null)
					pipeValrarixInstance.Dispose();
				if (SSETokenSource != null)
					SSETokenSource.Dispose();

				// Any later Wait or Release on these semaphores throws ObjectDisposedException, so
				// syncs and test callbacks must not outlive the form.
				DataSyncSemaphore.Dispose();
				TestOccurringSemaphore.Dispose();
			}
			
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the tray icon, its two-item menu, the browser host panel and the window geometry.
		/// It runs from the constructor before the Settings callbacks are attached and before the
		/// browser exists, which is only created in VALRARIXForm_Load.
		/// </summary>
		private void InitializeComponents()
		{
			Shared.LoggingNote(3, "VALRARIXForm start component initialization");

			menuShow = new System.Windows.Forms.MenuItem();
			menuQuit = new System.Windows.Forms.MenuItem();

			this.components = new System.ComponentModel.Container();
			this.notifyIconMenu = new System.Windows.Forms.ContextMenu();
			this.NotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			// Mono's NotifyIcon(IContainer) does not join the container, and a tray icon left to
			// the finalizer at exit crashes its X11 driver; Add is a no-op where it joined.
			this.components.Add(this.NotifyIcon);
			pnlBrowser = new Panel();
			this.SuspendLayout();

			// menuShow
			menuShow.Index = 0;
			menuShow.Text = "Show";
			// Show changes Program's notification state rather than this form's Visible; a fault
			// of the returned task goes to Shared.ReportOnErrorResult.
			menuShow.Click += (s, e) => { Program.SetVisibleNotificationStateAsync(true).ContinueWith(Shared.ReportOnErrorResult); };
			// menuQuit
			menuQuit.Index = 1;
			menuQuit.Text = "Quit";
			// AllowQuit is static and stays set for the rest of the process, so any close that
			// follows, including a user close, is no longer turned into hiding by OnFormClosing.
			menuQuit.Click += (s, e) => { VALRARIXForm.AllowQuit = true; Application.Exit(); };
			// notifyIconMenu			
			this.notifyIconMenu.MenuItems.Add(this.menuShow);
			this.notifyIconMenu.MenuItems.Add(this.menuQuit);
			// NotifyIcon
			this.NotifyIcon.Icon = Shared.FormIcon;
			this.NotifyIcon.Text = "VALRARIX Client";
			// The tray icon is visible from the start, so the app can still be reached when the
			// window is hidden.
			this.NotifyIcon.Visible = true;
			this.NotifyIcon.ContextMenu = this.notifyIconMenu;
			this.NotifyIcon.Click += (s, e) => { Program.SetVisibleNotificationStateAsync(true).ContinueWith(Shared.ReportOnErrorResult); };

			pnlBrowser.Dock = DockStyle.Fill;

			// 
			// this
			// 
			this.AutoScaleMode = AutoScaleMode.None;
			this.StartPosition = FormStartPosition.Manual;
			this.Font = Settings.FONT_CLEAR;
			this.BackColor = Color.White;
			this.Icon = Shared.FormIcon;
			this.Margin = new Padding(4);
			this.Text = "VALRARIX Client";
			// The window takes the full working-area height and at most 2560 pixels of width,
			// centred horizontally. For a 3840 by 2100 working area the width is 2560, Left is
			// (3840 - 2560) / 2 = 640 and Top is 0; on a 1920-wide area Left is 0.
			var r = Screen.PrimaryScreen.WorkingArea;
			var width = Math.Min(2560, r.Width);
			// MinimumSize is set before Size, so on a working area smaller than 1016 by 662 the
			// window is still held to this minimum.
			this.MinimumSize = new Size(1016, 662);
			this.Size = new Size(width, r.Height);
			this.Left = (r.Width - width) / 2;
			this.Top = 0;
			// The browser and its bindings are created in the Load handler, which runs before the
			// form is first shown.
			this.Load += this.VALRARIXForm_Load;

			this.Controls.Add(pnlBrowser);

			this.ResumeLayout(false);

			Shared.LoggingNote(3, "VALRARIXForm end component initialization");
		}
		#endregion

		/// <summary>
		/// Held by a running cloud sync and also for the whole length of a device test. Syncs take
		/// it only without waiting (TryTakeDataSyncSemaphore); OnTestStartedAsync waits for it.
		/// </summary>
		private readonly SemaphoreSlim DataSyncSemaphore = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Held from OnTestStartedAsync until OnTestFinished; a second test start finds it taken
		/// and throws.
		/// </summary>
		internal readonly SemaphoreSlim TestOccurringSemaphore = new SemaphoreSlim(1, 1);
		#region Javascript Integration Variables
		/// <summary>
		/// Window handles minimized by MinimizeRemotes, kept so RestoreRemotes brings back just
		/// those windows. It is cleared at the start of each minimize pass and after each restore.
		/// </summary>
		private HashSet<IntPtr> MinimizedRemoteDesktops = new HashSet<IntPtr>();
		/// <summary>
		/// One instance of each bound class lives as long as the form; ResolveObject registers
		/// these same objects whenever the page asks for them.
		/// </summary>
		private readonly CefSharp_Login Browser_Login = new CefSharp_Login();
		private readonly CefSharp_Summary Browser_Summary = new CefSharp_Summary();
		private readonly CefSharp_Lists Browser_Lists = new CefSharp_Lists();
		private readonly CefSharp_Patient Browser_Patient = new CefSharp_Patient();
		private readonly CefSharp_Common Browser_Common = new CefSharp_Common();
		#endregion
		private CefSharp.WinForms.ChromiumWebBrowser Browser;
		/// <summary>
		/// Cancelled by _OnPinExited on PIN exit or logout, which ends the SSE subscription;
		/// SetCloudSyncSSE disposes it and makes a new one for each subscription.
		/// </summary>
		private CancellationTokenSource SSETokenSource;
		/// <summary>
		/// The subscription task with its error-reporting continuation. DoDataSyncAsync checks
		/// IsCompleted to decide whether to subscribe again; it stays null until the first
		/// successful SetCloudSyncSSE.
		/// </summary>
		private Task SSETask;



		public VALRARIXForm()
			: base()
		{
			this.InitializeComponents();

			// Settings invokes these on PIN exit, PIN entry and logout; the handlers load another
			// page and clear or set the in-memory data of the PIN session.
			Settings.PinExited = this.OnPinExited;
			Settings.PinEntered = this.OnPinEntered;
			Settings.LoggedOut = this.OnLoggedOut;

			Shared.LoggingNote(3, "VALRARIXForm constructor end");
		}

		/// <summary>
		/// Runs once before the window first appears. It settles the device-ID migration, picks the
		/// start page, creates the browser at that page, wires the JavaScript bindings and starts
		/// SSE when logged in.
		/// </summary>
		private void VALRARIXForm_Load(Object sender, EventArgs e)
		{
			// Application isn't wanting to open, close immediately
			if (Shared.ForcedClosingFlag)
			{
				// The return matters: without it a browser would still be created for an
				// application that is exiting.
				Application.Exit();
				return;
			}

			Shared.LoggingNote(3, "VALRARIXForm start browser initialization");

			string StartingPage;

			object deviceIDVer;
			// A missing or different device-ID version is migrated once. If the old and new
			// computer IDs differ, the stored login (if any) is dropped. Otherwise version 1 is
			// recorded so this check passes next time.
			if (!Settings.CurrentSettings.TryGetValue(Settings.UserSettings.DeviceIDVersion, out deviceIDVer) || ((byte)deviceIDVer) != 1)
			{
				if (!Shared.OldComputerID.SequenceEqual(Shared.ComputerID))
				{ if (Settings.IsLoggedIn()) Settings.Logout(); }
				else
				{
					Settings.CurrentSettings[Settings.UserSettings.DeviceIDVersion] = (byte)1;
					Settings.SaveDBSetting(null, Settings.UserSettings.DeviceIDVersion, true, 1, (byte)1);
				}
			}

			object eulaSeenObj;
			// The start page is chosen in this order: EULA, then login, then PIN, then the licence
			// check. A missing DoNotShowEULA setting counts as not seen.
			if (!(Settings.CurrentSettings.TryGetValue(Settings.UserSettings.DoNotShowEULA, out eulaSeenObj) && (bool)eulaSeenObj))
				StartingPage = EULAPageAddress;
			else if (Settings.IsLoggedIn())
				if (Settings.EnterPinKey())
					if ((bool)Settings.CurrentSettings[Settings.UserSettings.HasBaseLicence])
						StartingPage = HomePageAddress;
					else
						StartingPage = NoLicencePageAddress;
				else
					StartingPage = PinPageAddress;
			else
				StartingPage = LoginPageAddress;

			// The start address is fixed here; later pages arrive through Load calls in
			// LoadBrowserPage and OnPinEntered.
			this.Browser = new CefSharp.WinForms.ChromiumWebBrowser(StartingPage) { Dock = DockStyle.Fill };

			#region Javascript Integration
			// The summary object reads its figures through these delegates, and its getters throw
			// InvalidOperationException until they are set, so this must happen before the page
			// can call them.
			this.Browser_Summary.GetGraphDelegate = Settings.GetWeeklyGraph;
			this.Browser_Summary.GetCompletedReportCountDelegate = Settings.GetCompletedTestsRecorded;
			this.Browser_Summary.GetPercentageImprovedDelegate = Settings.GetPercentageWeekChanged;

			// A Lock call from the page maps to Settings.ExitPin.
			this.Browser_Common.LockDelegate = Settings.ExitPin;

			// The handler is attached before the browser joins the panel, so it is in place before
			// the page first asks for a bound object.
			this.Browser.JavascriptObjectRepository.ResolveObject += this.JavascriptObjectRepository_ResolveObject;

			this.Browser.LifeSpanHandler = new LifeSpanHandler();
			#endregion
			
			this.pnlBrowser.Controls.Add(this.Browser);

			// SSE starts only with stored login details, because SetCloudSyncSSE needs the site ID
			// and serial number and shows a message box when either is missing.
			if (Settings.IsLoggedIn())
				this.SetCloudSyncSSE();

			Shared.LoggingNote(3, "VALRARIXForm end browser initialization");
		}

		/// <summary>
		/// Runs after the window first appears. The lockout check comes first because
		/// Program.SetToSleep may stop startup; only after that are update warnings, the pipe
		/// listener and the starting tray state handled.
		/// </summary>
		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);

			// Check lockout first

			try
			{
				if (Misc.IsLockedOut())
				{
					// A true result skips the rest of startup; false falls through to the
					// AlreadySetToSleep check below.
					if (Program.SetToSleep())
						return;
				}
			}
			catch (System.InvalidOperationException ex)
			{
				// An InvalidOperationException whose message contains "ambiguous" is reported
				// without upload, and startup carries on as if there were no lockout; any other
				// one propagates out of OnShown.
				if (!ex.Message.Contains("ambiguous"))
					throw;
				else
					Shared.ReportError(ex, false, "Misc.IsLockedOut was ambiguous");
			}

			// A value of 1 means sleep mode was entered, possibly by the call above, so the
			// application exits instead of finishing startup.
			if (Program.AlreadySetToSleep == 1)
			{
				Application.Exit();
				return;
			}

			// Now perform startup tests

			Shared.WarnIfUpdateIssue();

			// The pipe listener loops in the background and is not awaited; a fault of its task
			// goes to ReportOnErrorResult.
			this.ListenAtVALRARIXInstancePipeAsync().ContinueWith(Shared.ReportOnErrorResult);

			// OnShown means the window has just become visible, so when Program's state says
			// hidden it is sent back to the tray straight away.
			if (!Program.IsVisibleNotificationState)
				Program.SetVisibleNotificationStateAsync(false).ContinueWith(Shared.ReportOnErrorResult);
		}

		/// <summary>
		/// Answers CefSharp's request for a bound object by name. A null, empty or "All" name
		/// registers all five objects; one known name registers just that object, e.g.
		/// "cefSharp_Lists" registers Browser_Lists. The true argument asks for async binding, so
		/// page script gets promise-returning methods.
		/// </summary>
		internal void JavascriptObjectRepository_ResolveObject(object sender, CefSharp.Event.JavascriptBindingEventArgs e)
		{
			bool useAll = e.ObjectName == null || Object.Equals(e.ObjectName, String.Empty) || Object.Equals(e.ObjectName, "All");

			bool isAnyKnown = false;

			if (useAll || Object.Equals(e.ObjectName, "cefSharp_Summary"))
			{
				isAnyKnown = true;
				e.ObjectRepository.Register("cefSharp_Summary", this.Browser_Summary, true, BindingOptions.DefaultBinder);
			}

			if (useAll || Object.Equals(e.ObjectName, "cefSharp_Patient"))
			{
				isAnyKnown = true;
				e.ObjectRepository.Register("cefSharp_Patient", this.Browser_Patient, true, BindingOptions.DefaultBinder);
			}

			if (useAll || Object.Equals(e.ObjectName, "cefSharp_Lists"))
			{
				isAnyKnown = true;
				e.ObjectRepository.Register("cefSharp_Lists", this.Browser_Lists, true, BindingOptions.DefaultBinder);
			}
			
			if (useAll || Object.Equals(e.ObjectName, "cefSharp_Common"))
			{
				isAnyKnown = true;
				e.ObjectRepository.Register("cefSharp_Common", this.Browser_Common, true, BindingOptions.DefaultBinder);
			}

			if (useAll || Object.Equals(e.ObjectName, "cefSharp_Login"))
			{
				isAnyKnown = true;
				e.ObjectRepository.Register("cefSharp_Login", this.Browser_Login, true, BindingOptions.DefaultBinder);
			}

			// Any other name throws, so a page asking for an unknown object fails with an error
			// instead of getting nothing.
			if (!isAnyKnown)
				throw new NotImplementedException("Have not implemented javascript object \"" + e.ObjectName + "\"");
		}
		
		/// <summary>
		/// Shared by PIN exit and logout: it stops the SSE subscription, drops patients from memory
		/// and clears the key owner. Cancelling does not dispose the token source; SetCloudSyncSSE
		/// does that when it subscribes again.
		/// </summary>
		private void _OnPinExited()
		{
			this.SSETokenSource?.Cancel();
			Settings.ClearPatients();
			Shared.KeyOwner = null;
		}

		private void OnPinExited()
		{
			Shared.LoggingNote(3, "OnPinExited starts");
			this._OnPinExited();
			// After a PIN exit the PIN page is shown; after logout (below) the EULA page, whose
			// query string is rebuilt from the current settings.
			LoadBrowserPage(AvailablePageEnum.Pin);
		}

		private void OnLoggedOut()
		{
			Shared.LoggingNote(3, "OnLoggedOut starts");
			this._OnPinExited();
			LoadBrowserPage(AvailablePageEnum.Eula);
		}

		/// <summary>
		/// Tries the sync semaphore without waiting. A refusal records syncAgain, so the request is
		/// served later by the finally block of the sync that holds it, or by the sync that
		/// OnTestFinished starts.
		/// </summary>
		private bool TryTakeDataSyncSemaphore()
		{
			bool got = this.DataSyncSemaphore.Wait(0);

			if (!got)
				this.syncAgain = true;
			
			return got;
		}

		/// <summary>
		/// Handles one SSE line, and only the exact line "cloudSync" acts. With the PIN entered it
		/// starts a sync; otherwise it raises the window above others, retries the licence check
		/// when the no-licence page is open, and drops TopMost half a second later. Returning true
		/// keeps the subscription reading.
		/// </summary>
		private bool _SetCloudSyncSSE_HandleSSE(string line)
		{
			if (Object.Equals(line, "cloudSync"))
			{
				#region Sync with Cloud

				if (Settings.IsPinnedIn())
				{
					this.DoDataSyncAsync(true).ContinueWith(Shared.ReportOnErrorResultQuietly);
				}
				else
				{
					this.SetTopMostOn();
					WinMisc.BringToFront(Program.MainForm);
					// If on the no-licence screen, retry
					if (this.Browser != null && this.Browser.CanExecuteJavascriptInMainFrame
						&& String.Equals(this.Browser.GetMainFrame().Url, NoLicencePageAddress, StringComparison.OrdinalIgnoreCase))
					{
						this.Browser.ExecuteScriptAsync("btnRetry_Click()");
					}
					// The delay continues on a pool thread, so TopMost is cleared through
					// BeginInvoke on the UI thread; only a fault of that invoke is reported.
					Task.Delay(500).ContinueWith((prevTask) => 
					{
						Task.Factory.FromAsync(this.BeginInvoke(new Action(this.SetTopMostOff)), this.EndInvoke).ContinueWith(Shared.ReportOnErrorResultQuietly, TaskContinuationOptions.OnlyOnFaulted);
					});
				}

				#endregion
			}

			return true; // Keep looking for messages
		}

		/// <summary>
		/// Called when the SSE stream breaks. If SSETask has completed by the time the sync it
		/// starts runs, that sync calls SetCloudSyncSSE to subscribe again.
		/// </summary>
		private void _SetCloudSyncSSE_HandleSSEBreak()
		{
			this.DoDataSyncAsync(true).ContinueWith(Shared.ReportOnErrorResultQuietly);
		}

		/// <summary>
		/// Starts a new SSE subscription and throws if the previous one is still active. A missing
		/// serial number is checked before a missing site ID, so with both missing only the
		/// serial-number message appears; either case returns false without subscribing.
		/// </summary>
		internal bool SetCloudSyncSSE()
		{
			Shared.LoggingNote(3, "SetCloudSyncSSE");

			if (this.SSETask?.IsCompleted == false)
				throw new InvalidOperationException("SetCloudSyncSSE cannot be run if cloud-sync SSE subscription is active");

			string siteid = Settings.GetSiteID();
			string username = Settings.GetFormattedSerialNumber();

			if (siteid == null || username == null)
			{
				if (username == null)
					MessageBox.Show(this, "Can not retrieve serial number");
				else if (siteid == null)
					MessageBox.Show(this, "Can not retrieve site id");

				return false;
			}

			// The old token source and task are disposed before being replaced. The check above
			// ensures the old task is null or completed, which Task.Dispose requires.
			this.SSETokenSource?.Dispose();
			this.SSETokenSource = new CancellationTokenSource();

			this.SSETask?.Dispose();
			// SSETask is the continuation rather than the subscription itself, so it completes
			// when the subscription ends for any reason, including cancellation from _OnPinExited.
			this.SSETask = Shared.SubscribeSSEAsync(siteid, username, this._SetCloudSyncSSE_HandleSSE, this._SetCloudSyncSSE_HandleSSEBreak, SSETokenSource.Token)
								  .ContinueWith(Shared.ReportOnErrorResultQuietly);

			return true;
		}

		/// <summary>
		/// Runs when Settings reports a correct PIN. The key owner comes from the Username setting,
		/// and the indexer throws KeyNotFoundException when that setting is missing, as it does
		/// below for HasBaseLicence.
		/// </summary>
		private void OnPinEntered()
		{
			string StartingPage;

			Shared.LoggingNote(3, "VALRARIXForm.OnPinEntered starts");
			Shared.KeyOwner = (string)Settings.CurrentSettings[Settings.UserSettings.Username];

			// A PIN entry loads the patients only when the HasBaseLicence setting is true. In all
			// other cases it shows the no-licence page.
			if ((bool)Settings.CurrentSettings[Settings.UserSettings.HasBaseLicence])
			{
				// The patient refresh happens only in the licensed branch.
				Settings.RefreshPatients(null);

				StartingPage = HomePageAddress;
			}
			else
				StartingPage = NoLicencePageAddress;

			// Browser is null until VALRARIXForm_Load, so a PIN entered before then changes no
			// page.
			this.Browser?.Load(StartingPage);
		}

		/// <summary>
		/// Returns null when the cloud query throws CloudSqlException. A Disabled result turns the
		/// local licence switch off, and Valid (or any unnamed value) turns it on. A None result
		/// (not licensed; the code's Invalid) leaves the switch unchanged.
		/// </summary>
		internal async Task<Cloud.LicenceEnum?> ConfirmLicenceAsync()
		{
			try
			{
				// ConfigureAwait(false) lets the rest run on a pool thread. The navigation-state
				// calls below are not awaited, so their tasks, and any script errors in them, are
				// left unobserved here.
				var licence = await Cloud.GetLicenceStatusAsync().ConfigureAwait(false);

				if (licence == Cloud.LicenceEnum.None)
					SetNavigationStateJavascriptAsync(VALRARIXForm.NavigationStateEnum.Error, null, "Client component isn't licenced");
				else if (licence == Cloud.LicenceEnum.Disabled)
				{
					SetNavigationStateJavascriptAsync(VALRARIXForm.NavigationStateEnum.Error, null, "Client component licence is disabled");
					Settings.LicenceSwitch(false);
				}
				else
				{
					Settings.LicenceSwitch(true);
				}

				return licence;
			}
			catch (CloudSql.CloudSqlException)
			{
				SetNavigationStateJavascriptAsync(VALRARIXForm.NavigationStateEnum.Error, null, "Couldn't sync");
				return null;
			}
		}

		/// <summary>
		/// The checks run in this order: PIN, then the cloud-access flag, then the connection, then
		/// optionally the time, then the licence. The first one that fails sets the error state and
		/// returns false. A missing CloudAccessEnabled setting counts as allowed.
		/// </summary>
		private async Task<bool> ValidateForCloudSyncAsync(bool checkTime, bool checkIsPinned, bool checkCloudAccess)
		{
			if (checkIsPinned && !Settings.IsPinnedIn())
			{
				Shared.LoggingNote(2, false, "ValidateForCloudSyncAsync returned false (pin wasn't entered)");
				SetNavigationStateJavascriptAsync(VALRARIXForm.NavigationStateEnum.Error, null, "Pin not entered");
				return false;
			}

			if (checkCloudAccess && Settings.CurrentSettings.ContainsKey(Settings.UserSettings.CloudAccessEnabled)
				&& !(bool)Settings.CurrentSettings[Settings.UserSettings.CloudAccessEnabled])
			{
				await this.AlertJavascriptAsync($"Access to the cloud has been disabled for this EvlaLor device. Please contact technical support on 1300 000 000, and quote serial number {(Settings.GetFormattedSerialNumber() ?? "????-????")}.").ConfigureAwait(false);
				Shared.LoggingNote(1, false, "DoDataSyncAsync failed because cloud-access is disabled");
				SetNavigationStateJavascriptAsync(VALRARIXForm.NavigationStateEnum.Error, null, "Device disabled");
				return false;
			}

			// Confirm connection
			string problem = await CloudSql.CloudSqlMisc.CheckConnectionsAsync().ConfigureAwait(false);
			// CheckConnectionsAsync reports a problem as text; null means the connections are
			// fine, and any text becomes the error shown in the navigation state.
			if (problem != null)
			{
				Shared.LoggingNote(3, false, "ValidateForCloudSyncAsync returned false (connection check failed)");
				SetNavigationStateJavascriptAsync(VALRARIXForm.NavigationStateEnum.Error, null, problem);
				return false;
			}

			if (checkTime)
			{
				if (!(await Cloud.ConfirmTimeAsync().ConfigureAwait(false)))
				{
					Shared.LoggingNote(3, false, "ValidateForCloudSyncAsync returned false (invalid time)");
					SetNavigationStateJavascriptAsync(VALRARIXForm.NavigationStateEnum.Error, null, "Invalid Time");
					return false;
				}
			}

			// Check licence
			var licence = await this.ConfirmLicenceAsync().ConfigureAwait(false);
			// ConfirmLicenceAsync has already set an Error state for null, None and Disabled;
			// these branches replace the message or change the page. Valid, or any other value,
			// passes.
			if (!licence.HasValue)
			{
				Shared.LoggingNote(3, false, "ValidateForCloudSyncAsync returned false (couldn't retrieve licence)");
				SetNavigationStateJavascriptAsync(VALRARIXForm.NavigationStateEnum.Error, null, "Connection failed");
				return false;
			}
			else if (licence.Value == Cloud.LicenceEnum.None)
			{
				Shared.LoggingNote(1, false, "ValidateForCloudSyncAsync returned false (shouldn't happen)");
				this.LoadBrowserPage(AvailablePageEnum.Login);
				return false;
			}
			else if (licence.Value == Cloud.LicenceEnum.Disabled)
			{
				Shared.LoggingNote(3, false, "ValidateForCloudSyncAsync returned false (licence disabled)");
				this.LoadBrowserPage(AvailablePageEnum.NoLicence);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Runs one full cloud sync. With requireLock true it takes DataSyncSemaphore itself; with
		/// false the caller must already hold it, because the finally block releases it either way.
		/// Order: validate, re-subscribe SSE if needed, check pending deactivation, snapshot
		/// scheduled tests, open the site database, check the site key, synchronise, then post-sync
		/// work. Returns true only when all of them succeed.
		/// </summary>
		private async Task<bool> DoDataSyncAsync(bool requireLock)
		{
			Shared.LoggingNote(4, $"DoDataSyncAsync({requireLock}) Starts");

			if (requireLock && !this.TryTakeDataSyncSemaphore())
			{
				Shared.LoggingNote(2, false, "DoDataSyncAsync failed because a sync is already in progress");
				return false;
			}
			if (requireLock)
				Shared.LoggingNote(4, "DoDataSyncAsync Lock obtained");
			// Cleared once the lock is held, so requests refused before this point are covered by
			// this run.
			this.syncAgain = false;

			bool methodExitHandled = false;

			// Attempt sync

			SQLiteConnection cnnSite = null;
			try
			{
				var ready = await this.ValidateForCloudSyncAsync(false, true, true).ConfigureAwait(false);
				if (!ready)
				{
					Shared.LoggingNote(3, false, "DoDataSyncAsync failed (ValidateForCloudSyncAsync returned false)");
					return false;
				}

				// If subscription isn't active, try setting it up (it will be fixed as a result of the other requests)
				if (this.SSETask.IsCompleted)
				{
					Shared.LoggingNote(2, $"DoDataSyncAsync: TestFinished SSETask IsComplete (IsFaulted = {SSETask.IsFaulted}); run again");
					this.SetCloudSyncSSE();
				}

				await Cloud.GetPendingDeactivationStatusAsync().ConfigureAwait(false);

				this.SetNavigationStateJavascriptAsync(VALRARIXForm.NavigationStateEnum.Syncing, 5);

				// Keys of the scheduled tests before syncing; OnDataSyncFinishedAsync compares
				// against them to count tests the sync added.
				_OldScheduledTestIDs = new List<string>();
				foreach (var kvp in Settings.IndexedScheduledTests)
					_OldScheduledTestIDs.Add(kvp.Key);

				// Opened for the synchronise step and closed in finally on every path, early
				// returns included.
				cnnSite = new SQLiteConnection(Settings.GetSiteConnectionString());
				var cmdSite = cnnSite.CreateCommand();
				cnnSite.Open();

				var validCurrentKey = await Cloud.ValidateCurrentSiteKeyAsync().ConfigureAwait(false);
				if (!validCurrentKey)
				{
					Shared.LoggingNote(1, "DoDataSyncAsync Ended (invalid site key)");
					return false;
				}

				// Handle data
				
				bool success = await Cloud.SynchroniseDataAsync(cmdSite).ConfigureAwait(false);
				if (!success)
				{
					// unsuccessful
					return false;
				}
				// Post-sync work runs while this method still holds the semaphore.
				await this.OnDataSyncFinishedAsync().ConfigureAwait(false);

				Shared.LoggingNote(3, false, "DoDataSyncAsync returned true");
				methodExitHandled = true;
				return true;
			}
			catch (Exception ex)
			{
				// Any exception sets the Error state with a distilled message; methodExitHandled
				// keeps the finally block from setting it a second time.
				this.HandleCloudSyncException(ex);
				methodExitHandled = true;

				return false;
			}
			finally
			{
				cnnSite?.Close();

				// Returns of false without an exception (failed validation, invalid site key,
				// unsuccessful synchronise) reach here unhandled and set the Error state with a
				// null message.
				if (!methodExitHandled)
					this.HandleCloudSyncException(null);

				// However it ended, the sync gives back the semaphore (taken here or handed over by
				// the caller), then serves a request that was refused while it ran.
				this.DataSyncSemaphore.Release();
				if (this.syncAgain)
					this.DoDataSyncAsync(true).ContinueWith(Shared.ReportOnErrorResultQuietly);
			}
		}

		/// <summary>
		/// Shows the Error state with a distilled message, or a null message when ex is null, then
		/// reports the exception unless its text contains "remote name could not be resolved";
		/// those are shown but not reported.
		/// </summary>
		private void HandleCloudSyncException(Exception ex)
		{
			string errorMessage = null;
			if (ex != null)
				errorMessage = CloudSql.CloudSqlException.Distill(ex);

			SetNavigationStateJavascriptAsync(VALRARIXForm.NavigationStateEnum.Error, null, errorMessage);

			if (ex != null && !ex.ToString().Contains("remote name could not be resolved"))
				Shared.ReportError(ex, false);
		}

		/// <summary>
		/// Ready at 100 percent ends the Syncing state that DoDataSyncAsync and
		/// DeleteScheduledAsync start at 5 percent.
		/// </summary>
		private void HandleCloudSyncSuccess()
		{
			SetNavigationStateJavascriptAsync(VALRARIXForm.NavigationStateEnum.Ready, 100);
		}

		/// <summary>
		/// Runs inside DoDataSyncAsync while that still holds the semaphore. It prunes old archived
		/// tests, counts new scheduled tests, pushes queued deletions, marks Ready only if those
		/// deletions worked, refreshes the page's patient list and decides whether to hide or show
		/// the window.
		/// </summary>
		private async Task OnDataSyncFinishedAsync()
		{
			Shared.LoggingNote(3, false, "OnDataSyncFinishedAsync start");

			Settings.ClearOldArchivedTests(null);
			int newtests = 0;
			foreach (var kvp in Settings.IndexedScheduledTests)
			{
				// A test counts as new when its LocalID was not among the keys recorded before the
				// sync; for example, 3 scheduled tests after a sync, 2 of them present before,
				// give newtests = 1.
				if(!this._OldScheduledTestIDs.Contains(kvp.Value.LocalID))
					newtests += 1;
			}

			bool deleteSucceeded = true;
			// The deletion is run without validation, since the sync has just validated, and
			// without the lock, since this sync holds it.
			if (!Cloud.DeleteScheduledPatientList.IsEmpty)
				deleteSucceeded = await this.DeleteScheduledAsync(false, false).ConfigureAwait(false);

			if (deleteSucceeded)
				HandleCloudSyncSuccess();

			SendPatientListAsync().ContinueWith(Shared.ReportOnErrorResult);

			// After a scheduled test the window hides only when MinimiseAfterReport is on and the
			// sync brought no new tests, so a freshly scheduled test keeps it in view. Remote
			// sessions minimized for the test are restored in either case.
			if (this.WasScheduledTestPerformed)
			{
				this.WasScheduledTestPerformed = false;
				if ((bool)Settings.CurrentSettings[Settings.UserSettings.MinimiseAfterReport] && newtests == 0)
				{
					Shared.LoggingNote(3, "OnDataSyncFinishedAsync: Test was performed, MinimiseAfterReport is on, and there are no new tests; hide in notification bar");
					await Program.SetVisibleNotificationStateAsync(false).ConfigureAwait(false);
				} 
				this.RestoreRemotes();
			}

			// Show test details if there is a test scheduled
			if (Settings.AutoStartTestInfo != null)
			{
				await Program.SetVisibleNotificationStateAsync(true).ConfigureAwait(false);
			}

			// The semaphore is still held at this point, so this call is refused and only sets
			// syncAgain again; the rerun itself starts from DoDataSyncAsync's finally block.
			if (this.syncAgain)
				this.DoDataSyncAsync(true).ContinueWith(Shared.ReportOnErrorResultQuietly);
		}

		/// <summary>
		/// Any state other than Maximized, Minimized included, becomes Maximized; Maximized becomes
		/// Normal. Returns the state that results.
		/// </summary>
		internal FormWindowState ToggleWindowState()
		{
			if (this.WindowState != FormWindowState.Maximized)
				this.WindowState = FormWindowState.Maximized;
			else
				this.WindowState = FormWindowState.Normal;

			return this.WindowState;
		}

		protected override void OnResize(EventArgs e)
		{
			// Check if window was put into restored
			if (this.WindowState != this.WindowStateLastCheckedNotMinimized && this.WindowState != FormWindowState.Minimized)
			{
				// Records the last Normal or Maximized state and tells the page only when it
				// changes; a minimize leaves it untouched, and _ShowFromNotificationIcon restores
				// to it.
				this.WindowStateLastCheckedNotMinimized = this.WindowState;
				this.SetWindowStateJavascriptAsync(this.WindowState);
			}
			
			base.OnResize(e);
		}

		private FormWindowState WindowStateLastCheckedNotMinimized = FormWindowState.Normal;
		
		/// <summary>
		/// A user close, while quitting is not allowed and sleep mode is not set, is cancelled and
		/// turned into hiding in the tray. Closes for other reasons, and ones already cancelled by
		/// a handler, pass through unchanged.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			Shared.LoggingNote(4, $"VALRARIXForm.OnFormClosing:\n\tCloseReason = {e.CloseReason}\n\tAllowQuit = {AllowQuit}\n\tAlready cancelled = {e.Cancel}\n\tAlready set to sleep = {Program.AlreadySetToSleep}\n\tForced closing flag = {Shared.ForcedClosingFlag}");

			if (!AllowQuit && Program.AlreadySetToSleep == 0)
			{
				if (e.CloseReason == CloseReason.UserClosing && !e.Cancel)
				{
					e.Cancel = true;
					Program.SetVisibleNotificationStateAsync(false).ContinueWith(Shared.ReportOnErrorResult);
				}
			}

			base.OnFormClosing(e);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			Shared.LoggingNote(4, "VALRARIXForm.OnFormClosed starts");

			base.OnFormClosed(e);

			Shared.LoggingNote(4, "VALRARIXForm.OnFormClosed ends");
		}

		/// <summary>
		/// Returns null when the system reports no battery. isCharging is true only when
		/// ACLineStatus is 1, so an unknown line status counts as not charging. A failed status
		/// call throws Win32Exception, which carries the last Win32 error.
		/// </summary>
		private static byte? GetBatteryPercentageRemaining(out bool isCharging)
		{
			// Doco: https://docs.microsoft.com/en-us/windows/win32/api/winbase/ns-winbase-system_power_status
			var status = default(Win32.SYSTEM_POWER_STATUS);
			if (!Win32.GetSystemPowerStatus(ref status))
				throw new Win32Exception();
			
			isCharging = (status.ACLineStatus == 1);

			if ((status.BatteryFlag & 0x80) == 0x80) // No system battery
				return null;

			return status.BatteryLifePercent;
		}
		
		/// <summary>
		/// Both TopMost helpers write only on a change and must run on the UI thread; pool-thread
		/// callers go through BeginInvoke or Invoke, as the SSE handler and GetAutoStartTest do.
		/// </summary>
		internal void SetTopMostOn()
		{
			if (!this.TopMost)
				this.TopMost = true;
		}

		internal void SetTopMostOff()
		{
			if (this.TopMost)
				this.TopMost = false;
		}

		#region ClientCommandPipe
		internal static string VALRARIXInstancePipeName
		{
			get
			{
				// Built on first read and cached in the static field; later reads return the
				// cached name.
				if (VALRARIXForm._VALRARIXInstancePipeName == null)
				{
					using (var currentprocess = System.Diagnostics.Process.GetCurrentProcess())
					{
						// There is one pipe name per Windows session. For example, session 2 gives
						// "VALRARIXInstance_2", so instances in other sessions do not collide.
						VALRARIXForm._VALRARIXInstancePipeName = String.Format("VALRARIXInstance_{0}", currentprocess.SessionId);
					}
				}

				return VALRARIXForm._VALRARIXInstancePipeName;
			}
		}
		private static string _VALRARIXInstancePipeName = null;

		/// <summary>
		/// The current server end of the instance pipe; ListenAtVALRARIXInstancePipeAsync replaces
		/// it for each connection and closes it after each message.
		/// </summary>
		private NamedPipeServerStream pipeValrarixInstance = null;

		#endregion

		/// <summary>
		/// SetThreadExecutionState applies to the calling thread, so this runs on the UI thread
		/// through BeginInvoke, and OnTestFinished clears it on that same thread with Continuous
		/// alone. TopMost is also turned off while the test runs.
		/// </summary>
		private void PreventSleep()
		{
			Win32.SetThreadExecutionState(Win32.ExecutionStateEnum.Continuous | Win32.ExecutionStateEnum.SystemRequired | Win32.ExecutionStateEnum.DisplayRequired);
			Shared.LoggingNote(2, "Set sleep mode and screen locking OFF");

			this.SetTopMostOff();
		}

		/// <summary>
		/// Show the dialog hint when a test is occurring
		/// </summary>
		/// <param name="currentTest"></param>
		private void ShowTestInProgressMessage(Test currentTest)
		{
			// This is done in a seemingly roundabout manner to be more verbose when given null Strings
			if (currentTest == null)
				throw new ArgumentNullException("currentTest");
			// Blank names are left out. First name "A" and last name "B" give a line break, "&ob;A
			// B&cb;" and another line break; with only one name there is no space, and with none
			// the part stays empty.
			string NamePartForMessage = String.Empty;
			if(!String.IsNullOrWhiteSpace(currentTest.FirstName))
				NamePartForMessage = currentTest.FirstName;
			if (!String.IsNullOrWhiteSpace(currentTest.LastName))
			{
				if (NamePartForMessage.Length > 0)
					NamePartForMessage += " ";
				NamePartForMessage += currentTest.LastName;
			}
			if (NamePartForMessage.Length > 0)
				NamePartForMessage = "\n&ob;" + NamePartForMessage + "&cb;\n";

			// The alert has neither OK button nor cross, so it stays until
			// CloseAlertJavascriptAsync closes it in OnTestFinished; the call is not awaited.
			AlertJavascriptAsync(String.Format("{0} test In Progress for\n{1}\n&oi;This message will close once the test is completed,\nor the test software is closed&ci;", currentTest.TestType, NamePartForMessage), false, false)
					.ContinueWith(Shared.ReportOnErrorResultQuietly);
		}

		/// <summary>
		/// Returns false only when a handler sets Cancel, which OnTestStartedAsync never does; a
		/// busy form arrives instead as an exception out of this method, with no semaphore left
		/// held.
		/// </summary>
		private async Task<bool> RunStartTestEventAsync(Test test)
		{
			if (test == null)
				throw new ArgumentNullException("test");

			TestStartedEventArgs startArgs = new TestStartedEventArgs();

			await this.OnTestStartedAsync(test, startArgs).ConfigureAwait(false);

			if(startArgs.Cancel)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Restores all remote desktops which were minimized during the test
		/// </summary>
		private void RestoreRemotes()
		{
			Shared.LoggingNote(3, $"RestoreRemotes ({this.MinimizedRemoteDesktops.Count})");
			// Each window is minimized first if it is not already, then restored; restoring from
			// minimized returns a window to its prior state, so a maximized remote session comes
			// back maximized. A failing step is logged and the next handle is tried.
			foreach (var remote in this.MinimizedRemoteDesktops)
			{
				Shared.LoggingNote(4, $"RestoreRemotes: restore {remote} ({Win32.GetWindowText(remote)})");

				// do not un-maximize: SW_SHOWMAXIMIZED (3), SW_MAXIMIZE (3), SW_SHOW (5), SW_SHOWNORMAL (1), SW_RESTORE (9)
				if (!Win32.IsIconic(remote) && !Win32.ShowWindow(remote, 6)) // SW_MINIMIZE (6)
				{
					Shared.LoggingNote(1, $"RestoreRemotes ({remote}): {new Win32Exception().Message}");
					continue;
				}
				if (!Win32.ShowWindow(remote, 9)) // SW_RESTORE (9)
				{
					Shared.LoggingNote(1, $"RestoreRemotes ({remote}): {new Win32Exception().Message}");
					continue;
				}
			}

			// The set is cleared even when some restores failed, so later calls do not try those
			// handles again.
			this.MinimizedRemoteDesktops.Clear();
		}

		/// <summary>
		/// Call a function for each found remote desktop window
		/// </summary>
		/// <param name="callback">Return true to keep going</param>
		private static void EnumRemoteDesktops(Func<IntPtr, bool> callback)
		{
			// Walks top-level windows one at a time: each FindWindowEx call under the desktop
			// window returns the sibling after lastHandle, starting from the first when lastHandle
			// is zero. The loop ends at the last window or when the callback returns false.
			var lastHandle = IntPtr.Zero;
			while (true)
			{
				var desktopHandle = Win32.GetDesktopWindow();
				if (desktopHandle == IntPtr.Zero)
					break;

				var windowHandle = Win32.FindWindowEx(parentHandle: desktopHandle, childAfter: lastHandle, lclassName: null, windowTitle: null);
				if (windowHandle == IntPtr.Zero)
					break;

				// Matching is by title suffix; EndsWith(string) compares case-sensitively with the
				// current culture.
				if (Win32.GetWindowText(windowHandle).EndsWith("- Remote Desktop"))
				{
					if (!callback(windowHandle))
						break;
				}

				lastHandle = windowHandle;
			}
		}

		/// <summary>
		/// Minimize all remote desktop windows
		/// </summary>
		private void MinimizeRemotes()
		{
			Shared.LoggingNote(3, "MinimizeRemotes");

			// Clearing first means RestoreRemotes only touches windows minimized in this latest
			// pass.
			this.MinimizedRemoteDesktops.Clear();

			// rdc and VMWare view will run as separate processes, so use MainWindowHandles

			var processes = Process.GetProcessesByName("mstsc").Union(Process.GetProcessesByName("vmware-view")).ToArray();
			// Each process is disposed right after its main window handle is read; processes
			// without a main window, or whose window is already minimized, are skipped.
			for (int i = 0; i < processes.Length; i++)
			{
				var windowHandle = processes[i].MainWindowHandle;
				processes[i].Dispose();
				if (windowHandle == IntPtr.Zero)
					continue;

				if (Win32.IsIconic(windowHandle))
					continue;

				Shared.LoggingNote(4, $"MinimizeRemotes (A): minimize {windowHandle}");
				if (!Win32.ShowWindow(windowHandle, 6)) // SW_MINIMIZE (6)
				{
					Shared.LoggingNote(1, $"MinimizeRemotes ({windowHandle}): {new Win32Exception().Message}");
					continue;
				}

				// HashSet.Add returns false for a handle already recorded; that is logged and not
				// treated as an error.
				if (!this.MinimizedRemoteDesktops.Add(windowHandle))
					Shared.LoggingNote(3, $"MinimizeRemotes: (A) tried adding duplicate handle {windowHandle}");
			}

			// vmware blast / pcoip runs under one process, so find remotes manually

			EnumRemoteDesktops((hWnd) =>
			{
				// The title pass can meet windows already handled by the process pass; those are
				// minimized by now, so IsIconic skips them.
				if (Win32.IsIconic(hWnd)) // already minimized
					return true;

				Shared.LoggingNote(4, $"MinimizeRemotes (B): minimize {hWnd}");
				if (!Win32.ShowWindow(hWnd, 6)) // SW_MINIMIZE (6)
				{
					Shared.LoggingNote(1, "MinimizeRemotes: " + new Win32Exception().Message);
					return true;
				}

				if (!this.MinimizedRemoteDesktops.Add(hWnd))
					Shared.LoggingNote(3, $"MinimizeRemotes: (B) tried adding duplicate handle {hWnd}");

				return true; // keep looking, maybe there is more than one doing something funny
			});
		}

		#region Hardware Event Handlers
		/// <summary>
		/// Invoked before a test is performed. Event subscribers should alter "e" to tell the event dispatcher how to proceed with the test
		/// e.Cancel denotes whether the test has been cancelled
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		async Task OnTestStartedAsync(object sender, TestStartedEventArgs e)
		{
			if (sender == null)
				throw new ArgumentNullException("sender");

			// Waits with no time limit for a running sync to finish, then keeps DataSyncSemaphore
			// for the whole test; syncs asked for meanwhile are refused and set syncAgain.
			// OnTestFinished releases it.
			await this.DataSyncSemaphore.WaitAsync().ConfigureAwait(false);

			var test = (Test)sender;
			
			// Show popup message
			this.ShowTestInProgressMessage(test);

			// Checked without waiting. If it is busy, DataSyncSemaphore is given back before the
			// exception reaches the caller, which then does not run OnTestFinished.
			if (!TestOccurringSemaphore.Wait(0))
			{
				this.DataSyncSemaphore.Release();
				throw new InvalidOperationException("VALRARIX is busy with another test (or trying to enter sleep-restarter mode)");
			}

			// Prevent sleep and screen locking while the test occurs
			await Task.Factory.FromAsync(this.BeginInvoke(new Action(this.PreventSleep)), this.EndInvoke).ConfigureAwait(false);

			// Record the time that the test is launched
			Settings.SetLastUsed(test, DateTime.Now);
		}

		/// <summary>
		/// Invoked when the device software closes (whether test occurs or not) as well as when a review event happens
		/// </summary>
		/// <param name="sender">The original Test object that had _StartTest or _Review invoked on it</param>
		/// <param name="e"></param>
		private async void OnTestFinished(object sender, TestFinishedEventArgs e)
		{
			// Async void, so exceptions cannot reach the caller and the catch reports them. It
			// undoes OnTestStartedAsync in order: releases DataSyncSemaphore, restores remotes
			// after a cancel, re-enables sleep on the UI thread and releases
			// TestOccurringSemaphore, then shows the window, flags scheduled tests and starts a
			// sync.
			Shared.LoggingNote(2, "OnTestFinished Starts ({0}, {1}, {2})", e.Action, e.ChangeDetected?"change detected":"no change detected", e.State);
			try
			{
				// Release debounce semaphore
				this.DataSyncSemaphore.Release();

				// Revert remote desktops
				if (e.State == TestStatusEnum.Cancelled)
					this.RestoreRemotes();

				// Check input is as expected
				var senderTest = sender as Test;
				if (senderTest == null)
					throw new ArgumentException("Must be Test object", "sender");

				// Runs on the UI thread because the execution state set by PreventSleep belongs to
				// that thread; Continuous alone drops the system and display requirements.
				await Task.Factory.FromAsync(this.BeginInvoke(new Action(() =>
				{
					Win32.SetThreadExecutionState(Win32.ExecutionStateEnum.Continuous);
					Shared.LoggingNote(2, "Set sleep mode and screen locking ON");
				})), this.EndInvoke).ConfigureAwait(false);
				this.TestOccurringSemaphore.Release();
				// An Error result skips closing dialogs: StartTest and ReviewTest raise their
				// error alert before calling this, and closing here would remove it.
				if(e.State != TestStatusEnum.Error)
					this.CloseAlertJavascriptAsync().ContinueWith(Shared.ReportOnErrorResultQuietly);
				await Program.SetVisibleNotificationStateAsync(true).ConfigureAwait(false);

				// Only Done can flag a scheduled test. A scheduled recording that started but has
				// not finished counts as programmed; otherwise a scheduled, not archived test
				// counts only when it is marked for upload, the review changed it and the PIN is
				// still entered.
				if (e.State == TestStatusEnum.Done)
				{
					if (TestExtension.WasRecordingStarted(senderTest) && !TestExtension.WasRecordingFinished(senderTest))
					{
						if (TestExtension.IsScheduled(senderTest))
						{
							Shared.LoggingNote(3, "OnTestFinished: Device programmed");
							this.WasScheduledTestPerformed = true;
						}
					}
					else
					{
						Shared.LoggingNote(3, $"OnTestFinished Has Test (archived = {TestExtension.GetIsArchived(senderTest)})");
						if (TestExtension.GetPerformUpload(senderTest) && e.ChangeDetected &&
							Settings.IsPinnedIn() && !TestExtension.GetIsArchived(senderTest) && TestExtension.IsScheduled(senderTest))
						{
							Shared.LoggingNote(3, "OnTestFinished: Scheduled Test done");
							this.WasScheduledTestPerformed = true;
						}
					}
				}

				// This handles the scheduled test uploading
				// a debounce is used, so if this method is run too quickly after a previous attempt, it may not occur
				// If a DataSync is in the process of starting or ending, this will fail
				this.DoDataSyncAsync(true).ContinueWith(Shared.ReportOnErrorResultQuietly, TaskContinuationOptions.OnlyOnFaulted);

				// The sync started above is not awaited; only its faults are reported, and a
				// refusal because the lock is busy just leaves syncAgain set.
				Shared.LoggingNote(4, $"OnTestFinished Ends with {e.State}");
				senderTest = null;
			}
			catch (Exception ex)
			{
				Shared.ReportError(ex, true, "", true); // INTERACTS WITH TEST!
			}
		}
		#endregion

		/// <summary>
		/// Serves the per-session pipe, one client per round, until sleep mode is set. A call that
		/// finds the round flag already set returns at once. A "showhidden" message shows the
		/// window and answers with the form handle; other messages are read and ignored.
		/// </summary>
		internal async Task ListenAtVALRARIXInstancePipeAsync()
		{
			Shared.LoggingNote(3, "ListenAtVALRARIXInstancePipeAsync starts");

			while (Program.AlreadySetToSleep == 0)
			{
				if (Interlocked.Exchange(ref ListenAtVALRARIXInstancePipeAsyncLock, 1) == 1)
				{
					Shared.LoggingNote(3, "ListenAtVALRARIXInstancePipeAsync finishes due to lock");
					return; // don't listen twice
				}

				// A new server stream is created every round because the previous one is closed in
				// finally; the flag is freed there too.
				try
				{
					// Open pipe
					this.pipeValrarixInstance = Shared.CreateNewInOutServerStream(VALRARIXForm.VALRARIXInstancePipeName);

					// Await new connection
					await Task.Factory.FromAsync(this.pipeValrarixInstance.BeginWaitForConnection, this.pipeValrarixInstance.EndWaitForConnection, null)
						.ConfigureAwait(false);

					// Handle action
					var message = Shared.GetMessageFromPipe(this.pipeValrarixInstance, 100);
					// The match ignores case; the reply is the window handle written as decimal
					// text.
					if (message.Equals("showhidden", StringComparison.OrdinalIgnoreCase))
					{
						await Program.SetVisibleNotificationStateAsync(true).ConfigureAwait(false);
						Misc.SendPipeMessage(this.pipeValrarixInstance, this.Handle.ToString(), false);
					}
				}
				catch (ObjectDisposedException)
				{
					// Disposal of the pipe ends the current round quietly; the loop then carries
					// on while sleep mode is not set.
					Shared.LoggingNote(3, "pipeValrarixInstance was disposed");
				}
				catch (Exception ex)
				{
					Shared.ReportError(ex, false, "", true);
				}
				finally
				{
					this.pipeValrarixInstance?.Close();
					Volatile.Write(ref ListenAtVALRARIXInstancePipeAsyncLock, 0);
				}
			}

			Shared.LoggingNote(3, "ListenAtVALRARIXInstancePipeAsync finishes");
		}

		/// <summary>
		/// Brings this.Visible in line with Program.IsVisibleNotificationState. The quick check
		/// reads Visible from whichever thread calls; the change itself is made on the UI thread,
		/// through BeginInvoke when needed. Returns false when another change was already in
		/// progress.
		/// </summary>
		internal async Task<Boolean> RefreshNotificationStateAsync()
		{
			Shared.LoggingNote(4, "RefreshNotificationStateAsync starts");

			if (Program.IsVisibleNotificationState == this.Visible)
			{
				Shared.LoggingNote(4, "RefreshNotificationStateAsync ends with true (already in appropriate state)");
				
				return true;
			}

			if (this.InvokeRequired)
			{
				var invokeResult = await Task.Factory.FromAsync(this.BeginInvoke(new Func<Boolean>(this._RefreshNotificationState_UIThreadOnly)), this.EndInvoke)
					.ConfigureAwait(false);
				bool invokedResult = (bool)invokeResult;

				Shared.LoggingNote(4, $"RefreshNotificationStateAsync ends (after invoke) with {invokedResult}");
				
				return invokedResult;
			}
			else
			{
				bool result = this._RefreshNotificationState_UIThreadOnly();

				Shared.LoggingNote(4, $"RefreshNotificationStateAsync ends with {result}");

				return result;
			}
		}

		/// <summary>
		/// 1 while a show or hide is being applied; a nested call during that time returns false
		/// instead of changing Visible.
		/// </summary>
		private int RefreshNotificationState_Lock = 0;

		/// <summary>
		/// Only call from UI thread and while checking this.Visible
		/// </summary>
		/// <returns></returns>
		private Boolean _RefreshNotificationState_UIThreadOnly()
		{
			if (this.InvokeRequired)
				throw new InvalidOperationException("_RefreshNotificationState_UIThreadOnly was not run on the UI thread.");
			
			var newVisible = Program.IsVisibleNotificationState;
			
			// The target is read again after the lock is taken, so the change applied is the
			// latest one; if it already matches Visible, the loop ends without a change.
			while (newVisible != this.Visible)
			{
				if (Interlocked.Exchange(ref RefreshNotificationState_Lock, 1) == 1)
					return false;
					
				try
				{
					newVisible = Program.IsVisibleNotificationState;

					if (newVisible == this.Visible)
						continue;

					// Change state
					if (newVisible)
						_ShowFromNotificationIcon();
					else
						_HideInNotificationIcon();
				}
				finally
				{
					Volatile.Write(ref RefreshNotificationState_Lock, 0);
				}
			 }

			return true; // done
		}

		/// <summary>
		/// Drains the shared deletion queue. A ScheduledTest is deleted in the cloud for its
		/// patient and test type, and locally only when the cloud call returns true; a Patient has
		/// all its scheduled tests deleted, with test type null and no local step. An item leaves
		/// the queue before its cloud call, so an exception drops that item, and an unknown item
		/// type throws with later items still queued.
		/// </summary>
		private async Task _DeleteScheduledAsync()
		{
			Shared.LoggingNote(3, false, "_DeleteScheduledAsync Start Work");

			while (Cloud.DeleteScheduledPatientList.TryDequeue(out object popped))
			{
				byte[] pat = null;
				DeviceInterfaces.TestTypeEnum? tty = null;

				if (popped is ScheduledTest p)
				{
					pat = Settings.IndexedPatients[p.PatientID].IdentityHash;
					tty = p.TestType;

					if (await Cloud.DeleteScheduledAsync(Settings.IndexedPatients[p.PatientID].CloudID.Value, pat, tty).ConfigureAwait(false))
						p.Delete(null);

				}
				else if (popped is Patient p2)
				{
					pat = p2.IdentityHash;
					tty = null;
					
					await Cloud.DeleteScheduledAsync(p2.CloudID.Value, pat, tty).ConfigureAwait(false);
				}
				else
				{
					throw new NotImplementedException($"{nameof(Cloud.DeleteScheduledPatientList)} cannot contain a {popped.GetType().Name}.");
				}
			}

			Shared.LoggingNote(3, false, "_DeleteScheduledAsync Ended successfully");
		}

		/// <summary>
		/// Validation comes before the lock, so a failed validation leaves the semaphore alone.
		/// With requireLock false the caller must hold the semaphore, as OnDataSyncFinishedAsync
		/// does, and it is then not released here. Ready is set only when validating, because
		/// inside a sync the caller sets it.
		/// </summary>
		private async Task<bool> DeleteScheduledAsync(bool requireValidation, bool requireLock)
		{
			// Ensure requirements
			if (requireValidation && !(await this.ValidateForCloudSyncAsync(false, true, true)))
			{
				Shared.LoggingNote(3, false, "DeleteScheduledAsync Ended (couldn't validate device for cloud sync)");
				return false;
			}
			if (requireLock && !this.TryTakeDataSyncSemaphore())
			{
				Shared.LoggingNote(2, false, "DeleteScheduledAsync failed because a sync is already in progress");
				return false;
			}

			this.SetNavigationStateJavascriptAsync(VALRARIXForm.NavigationStateEnum.Syncing, 5);

			try
			{
				#region Delete Scheduled Code
				await this._DeleteScheduledAsync().ConfigureAwait(false); 
				#endregion
				
				// Auto-start details are refreshed once the queue is drained, whether or not
				// anything was deleted.
				Settings.RefreshAutoStartTestInfo(null);

				if (requireValidation)
					this.HandleCloudSyncSuccess();

				return true;
			}
			catch (Exception ex)
			{
				this.HandleCloudSyncException(ex);

				return false;
			}
			finally
			{
				if (requireLock)
					this.DataSyncSemaphore.Release();
			}
		}

		/// <summary>
		/// Returns null without a serial number; string concatenation treats null as empty, so
		/// GetQueryStringPart simply leaves the part out.
		/// </summary>
		private static string GetUserIDQueryStringPart()
		{
			string userid = Settings.GetFormattedSerialNumber();

			if (userid != null)
				userid = "&userid=" + userid;

			return userid;
		}

		/// <summary>
		/// The site ID part is read from the Username setting; a missing, non-string or empty value
		/// gives null.
		/// </summary>
		private static string GetSiteIDQueryStringPart()
		{
			object siteid;
			if (Settings.CurrentSettings.TryGetValue(Settings.UserSettings.Username, out siteid))
			{
				var _siteid = siteid as String;
				if (!String.IsNullOrEmpty(_siteid))
					return "&siteid=" + _siteid;
			}

			return null;
		}

		/// <summary>
		/// Example: version V, serial S and no Username setting give "?version=V&amp;userid=S". The
		/// parts are rebuilt each time a page address with a query string is read.
		/// </summary>
		private static string GetQueryStringPart()
		{
			return "?version=" + Shared.CurrentVersion + GetUserIDQueryStringPart() + GetSiteIDQueryStringPart();
		}

		/// <summary>
		/// The home and information pages carry no query string; the other addresses append it.
		/// </summary>
		private static string HomePageAddress {
			get
			{
				return "internal://local/dashboard.html";
			}
		}

		private static string PinPageAddress
		{
			get
			{
				return "internal://local/pin.html" + GetQueryStringPart();
			}
		}

		private static string LoginPageAddress
		{
			get
			{
				return "internal://local/login.html" + GetQueryStringPart();
			}
		}

		private static string NoLicencePageAddress
		{
			get
			{
				return "internal://local/nolicence.html" + GetQueryStringPart();
			}
		}

		private static string EULAPageAddress
		{
			get
			{
				return "internal://local/eula.html" + GetQueryStringPart();
			}
		}

		private static string HelpPageAddress
		{
			get
			{
				return "internal://local/information.html";
			}
		}

		public enum AvailablePageEnum { Eula, Login, Pin, NoLicence, Home, About };

		/// <summary>
		/// About maps to the information page, and any value not listed throws. Nothing loads while
		/// Browser is still null.
		/// </summary>
		public void LoadBrowserPage(AvailablePageEnum toMe)
		{
			string page;
			
			if (toMe == AvailablePageEnum.Home)
				page = HomePageAddress;
			else if (toMe == AvailablePageEnum.Eula)
				page = EULAPageAddress;
			else if (toMe == AvailablePageEnum.Login)
				page = LoginPageAddress;
			else if (toMe == AvailablePageEnum.Pin)
				page = PinPageAddress;
			else if (toMe == AvailablePageEnum.NoLicence)
				page = NoLicencePageAddress;
			else if (toMe == AvailablePageEnum.About)
				page = HelpPageAddress;
			else
				throw new NotImplementedException("LoadBrowserPage for AvailablePageEnum." + toMe.ToString());

			this.Browser?.Load(page);
		}

		/// <summary>
		/// A rejected PIN calls setInvalidPin on the current page; an accepted one does nothing
		/// more here.
		/// </summary>
		private void EnterPin(String pin, bool doRemember)
		{
			if (!Settings.EnterPin(Settings.GetPinBytes(pin), doRemember))
			{
				this.Browser.ExecuteScriptAsync("setInvalidPin();");
			}
		}

		/// <summary>
		/// Pushes the patient JSON to the page. It returns quietly when the browser is missing or
		/// not ready, and the script returns early when the page defines no receivePatientList, so
		/// pages without a patient list ignore it.
		/// </summary>
		public async Task SendPatientListAsync()
		{
			Shared.LoggingNote(3, "SendPatientListAsync start");

			if (this.Browser == null || !this.Browser.CanExecuteJavascriptInMainFrame)
			{
				Shared.LoggingNote(3, "SendPatientListAsync ends (not ready)");
				return;
			}

			// The JSON is escaped so it can sit inside the single-quoted script literal below.
			string formattedJSON = Settings.EscapeForJavascriptString(GetPatientListJSON());
			string jsStatement = "if (!('receivePatientList' in window)) return; receivePatientList('" + formattedJSON + "');";
			if (Shared.IsDiagnostic)
				Shared.FileNote("\n\nSendPatientListAsync:\n{0}\n\n", jsStatement);
			
			await this.SendJavascriptStatementForEvaluateAsync(jsStatement).ConfigureAwait(false);

			Shared.LoggingNote(3, "SendPatientListAsync ends");
		}

		/// <summary>
		/// Joins each patient's JSON into an array; a comma is added once the text holds more than
		/// the opening bracket, and no patients give "[]".
		/// </summary>
		private static string GetPatientListJSON()
		{
			var temparray = @"[";
			foreach (Patient p in Settings.Patients)
			{
				if (temparray.Length > 1)
					temparray += ",";
				temparray += p.ToJSON();
			}
			temparray += @"]";

			return temparray;
		}

		#region Dialog Helpers
		/// <summary>
		/// Only call while _Dialog is not being called
		/// </summary>
		/// <returns></returns>
		internal Task CloseAlertJavascriptAsync()
		{
			return this.SendJavascriptStatementForEvaluateAsync("resolveElementDialog(null);");
		}

		internal Task AlertJavascriptAsync(String message, Boolean includeOKButton = true, Boolean showCross = true)
		{
			if (message == null)
				throw new ArgumentNullException("message");

			// The flags become script literals, e.g. ("msg", false, false) gives alertAsync('msg',
			// false, false).
			return this.SendJavascriptStatementForEvaluateAsync("await alertAsync('" + Settings.EscapeForJavascriptString(message) + "', " + includeOKButton.ToString().ToLower() + ", " + showCross.ToString().ToLower() + ");");
		}

		internal async Task<DialogResult> MessageBoxJavascriptAsync(String message, MessageBoxButtons buttons, Boolean showCross = true)
		{
			if (message == null)
				throw new ArgumentNullException("message");

			// The buttons value goes over as its integer and the page's integer answer is cast
			// back to DialogResult, so both sides use the WinForms numbering: RetryCancel is 5 and
			// Cancel is 2.
			return (DialogResult)await this.SendJavascriptStatementForEvaluateAsync<int>($"return await dialogAsync('{Settings.EscapeForJavascriptString(message)}', {(int)buttons}, {showCross.ToString().ToLower()});")
				.ConfigureAwait(false);
		}

		internal Task PassingMessageJavascriptAsync(String message)
		{
			if (message == null)
				throw new ArgumentNullException("message");

			return this.SendJavascriptStatementForEvaluateAsync("await passingMessageAsync('" + Settings.EscapeForJavascriptString(message) + "');");
		}

		internal async Task<bool> WarnJavascriptAsync(String message)
		{
			if (message == null)
				throw new ArgumentNullException("message");

			// The answer must be a boolean: null throws InvalidOperationException in the generic
			// helper, because bool is a value type.
			return await this.SendJavascriptStatementForEvaluateAsync<bool>("return await warnAsync('" + Settings.EscapeForJavascriptString(message) + "');")
				.ConfigureAwait(false);
		}

		internal async Task<bool> ConfirmJavascriptAsync(String query)
		{
			if (query == null)
				throw new ArgumentNullException("query");

			return await this.SendJavascriptStatementForEvaluateAsync<bool>("return await confirmAsync('" + Settings.EscapeForJavascriptString(query) + "');")
				.ConfigureAwait(false);
		}
		#endregion

		#region Shortcuts for Communication
		/// <summary>
		/// Navigation status shown by the page
		/// NOTE: Completion isn't designed to work under Ready state. Error and other should be followed by a Ready state
		/// </summary>
		internal enum NavigationStateEnum { Syncing, Ready, Error }
		/// <summary>
		/// Set failure/etc. status
		/// </summary>
		/// <param name="state"></param>
		/// <param name="percentDone"></param>
		/// <param name="error"></param>
		/// <returns></returns>
		internal Task SetNavigationStateJavascriptAsync(NavigationStateEnum state, int? percentDone, String error = null)
		{
			Shared.LoggingNote(4, $"SetNavigationStateJavascriptAsync({state}, {Misc.WriteStringOrNull(percentDone)}, {Misc.WriteStringOrNull(error)})");

			// The last state, percent and error are stored before the script is sent, so they hold
			// the latest request even if sending fails.
			this._NavigationState_LastState = state;
			this._NavigationState_LastPercentDone = percentDone;
			this._NavigationState_LastError = error;

			String percent = percentDone == null ? "null" : percentDone.ToString();
			String _error = error != null ? "'" + Settings.EscapeForJavascriptString(error) + "'" : "null";

			// Example: (Syncing, 5, null) gives "await setNavigationStateAsync('Syncing', 5,
			// null);"; the state is written as its enum name.
			String js = $"await setNavigationStateAsync('{state}', {percent}, {_error});";

			return this.SendJavascriptStatementForEvaluateAsync(js);
		}

		internal Task SetWindowStateJavascriptAsync(FormWindowState state)
		{
			// The page receives the enum name, e.g. 'Maximized' or 'Normal'.
			String state_string = state.ToString();
			String js = "setWindowState('" + state_string + "');";

			Shared.LoggingNote(4, $"SetWindowStateJavascriptAsync('{state_string}'): {js}");
			return this.SendJavascriptStatementForEvaluateAsync(js);
		}

		/// <summary>
		/// Wraps the statement in an async function that first awaits the page's readyPromise, so
		/// the statement may use await and runs only once the page is ready. Throws before running
		/// when Browser is null or not ready, and after running when evaluation reports failure;
		/// the function's own result is not read.
		/// </summary>
		private async Task SendJavascriptStatementForEvaluateAsync(String functionBody)
		{
			if (functionBody == null)
				throw new ArgumentNullException("functionBody");
			if (this.Browser == null)
				throw new InvalidOperationException("Browser component is null");
			if (!this.Browser.CanExecuteJavascriptInMainFrame)
				throw new InvalidOperationException("Browser component not ready for javascript");

			var useAllJS = "(async function() {await readyPromise; " + functionBody + "})();";
			
			var result = await this.Browser.EvaluateScriptAsync(useAllJS).ConfigureAwait(false);

			if (result == null)
				throw new Exception("No javascript response returned.");

			if (!result.Success)
				throw new Exception(result.Message);
		}

		/// <summary>
		/// If you expect T to be a struct, then an exception will be thrown if the JS response is null (too-strict error-checking/helpfulness)
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="functionBody"></param>
		/// <returns></returns>
		private async Task<T> SendJavascriptStatementForEvaluateAsync<T>(String functionBody)
		{
			if (functionBody == null)
				throw new ArgumentNullException("functionBody");
			if (this.Browser == null)
				throw new InvalidOperationException("Browser component is null");
			if (!this.Browser.CanExecuteJavascriptInMainFrame)
				throw new InvalidOperationException("Browser component not ready for javascript");

			// Same wrapping, but with return and EvaluateScriptAsPromiseAsync, so the value the
			// statement returns after its awaits comes back in result.Result and is cast to T; a
			// value of another type makes the cast throw InvalidCastException.
			var useJS = "return (async function() {await readyPromise; " + functionBody + "})();";
			
			var result = await this.Browser.EvaluateScriptAsPromiseAsync(useJS).ConfigureAwait(false);

			if (result == null)
				throw new Exception("No javascript response returned.");

			if (!result.Success)
				throw new Exception(result.Message);

			if (typeof(T).IsValueType && result.Result == null)
				throw new InvalidOperationException("SendJavascriptStatementForEvaluateAsync<T> expects a not null result for type " + typeof(T).Name + " (" + functionBody + ")");

			return (T)result.Result;
		}
		#endregion

		#region Refresh NotificationState
		/// <summary>
		/// Both notification-icon helpers are called only from
		/// _RefreshNotificationState_UIThreadOnly on the UI thread.
		/// </summary>
		private void _HideInNotificationIcon()
		{
			if (this.Visible)
			{
				this.Visible = false;
			}
		}

		/// <summary>
		/// Showing also undoes a minimize, back to the last Normal or Maximized state, and
		/// activates the window unless it already has the foreground.
		/// </summary>
		private void _ShowFromNotificationIcon()
		{
			if (!this.Visible)
			{
				this.Visible = true;
			}

			if (this.WindowState == FormWindowState.Minimized)
				this.WindowState = this.WindowStateLastCheckedNotMinimized;

			if (Win32.GetForegroundWindow() != this.Handle)
				this.Activate();
		}

		#endregion

		/// <summary>
		/// The _NavigationState_Last fields hold the values last passed to
		/// SetNavigationStateJavascriptAsync.
		/// </summary>
		private NavigationStateEnum? _NavigationState_LastState;
		private int? _NavigationState_LastPercentDone;
		private string _NavigationState_LastError;
		/// <summary>
		/// Set to 1 through Interlocked.Exchange while a pipe round runs, and back to 0 in that
		/// round's finally block.
		/// </summary>
		private int ListenAtVALRARIXInstancePipeAsyncLock;
		private List<string> _OldScheduledTestIDs;
		/// <summary>
		/// Written from pool threads and the UI thread, hence volatile; read at the end of a sync
		/// to decide on a rerun.
		/// </summary>
		private volatile bool syncAgain;
		/// <summary>
		/// Static: once Quit sets it, every later close passes OnFormClosing.
		/// </summary>
		private static volatile bool AllowQuit;
		/// <summary>
		/// Set by OnTestFinished and StartTestUpload, and cleared by OnDataSyncFinishedAsync when
		/// it acts on it.
		/// </summary>
		private bool WasScheduledTestPerformed;

		private class CefSharp_Login
		{
			/// <summary>
			/// Checks lengths (4 to 20 for username and password, the Settings limits for the PIN),
			/// derives a key from username and password, hashes that key with SHA-512, and sends
			/// hash, key and PIN bytes to device registration. The page gets the registration
			/// result as an integer.
			/// </summary>
			public async Task<int> LoginAsync(string username, string password, string pin)
			{
				if (username == null)
					throw new ArgumentNullException("username");
				if (username.Length < 4 || username.Length > 20)
					throw new ArgumentException("Argument must be between 4 and 20 characters (inclusive)", "username");
				if (password == null)
					throw new ArgumentNullException("password");
				if (password.Length < 4 || password.Length > 20)
					throw new ArgumentException("Argument must be between 4 and 20 characters (inclusive)", "password");
				if (pin == null)
					throw new ArgumentNullException("pin");
				if (pin.Length < Settings.MIN_PIN_LENGTH || pin.Length > Settings.MAX_PIN_LENGTH)
					throw new ArgumentException("Argument must be between 4 and 20 characters (inclusive)", "pin");

				byte[] passwordKey = await BobsMethods.Cryptography.GeneratePasswordKeyAsync(username, password).ConfigureAwait(false);
				byte[] passwordHash;
				using (var sha = new SHA512Managed())
				{
					passwordHash = sha.ComputeHash(passwordKey);
				}

				return (int)await Cloud.RegisterDeviceAsync(username, passwordHash, passwordKey, Settings.GetPinBytes(pin), null).ConfigureAwait(false);
			}

			public async Task<int> SignupAsync(string practiceName, string organisationName, string contactName, string phoneNumber, string email, string username, string password, string pin)
			{
				// The cloud makes the site before it takes the PIN, so each field is held to
				// LoginAsync's rule (4 to 20 characters) before the cloud is asked.
				foreach (var (name, value) in new[] { ("username", username), ("password", password), ("pin", pin) })
					if (value == null || value.Length < 4 || value.Length > 20)
						throw new ArgumentException("Argument must be between 4 and 20 characters (inclusive)", name);
				// A cloud failure becomes 0, either directly or when every inner exception of an
				// AggregateException is a CloudSqlException; any other inner exception makes
				// Handle throw a new AggregateException.
				try
				{
					return (int)await Cloud.CreateSiteAsync(username, password, pin, practiceName, organisationName, contactName, phoneNumber, email).ConfigureAwait(false);
				}
				catch (CloudSql.CloudSqlException)
				{
					return 0;
				}
				catch (AggregateException agEx)
				{
					agEx.Handle((ex) => ex is CloudSql.CloudSqlException);
					return 0;
				}
			}

			/// <summary>
			/// Null when the licence could not be fetched, otherwise the status as an integer; a
			/// Valid licence also moves the browser to the home page.
			/// </summary>
			public async Task<int?> CheckForBaseLicenceAsync()
			{
				var licence = await Program.MainForm.ConfirmLicenceAsync().ConfigureAwait(false);
				if (!licence.HasValue)
					return null;

				if (licence.Value == Cloud.LicenceEnum.Valid)
					Program.MainForm.LoadBrowserPage(AvailablePageEnum.Home);

				return (int)licence.Value;
			}

			/// <summary>
			/// Length limits are checked here so the page gets an argument error; the form's
			/// EnterPin then does the PIN check itself.
			/// </summary>
			public void EnterPin(string pin, bool doSaveCredentials)
			{
				if (pin == null)
					throw new ArgumentNullException("pin");
				if (pin.Length < Settings.MIN_PIN_LENGTH || pin.Length > Settings.MAX_PIN_LENGTH)
					throw new ArgumentException("Argument must be between 4 and 20 characters (inclusive)", "pin");

				Program.MainForm?.EnterPin(pin, doSaveCredentials);
			}

			public void ConfirmEULA(bool rememberInFuture)
			{
				// DoNotShowEULA is saved only when the user asks for it to be remembered. Otherwise the
				// EULA shows again at the next start.
				if (rememberInFuture)
				{
					Settings.CurrentSettings[Settings.UserSettings.DoNotShowEULA] = true;
					Settings.SaveSettings(Settings.CurrentSettings, null, null, null, false, true);
				}

				// A logged-in user whose stored PIN key works gets no navigation from here; one
				// without goes to the PIN page, and a user not logged in goes to login.
				if (Settings.IsLoggedIn())
				{
					if (!Settings.EnterPinKey())
						Program.MainForm?.LoadBrowserPage(AvailablePageEnum.Pin);
				}
				else
				{
					Program.MainForm?.LoadBrowserPage(AvailablePageEnum.Login);
				}
			}
		}

		/// <summary>
		/// Each getter logs around its delegate call and throws InvalidOperationException when the
		/// delegate is not set.
		/// </summary>
		private class CefSharp_Summary
		{
			public Func<string> GetGraphDelegate;
			public Func<int> GetCompletedReportCountDelegate;
			public Func<int?> GetPercentageImprovedDelegate;

			public string GetGraph()
			{
				Shared.LoggingNote(3, "CefSharp_Summary.GetGraph start");
				// A delegate that returns null is treated the same as a missing one.
				string graph = GetGraphDelegate?.Invoke();
				if (graph == null)
					throw new InvalidOperationException("GetGraphDelegate not set");
				Shared.LoggingNote(3, "CefSharp_Summary.GetGraph end");
				return graph;
			}

			public int GetCompletedReportCount()
			{
				Shared.LoggingNote(3, "CefSharp_Summary.GetCompletedReportCount start");
				int count = (GetCompletedReportCountDelegate ?? throw new InvalidOperationException("GetCompletedReportCountDelegate not set"))();
				Shared.LoggingNote(3, "CefSharp_Summary.GetCompletedReportCount end");
				return count;
			}

			public int? GetPercentageImproved()
			{
				Shared.LoggingNote(3, "CefSharp_Summary.GetPercentageImproved start");
				if (GetPercentageImprovedDelegate == null)
					throw new InvalidOperationException("GetPercentageImprovedDelegate not set");
				int? percentage = GetPercentageImprovedDelegate();
				Shared.LoggingNote(3, "CefSharp_Summary.GetPercentageImproved end");
				return percentage;
			}
		}

		private class CefSharp_Lists
		{
			public string GetPatients()
			{
				Shared.LoggingNote(3, "CefSharp_Lists.GetPatients start");
				string json = VALRARIXForm.GetPatientListJSON();
				if (Shared.IsDiagnostic)
					Shared.FileNote("\n\nCefSharp_Lists.GetPatients()\n{0}\n\n", json);
				Shared.LoggingNote(3, "CefSharp_Lists.GetPatients end");
				return json;
			}

			/// <summary>
			/// An unknown patient ID gives "[]" rather than an error; a known patient gives each
			/// test's JSON in the order of patient.Tests.
			/// </summary>
			public string GetTests(long patientID)
			{
				Shared.LoggingNote(3, "CefSharp_Lists.GetTests({0}) start", patientID);
				string json = "[";
				Patient patient;
				if (Settings.IndexedPatients.TryGetValue(patientID, out patient))
				{
					foreach (Test test in patient.Tests)
					{
						if (json.Length > 1)
							json += ",";
						json += TestExtension.ToJSON(test);
					}
				}
				json += "]";
				if (Shared.IsDiagnostic)
					Shared.FileNote("\n\nCefSharp_Lists.GetTests({0})\n{1}\n\n", patientID, json);
				return json;
			}

			/// <summary>
			/// Adds one JSON member keyed by the software ID, shaped
			/// "id":{"rules":…,"name":…,"vendor":…,"lastUsed":…,"lastUsedTicks":…}. The test is
			/// created only to look up its last-used time and its type's validation rules.
			/// </summary>
			private void _GetTestTypes_Sorter(List<string> addToMe, TestTypeEnum type, DeviceSoftware fromMe)
			{
				if (addToMe == null)
					throw new ArgumentNullException("addToMe");
				if (fromMe == null)
					throw new ArgumentNullException("fromMe");

				Test test = fromMe.CreateTest(type);
				DateTime? lastUsed = Settings.GetLastUsed(test, null);
				string lastUsedText = null;
				if (lastUsed.HasValue)
				{
					// The time is converted to local before formatting, and the ticks sent are
					// local-time ticks; with no record, both fields are given null.
					lastUsed = lastUsed.Value.ToLocalTime();
					lastUsedText = Shared.GetFormmatedLastUsedString(lastUsed.Value, false);
				}

				long? lastUsedTicks = lastUsed.HasValue ? lastUsed.Value.Ticks : (long?)null;

				addToMe.Add(String.Format("\"{0}\":{{\"rules\":{1},\"name\":\"{2}\",\"vendor\":\"{3}\",\"lastUsed\":{4},\"lastUsedTicks\":{5}}}",
					Settings.EscapeForJavascriptString(fromMe.ID),
					PatientInfo.GetJSONValidationRules(test.GetType()),
					Settings.EscapeForJavascriptString(fromMe.Name),
					Settings.EscapeForJavascriptString(fromMe.Vendor),
					Misc.WriteStringOrNull(lastUsedText),
					Misc.WriteStringOrNull(lastUsedTicks)));
			}

			/// <summary>
			/// Returns an object with up to three members, in the order spirometry, ecg, abpm, each
			/// present only when some integration supports that type. Only ECG software gives
			/// {"ecg":{…}}; none at all gives {}.
			/// </summary>
			public string GetTestTypes()
			{
				Shared.LoggingNote(2, "CefSharp_Lists.GetTestTypes()");
				string json = "{";

				void addTestListDetails(List<string> list, string testType)
				{
					if (list.Count > 0)
					{
						if (json.Length > 1)
							json += ",";
						json += String.Format("\"{0}\":{{{1}}}", testType, String.Join(",", list));
					}
				}

				var spirometryList = new List<string>();
				var ecgList = new List<string>();
				var abpmList = new List<string>();

				var cnn = new SQLiteConnection(Settings.GetConnectionString(true, null));
				var cmd = cnn.CreateCommand();
				try
				{
					cnn.Open();
					// One-time migration: while an old DeviceSoftware table exists, its LastUsed
					// value is copied into a TestingDevice row for each software and test type,
					// then the table is dropped, so later calls find no table and skip this.
					cmd.CommandText = "SELECT COUNT(1) FROM [sqlite_master] WHERE [type] = 'table' AND [name] = 'DeviceSoftware';";
					if ((long)cmd.ExecuteScalar() > 0L)
					{
						var softwareParameter = new SQLiteParameter("@Software", DbType.String, 20);
						cmd.Parameters.Add(softwareParameter);
						var testTypeParameter = new SQLiteParameter("@TestType", DbType.String, 10, "TestType");
						cmd.Parameters.Add(testTypeParameter);

						foreach (var integration in Settings.DeviceIntegrations)
						{
							foreach (TestTypeEnum testType in integration.Value.TestTypes)
							{
								softwareParameter.Value = integration.Value.ID;
								testTypeParameter.Value = testType.ToString();
								cmd.CommandText = "INSERT INTO [TestingDevice] ([Software], [TestType], [LastUsed]) SELECT @Software, @TestType, [LastUsed] FROM [DeviceSoftware] WHERE [ID] = @Software;";
								cmd.ExecuteNonQuery();
							}
						}

						cmd.CommandText = "DROP TABLE [DeviceSoftware]";
						cmd.ExecuteNonQuery();
					}
				}
				finally
				{
					// The connection closes even when the migration throws; the exception still
					// reaches the page.
					cnn.Close();
				}

				foreach (var integration in Settings.DeviceIntegrations)
				{
					Shared.LoggingNote(4, "GetTestTypes {0}: {1}", integration.Value.ID, String.Join(", ", integration.Value.TestTypes));

					if (integration.Value.TestTypes.Contains(TestTypeEnum.ECG))
						_GetTestTypes_Sorter(ecgList, TestTypeEnum.ECG, integration.Value);
					if (integration.Value.TestTypes.Contains(TestTypeEnum.Spirometry))
						_GetTestTypes_Sorter(spirometryList, TestTypeEnum.Spirometry, integration.Value);
					if (integration.Value.TestTypes.Contains(TestTypeEnum.ABPM))
						_GetTestTypes_Sorter(abpmList, TestTypeEnum.ABPM, integration.Value);
				}

				addTestListDetails(spirometryList, "spirometry");
				addTestListDetails(ecgList, "ecg");
				addTestListDetails(abpmList, "abpm");
				json += "}";

				if (Shared.IsDiagnostic)
					Shared.FileNote("\n\nCefSharp_Lists.GetTestTypes()\n{0}\n\n", json);

				return json;
			}
		}

		private class CefSharp_Patient
		{
			/// <summary>
			/// Lists an enum's names as a JSON array; names A and B give ["A","B"].
			/// </summary>
			private string EnumToJSON<T>() where T : Enum
			{
				string json = "[";
				string[] names = Enum.GetNames(typeof(T));
				for (int i = 0; i < names.Length; i++)
				{
					if (i > 0)
						json += ",";
					json += "\"" + names[i] + "\"";
				}
				json += "]";
				return json;
			}

			public string GetEnumerations()
			{
				// Substring(1) drops the opening bracket so "Unknown" can come first: names A and
				// B become ["Unknown","A","B"].
				return "{"
					+ "\"sex\":{\"default\":\"Unknown\",\"enum\":[\"Unknown\"," + this.EnumToJSON<SexEnum>().Substring(1) + "},"
					+ "\"race\":{\"default\":\"Unknown\",\"enum\":[\"Unknown\"," + this.EnumToJSON<NationalityEnum>().Substring(1) + "},"
					+ "\"smoking\":{\"default\":\"Unknown\",\"enum\":[\"Unknown\"," + this.EnumToJSON<SmokingEnum>().Substring(1) + "}}";
			}

			/// <summary>
			/// Builds and adds a patient from form text. The birth date must be exactly yyyy-MM-dd
			/// or ParseExact throws; height, weight and pack-years that fail to parse, and enum
			/// names that match nothing (case ignored), are left unset. The patient is validated
			/// before it is included, and its JSON is returned.
			/// </summary>
			public string AddPatient(string lastName, string firstName, string dob, string gender, string height, string weight, string race, string packYears, string smokingStatus)
			{
				Patient patient = Patient.CreatePatient();
				patient.FirstName = firstName;
				patient.LastName = lastName;
				patient.BirthDate = DateTime.ParseExact(dob, "yyyy-MM-dd", CultureInfo.InvariantCulture);

				double parsedHeight;
				if (double.TryParse(height, out parsedHeight))
					patient.Height = parsedHeight;
				double parsedWeight;
				if (double.TryParse(weight, out parsedWeight))
					patient.WeightKG = parsedWeight;
				int parsedPackYears;
				if (int.TryParse(packYears, out parsedPackYears))
					patient.PackYears = parsedPackYears;
				SexEnum parsedGender;
				if (Enum.TryParse(gender, true, out parsedGender))
					patient.Gender = parsedGender;
				NationalityEnum parsedRace;
				if (Enum.TryParse(race, true, out parsedRace))
					patient.Race = parsedRace;
				SmokingEnum parsedSmoking;
				if (Enum.TryParse(smokingStatus, true, out parsedSmoking))
					patient.SmokingStatus = parsedSmoking;

				if (!patient.ValidateForVALRARIX())
					throw new InvalidOperationException("Tried to create a patient with impossible demographics");

				Patient.IncludePatient(patient, null);

				if (Shared.IsDiagnostic)
					Shared.FileNote("\n\nAddPatient:\n{0}\n\n", patient.ToJSON());

				return patient.ToJSON();
			}

			/// <summary>
			/// Unlike AddPatient, a non-blank value that fails to parse throws here, enum names
			/// must match in exact case, and the birth date uses DateTime.Parse with the current
			/// culture.
			/// </summary>
			public bool SavePatient(long patientID, string lastName, string firstName, string dob, string gender, string height, string weight, string race, string packYears, string smokingStatus)
			{
				Patient patient;
				if (!Settings.IndexedPatients.TryGetValue(patientID, out patient))
					throw new ArgumentException("Patient ID given by argument doesn't match any patient", "patientID");

				if (lastName == String.Empty)
					lastName = null;
				if (firstName == String.Empty)
					firstName = null;

				double? newHeight = !String.IsNullOrWhiteSpace(height) ? double.Parse(height) : (double?)null;
				double? newWeight = !String.IsNullOrWhiteSpace(weight) ? double.Parse(weight) : (double?)null;
				int? newPackYears = !String.IsNullOrWhiteSpace(packYears) ? int.Parse(packYears) : (int?)null;
				NationalityEnum? newRace = !String.IsNullOrWhiteSpace(race) ? (NationalityEnum)Enum.Parse(typeof(NationalityEnum), race) : (NationalityEnum?)null;
				SexEnum? newGender = !String.IsNullOrWhiteSpace(gender) ? (SexEnum)Enum.Parse(typeof(SexEnum), gender) : (SexEnum?)null;
				SmokingEnum? newSmoking = !String.IsNullOrWhiteSpace(smokingStatus) ? (SmokingEnum)Enum.Parse(typeof(SmokingEnum), smokingStatus) : (SmokingEnum?)null;
				DateTime newBirthDate = DateTime.Parse(dob);

				// Each field is compared as a boxed value, so null and a value differ. The patient
				// is saved, and true returned, only when at least one field changed; validation
				// runs even when nothing did.
				bool hasChanged = !Object.Equals(lastName, patient.LastName)
					|| !Object.Equals(firstName, patient.FirstName)
					|| !Object.Equals(newBirthDate, patient.BirthDate)
					|| !Object.Equals(newGender, patient.Gender)
					|| !Object.Equals(newHeight, patient.Height)
					|| !Object.Equals(newWeight, patient.WeightKG)
					|| !Object.Equals(newRace, patient.Race)
					|| !Object.Equals(newPackYears, patient.PackYears)
					|| !Object.Equals(newSmoking, patient.SmokingStatus);

				if (!Patient.ValidateForVALRARIX(lastName, firstName, newBirthDate, newHeight, newWeight, newPackYears))
					throw new InvalidOperationException("Tried to save impossible changes to a patient");

				using (var rijndael = Misc.GetRijndael(Shared.GetKey(), null))
				{
					if (hasChanged)
					{
						patient.LastName = lastName;
						patient.FirstName = firstName;
						patient.BirthDate = newBirthDate;
						patient.Gender = newGender;
						patient.Height = newHeight;
						patient.WeightKG = newWeight;
						patient.Race = newRace;
						patient.PackYears = newPackYears;
						patient.SmokingStatus = newSmoking;
						patient.Save(null, rijndael);
					}
				}

				return hasChanged;
			}

			/// <summary>
			/// Archives the patient and returns whether archiving took it out of IndexedPatients. A
			/// patient with scheduled tests is also queued for cloud deletion, run with validation
			/// and the sync lock; if the lock is busy, the item waits in the queue for a later
			/// drain.
			/// </summary>
			public bool DeletePatientAsync(long patientID)
			{
				Patient patient;
				if (!Settings.IndexedPatients.TryGetValue(patientID, out patient))
					throw new ArgumentException(String.Format("Patient ID given by argument ({0}) doesn't match any patient", patientID), "patientID");

				bool hadScheduledTests = patient.GetHasScheduledTests();
				patient.SetArchiveFlag(DateTime.UtcNow, null);

				Patient remaining;
				bool removed = !Settings.IndexedPatients.TryGetValue(patientID, out remaining);

				if (hadScheduledTests)
				{
					Cloud.DeleteScheduledPatientList.Enqueue(patient);
					Program.MainForm.DeleteScheduledAsync(true, true).ContinueWith(Shared.ReportOnErrorResult);
				}

				return removed;
			}

			/// <summary>
			/// Both public overloads share one worker; the overload without a patient ID always
			/// ends in NotImplementedException there.
			/// </summary>
			public Task<string> StartTest(long patientID, string type, string software, IDictionary<string, object> testDemographics = null)
			{
				return StartTest((long?)patientID, type, software, testDemographics);
			}

			public Task<string> StartTest(string type, string software, IDictionary<string, object> testDemographics = null)
			{
				return StartTest((long?)null, type, software, testDemographics);
			}

			/// <summary>
			/// Resolves type and software, builds the test from page demographics or the stored
			/// patient, validates it, waits until the device software is closed, runs the start
			/// event and performs the test. The test JSON is returned only when the test is added
			/// to the patient; every other ending returns null.
			/// </summary>
			private async Task<string> StartTest(long? patientID, string type, string software, IDictionary<string, object> testDemographics)
			{
				Shared.LoggingNote(3, "CefSharp_Patient.StartTest(" + Misc.WriteStringOrNull(patientID) + ", \"" + type + "\", \"" + software + "\") start");

				Test test = null;
				Patient patient = null;

				if (!patientID.HasValue)
					throw new NotImplementedException("Haven't implemented testing a new patient yet");

				TestTypeEnum testType;
				if (!Enum.TryParse(type, true, out testType))
					throw new NotImplementedException(String.Format("Haven't implemented testing for \"{0}\" test-type", type ?? "null"));

				DeviceSoftware deviceSoftware;
				if (!Settings.DeviceIntegrations.TryGetValue(software, out deviceSoftware))
					throw new NotImplementedException(String.Format("Haven't implemented testing for \"{0}\" software-type", software ?? "null"));

				patient = Settings.IndexedPatients[patientID.Value];
				test = TestExtension.CreateTest(deviceSoftware, testType, null, null);

				if (testDemographics != null)
				{
					// The page's demographics are written to the file log before use, whatever the
					// diagnostic setting.
					Shared.FileNote(String.Format("\nstartTest's testDemographics:\n{{\n\t{0}\n}}\n\n", String.Join(",\n\t", testDemographics.Select((kvp) =>
					{
						string valueText = kvp.Value == null ? "null" : "\"" + kvp.Value.ToString() + "\" (" + kvp.Value.GetType().Name + ")";
						return "\"" + kvp.Key + "\": " + valueText;
					}))));

					// Logs the bad value and throws, which stops the start before any device
					// software runs.
					void RejectDemographic(string label, string key)
					{
						Shared.LoggingNote(1, label + " not passed properly: {0}", testDemographics[key]);
						throw new ArgumentException(label + " not passed properly: " + testDemographics[key]?.ToString(), "testDemographics");
					}

					test.ID = patientID.Value.ToString();
					// dob is required here: a missing key or a non-string value throws, and the
					// format must be yyyy-MM-dd.
					test.BirthDate = DateTime.ParseExact((string)testDemographics["dob"], "yyyy-MM-dd", CultureInfo.InvariantCulture);

					if (testDemographics.ContainsKey("firstName"))
						test.FirstName = (string)testDemographics["firstName"];
					if (testDemographics.ContainsKey("lastName"))
						test.LastName = (string)testDemographics["lastName"];

					// An empty string means not given, as "Unknown" does for the enum fields
					// below. A present value that fails to parse rejects the whole start, and enum
					// names here must match in exact case.
					if (testDemographics.ContainsKey("height") && !Object.Equals(String.Empty, testDemographics["height"]))
					{
						double parsedHeight;
						if (double.TryParse((string)testDemographics["height"], out parsedHeight))
							test.Height = parsedHeight;
						else
							RejectDemographic("Height", "height");
					}

					if (testDemographics.ContainsKey("weightKG") && !Object.Equals(String.Empty, testDemographics["weightKG"]))
					{
						double parsedWeight;
						if (double.TryParse((string)testDemographics["weightKG"], out parsedWeight))
							test.WeightKG = parsedWeight;
						else
							RejectDemographic("Weight", "weightKG");
					}

					if (testDemographics.ContainsKey("packYears") && !Object.Equals(String.Empty, testDemographics["packYears"]))
					{
						int parsedPackYears;
						if (int.TryParse((string)testDemographics["packYears"], out parsedPackYears))
							test.PackYears = parsedPackYears;
						else
							RejectDemographic("PackYears", "packYears");
					}

					if (testDemographics.ContainsKey("smokingStatus") && !Object.Equals(testDemographics["smokingStatus"], "Unknown"))
					{
						SmokingEnum parsedSmoking;
						if (Enum.TryParse((string)testDemographics["smokingStatus"], out parsedSmoking))
							test.SmokingStatus = parsedSmoking;
						else
							RejectDemographic("SmokingStatus", "smokingStatus");
					}

					if (testDemographics.ContainsKey("gender") && !Object.Equals(testDemographics["gender"], "Unknown"))
					{
						SexEnum parsedGender;
						if (Enum.TryParse((string)testDemographics["gender"], out parsedGender))
							test.Gender = parsedGender;
						else
							RejectDemographic("Gender", "gender");
					}

					if (testDemographics.ContainsKey("race") && !Object.Equals(testDemographics["race"], "Unknown"))
					{
						NationalityEnum parsedRace;
						if (Enum.TryParse((string)testDemographics["race"], out parsedRace))
							test.Race = parsedRace;
						else
							RejectDemographic("Race", "race");
					}
				}
				else
				{
					// Without page demographics the test copies them from the stored patient.
					test.PopulateFrom(patient);
				}

				DemographicEnum invalidDemographic = default(DemographicEnum);
				// Either a false result or a set invalidDemographic stops the start, and the page
				// is told which field failed.
				if (!test.Validate(out invalidDemographic) || invalidDemographic != default(DemographicEnum))
				{
					Shared.LoggingNote(1, "CefSharp_Patient.StartTest ended due to failed demographic validation (should have been handled in javascript)");
					await Program.MainForm.AlertJavascriptAsync("Patient demographics aren't suited for this test: " + invalidDemographic.ToString()).ConfigureAwait(false);
					return null;
				}

				// Loops while the software is running and is not allowed to be: Retry checks
				// again, Cancel ends with null.
				while (!deviceSoftware.AllowDeviceSoftwareToBeRunningAtStart && deviceSoftware.IsOpen())
				{
					var answer = await Program.MainForm.MessageBoxJavascriptAsync("Cannot start test because " + deviceSoftware.Name + " software is already running, please close " + deviceSoftware.Name + " and try again.", MessageBoxButtons.RetryCancel).ConfigureAwait(false);
					if (DialogResult.Cancel == answer)
					{
						Shared.LoggingNote(3, "CefSharp_Patient.StartTest cancelled by user when informed the test couldn't start with " + deviceSoftware.Name + " running");
						return null;
					}
				}

				// The status stays Cancelled unless Perform succeeds. An exception sets Error, and
				// that reaches OnTestFinished once the start went through.
				TestStatusEnum status = TestStatusEnum.Cancelled;
				bool started = false;
				try
				{
					// A busy form makes this throw from OnTestStartedAsync while started is still
					// false, so the catch shows the error but finally does not call
					// OnTestFinished.
					if (!await Program.MainForm.RunStartTestEventAsync(test).ConfigureAwait(false))
					{
						Shared.LoggingNote(3, "CefSharp_Patient.StartTest ended (cancelled in OnTestStartedAsync)");
						return null;
					}
					started = true;

					// A false Perform leaves status Cancelled. An unfinished recording gets its
					// start time from the test time if none is set, and a scheduled one then sends
					// a broadcast with the patient's EMRID and test type; that broadcast is not
					// awaited.
					if (test.Perform())
					{
						status = TestStatusEnum.Done;
						if (TestExtension.IsRecording(test) && !TestExtension.WasRecordingFinished(test))
						{
							if (!TestExtension.WasRecordingStarted(test))
								(test as IRecorder).StartRecordingDateTime = test.TestDateTime;

							if (TestExtension.WasRecordingStarted(test) && TestExtension.IsScheduled(test))
								Shared.SendNotifyBroadcastSSEAsync(Settings.GetSiteID(), patient.EMRID, String.Format("importNotYetRequired {0} {1}", patient.EMRID, test.TestType));
						}
					}

					if (status != TestStatusEnum.Done)
					{
						Shared.LoggingNote(3, "CefSharp_Patient.StartTest ended due to test not being performed");
						return null;
					}

					// A test that needs no list item is not added to the patient, and the page
					// gets null even though the test ran.
					if (!TestExtension.DoesRecordingRequireListItem(test))
					{
						Shared.LoggingNote(3, "CefSharp_Patient.StartTest ended due to no place-holder being required");
						return null;
					}

					patient.AddTest(test);
					Shared.LoggingNote(3, "CefSharp_Patient.StartTest ended due to success");
					return TestExtension.ToJSON(test);
				}
				catch (Exception ex)
				{
					status = TestStatusEnum.Error;
					Shared.ReportError(ex, false, "", true);
					Program.MainForm.CloseAlertJavascriptAsync().ContinueWith(Shared.ReportOnErrorResultQuietly);
					// The error alert is raised before finally calls OnTestFinished with Error,
					// which therefore leaves it open.
					Program.MainForm.AlertJavascriptAsync(software + " failed to start. When starting the software, the following error occurred:\n\n" + ex.Message + "\n\nPlease contact VALRARIX support on 1300 000 000 if the issue persists.");
					return null;
				}
				finally
				{
					// This runs on every path after a start that went through, so the semaphores
					// taken in OnTestStartedAsync are released.
					if (started)
						Program.MainForm.OnTestFinished(test, new TestFinishedEventArgs(TestActionFlags.Perform, true, status));
				}
			}

			/// <summary>
			/// Reopens a stored test in its device software, comparing the test's hash before and
			/// after. It saves only when the review succeeded, any recording is finished and a test
			/// that could upload before still can; a change then marks it for upload and asks the
			/// page to refresh that row.
			/// </summary>
			public async Task<string> ReviewTest(string localID)
			{
				bool changeDetected = false;

				Test test;
				if (!Settings.LocalTests.TryGetValue(localID, out test))
					throw new InvalidOperationException("No such test with local id: " + localID);
				if (test == null)
					throw new InvalidOperationException("Argument localID points to a null test");

				Shared.LoggingNote(3, $"CefSharp_Patient.ReviewTest({test.ID}, \"{test.TestType}\", \"{test.Software.ID}\") start");

				byte[] originalHash = test.GetHash();

				while (!test.Software.AllowDeviceSoftwareToBeRunningAtStart && test.Software.IsOpen())
				{
					var answer = await Program.MainForm.MessageBoxJavascriptAsync("Cannot start review because " + test.Software.Name + " software is already running, please close " + test.Software.Name + " and try again.", MessageBoxButtons.RetryCancel).ConfigureAwait(false);
					if (DialogResult.Cancel == answer)
					{
						Shared.LoggingNote(3, "CefSharp_Patient.ReviewTest cancelled by user when informed the test couldn't be reviewed with " + test.Software.Name + " running");
						return null;
					}
				}

				// Unlike StartTest, this runs before the try, so a busy form's exception goes
				// straight to the page and OnTestFinished is not called.
				if (!await Program.MainForm.RunStartTestEventAsync(test).ConfigureAwait(false))
				{
					Shared.LoggingNote(3, "CefSharp_Patient.ReviewTest ended due to locking");
					return null;
				}

				TestStatusEnum status = TestStatusEnum.Cancelled;
				bool couldUploadBefore = TestExtension.CanUpload(test);
				try
				{
					if (test.Review()
						&& (!TestExtension.IsRecording(test) || TestExtension.WasRecordingFinished(test))
						&& (!couldUploadBefore || TestExtension.CanUpload(test)))
					{
						using (var rijndael = Misc.GetRijndael(Shared.GetKey(), null))
						{
							TestExtension.Save(test, null, rijndael);
						}
						status = TestStatusEnum.Done;

						changeDetected = !originalHash.SequenceEqual(test.GetHash());
						if (changeDetected)
						{
							Shared.LoggingNote(3, "ReviewTest - Change detected");
							if (TestExtension.CanUpload(test))
								TestExtension.SetToUpload(test, null);
							else
								Shared.LoggingNote(1, "ReviewTest - Couldn't upload after changes detected in review");

							Program.MainForm.SendJavascriptStatementForEvaluateAsync($"refreshTestListAsync({TestExtension.GetNumericID(test)});")
								.ContinueWith(Shared.ReportOnErrorResultQuietly, TaskContinuationOptions.OnlyOnFaulted);
						}

						string json = TestExtension.ToJSON(test);
						if (Shared.IsDiagnostic)
							Shared.FileNote(json);
						return json;
					}

					return null;
				}
				catch (Exception ex)
				{
					status = TestStatusEnum.Error;
					Shared.ReportError(ex, false, "", true);
					Program.MainForm.CloseAlertJavascriptAsync().ContinueWith(Shared.ReportOnErrorResultQuietly);
					Program.MainForm.AlertJavascriptAsync(test.Software.Name + " failed to start. When starting the software, the following error occurred:\n\n" + ex.Message + "\n\nPlease contact VALRARIX support on 1300 000 000 if the issue persists.");
					return null;
				}
				finally
				{
					// Reached on every path once the start event succeeded, which releases the
					// semaphores held since OnTestStartedAsync.
					Program.MainForm.OnTestFinished(test, new TestFinishedEventArgs(TestActionFlags.Review, changeDetected, status));
				}
			}

			/// <summary>
			/// Marks a test for upload and starts a sync that takes over the semaphore taken here.
			/// If a sync is already running, this returns false, but the test stays marked and
			/// syncAgain makes the running sync run once more.
			/// </summary>
			public bool StartTestUpload(string localID)
			{
				if (!Settings.IsPinnedIn())
					throw new InvalidOperationException("Expects pin to have been entered");

				Shared.LoggingNote(4, "StartTestUpload: Starts");

				Test test;
				if (!Settings.LocalTests.TryGetValue(localID, out test))
				{
					Shared.LoggingNote(1, "StartTestUpload: Ends with false (Failed to get the test from the index)");
					return false;
				}

				try
				{
					if (TestExtension.CanUpload(test))
					{
						TestExtension.SetToUpload(test, null);
						if (TestExtension.IsScheduled(test))
							Program.MainForm.WasScheduledTestPerformed = true;

						if (!Program.MainForm.TryTakeDataSyncSemaphore())
							return false;

						// Passing false tells DoDataSyncAsync the lock is already held; it
						// releases it when done.
						Program.MainForm.DoDataSyncAsync(false).ContinueWith(Shared.ReportOnErrorResult);
					}
					else
					{
						Shared.LoggingNote(2, "StartTestUpload: Ends with false (test is NOT in an upload-ready state)");
						return false;
					}
				}
				catch (Exception ex)
				{
					Shared.ReportError(ex, true, "", true);
					Shared.LoggingNote(1, "StartTestUpload: Ends with false (exception)");
					return false;
				}

				Shared.LoggingNote(4, "StartTestUpload: Ends with true");
				return true;
			}

			/// <summary>
			/// Writes the PDF to one fixed temporary path, replacing any earlier file, clears
			/// TopMost on the UI thread so this window does not stay above the viewer, then starts
			/// the viewer. A start failure is reported and rethrown to the page.
			/// </summary>
			public void ShowTestPDF(string localID)
			{
				Shared.LoggingNote(3, "ShowTestPDF starts");

				Test test;
				if (!Settings.LocalTests.TryGetValue(localID, out test))
				{
					Shared.LoggingNote(1, "ShowTestPDF localID ({0}) didn't exist", localID);
					return;
				}

				if (!TestExtension.GetHasPDF(test))
				{
					Shared.LoggingNote(1, "ShowTestPDF ends (no PDF found)");
					return;
				}

				string path = Settings.TEMPORARY_PDF_REVIEW_PATH;
				using (var stream = new FileStream(path, FileMode.Create))
				{
					byte[] pdf = TestExtension.GetPDF(test);
					stream.Write(pdf, 0, pdf.Length);
				}

				Program.MainForm.Invoke(new Action(Program.MainForm.SetTopMostOff));

				using (var viewer = new Process())
				{
					// Starting the file path opens it in the default viewer for PDF files. Mono opens
					// no document itself, so there the desktop's opener (xdg-open) is given the file.
					bool mono = Type.GetType("Mono.Runtime") != null;
					viewer.StartInfo.FileName = mono ? "xdg-open" : path;
					viewer.StartInfo.Arguments = mono ? "\"" + path + "\"" : "";
					try
					{
						viewer.Start();
					}
					catch (Exception ex)
					{
						Shared.ReportError(ex, false, "", true);
						throw;
					}
				}
			}

			/// <summary>
			/// Archives the test rather than removing it; an unknown ID throws.
			/// </summary>
			public void DeleteTest(string localID)
			{
				Test test;
				if (!Settings.LocalTests.TryGetValue(localID, out test))
					throw new InvalidOperationException("Test doesn't exist for the given ID");

				TestExtension.SetArchiveFlag(test, DateTime.UtcNow, null);
			}
		}

		private class CefSharp_Common
		{
			public Action LockDelegate;

			/// <summary>
			/// The priority is cast to byte, so values above 255 wrap: 300 becomes 44.
			/// </summary>
			public void Log(int priority, string message)
			{
				Shared.LoggingNote((byte)priority, message);
			}

			public void Report(string error, bool allowUpload = true)
			{
				Shared.ReportMessage(error, allowUpload);
			}

			public void AddNote(string note)
			{
				Shared.FileNote(note);
			}

			/// <summary>
			/// Does nothing when LockDelegate is unset; VALRARIXForm_Load sets it to
			/// Settings.ExitPin.
			/// </summary>
			public void Lock()
			{
				Shared.LoggingNote(3, "CefSharp_Common.Lock start");
				LockDelegate?.Invoke();
				Shared.LoggingNote(3, "CefSharp_Common.Lock end");
			}

			public async Task<bool> LogoutAsync()
			{
				Shared.LoggingNote(3, "CefSharp_Common.LogoutAsync start");
				bool result = await Cloud.SignOutAsync().ConfigureAwait(false);
				Shared.LoggingNote(3, "CefSharp_Common.LogoutAsync ends with {0}", result);
				return result;
			}

			public bool IsDeactivationPending()
			{
				return Settings.PendingDeactivationDate.HasValue;
			}

			/// <summary>
			/// Null when nothing is pending; otherwise the date as a short date in the current
			/// culture, and the escaped reason.
			/// </summary>
			public string GetJsonPendingDeactivation()
			{
				if (!IsDeactivationPending())
					return null;

				DateTime? date = Settings.PendingDeactivationDate;
				return "{\"date\":\"" + (date.HasValue ? date.Value.ToShortDateString() : null)
					+ "\",\"reason\":\"" + Settings.EscapeForJsonString(Settings.PendingDeactivationReason) + "\"}";
			}

			public void ToggleWindowState()
			{
				Shared.LoggingNote(3, "CefSharp_Common.ToggleWindowState");
				Program.MainForm.ToggleWindowState();
			}

			public void Close()
			{
				Shared.LoggingNote(3, "CefSharp_Common.Close");
				Program.MainForm.Close();
			}

			/// <summary>
			/// Null when the system has no battery; otherwise JSON such as
			/// {"percentage":80,"isCharging":true}.
			/// </summary>
			public string GetBatteryDetails()
			{
				string details = null;
				bool isCharging;
				byte? percentage = VALRARIXForm.GetBatteryPercentageRemaining(out isCharging);
				if (percentage.HasValue)
					details = String.Format("{{\"percentage\":{0},\"isCharging\":{1}}}", percentage, isCharging.ToString().ToLower());
				return details;
			}

			public async Task<bool> IsNetworkWorkingAsync(int timeout)
			{
				Shared.LoggingNote(3, "IsNetworkWorkingAsync start");
				bool result = await CloudSql.CloudSqlMisc.IsConnectionActiveAsync(timeout, null).ConfigureAwait(false);
				Shared.LoggingNote(3, "IsNetworkWorkingAsync ends with {0}", result);
				return result;
			}

			public void MinimizeRemotes()
			{
				Program.MainForm.MinimizeRemotes();
			}

			public void RestoreRemotes()
			{
				Program.MainForm.RestoreRemotes();
			}

			/// <summary>
			/// With requireLock false the caller must already hold the semaphore, for example
			/// through WaitDataSyncSemaphore, because the sync releases it at the end. With true, a
			/// busy semaphore returns false and sets syncAgain.
			/// </summary>
			public bool StartDataSync(bool requireLock)
			{
				if (requireLock && !Program.MainForm.TryTakeDataSyncSemaphore())
					return false;

				Program.MainForm.DoDataSyncAsync(false).ContinueWith(Shared.ReportOnErrorResultQuietly);
				return true;
			}

			/// <summary>
			/// Returns at once, true when the semaphore was taken; a true result must be followed
			/// by ReleaseDataSyncSemaphore or StartDataSync(false).
			/// </summary>
			public bool WaitDataSyncSemaphore()
			{
				return Program.MainForm.TryTakeDataSyncSemaphore();
			}

			public void ReleaseDataSyncSemaphore()
			{
				Program.MainForm.DataSyncSemaphore.Release();
			}

			/// <summary>
			/// Turns the archive and upload warnings back on and saves all current settings.
			/// </summary>
			public void BtnOptionsGeneral_ResetWarnings_Click(object sender, EventArgs e)
			{
				Settings.CurrentSettings[Settings.UserSettings.HideArchiveWarning] = false;
				Settings.CurrentSettings[Settings.UserSettings.HideUploadWarning] = false;
				Settings.SaveSettings(Settings.CurrentSettings, null, null, null, false, true);
			}

			/// <summary>
			/// Builds a JSON object of setting names to values formatted by Settings.SettingToJSON;
			/// an empty dictionary gives "{}".
			/// </summary>
			private string GetJSONOfSettingsDictionary(Dictionary<Settings.UserSettings, object> settings)
			{
				string json = "{";
				bool isFirst = true;
				foreach (var setting in settings)
				{
					if (!isFirst)
						json += ",";
					else
						isFirst = false;

					json += String.Format("\"{0}\":{1}", setting.Key, Settings.SettingToJSON(setting.Key, setting.Value));
				}
				return json + "}";
			}

			public string GetDefaultsSettings()
			{
				return GetJSONOfSettingsDictionary(Settings.GetUserSettings(null, true));
			}

			public string GetCurrentSettings()
			{
				string json = GetJSONOfSettingsDictionary(Settings.GetUserSettings(null, false));
				Shared.FileNote("\nCefSharp_Common.GetCurrentSettings:\n{0}\n\n", json);
				return json;
			}

			/// <summary>
			/// Null input is ignored. Each key must be a UserSettings name in exact case, or
			/// Enum.Parse throws before anything is saved. After saving, CurrentSettings is
			/// reloaded from storage and applied to the registry.
			/// </summary>
			public void SaveSettings(IDictionary<string, object> adjustedSettings)
			{
				if (adjustedSettings == null)
					return;

				if (Shared.IsDiagnostic)
				{
					Shared.FileNote(String.Format("\nSaveSettings's adjustedSettings:\n{{\n\t{0}\n}}\n\n", String.Join(",\n\t", adjustedSettings.Select((kvp) =>
					{
						string valueText = kvp.Value == null ? "null" : "\"" + kvp.Value.ToString() + "\" (" + kvp.Value.GetType().Name + ")";
						return "\"" + kvp.Key + "\": " + valueText;
					}))));
				}

				var newSettings = new Dictionary<Settings.UserSettings, object>(adjustedSettings.Count);
				foreach (var adjusted in adjustedSettings)
				{
					var key = (Settings.UserSettings)Enum.Parse(typeof(Settings.UserSettings), adjusted.Key);
					newSettings.Add(key, Settings.JavascriptObjectToSetting(key, adjusted.Value));
				}

				Settings.SaveSettings(newSettings, null, null, null, false, true);
				Settings.CurrentSettings = Settings.GetUserSettings(null, false);
				Settings.ApplySettingsToRegistry();
			}

			public void ForgetPin()
			{
				Settings.ForgetPin();
			}

			/// <summary>The video consultation app is offered where COVIU_ClientAllow is set and the app is installed.</summary>
			public bool IsCoviuOffered()
			{
				// The "is true" test needs a boxed bool true, so a missing or non-bool value
				// counts as not allowed.
				return Settings.CurrentSettings.TryGetValue(Settings.UserSettings.COVIU_ClientAllow, out object allow) && allow is true && Electron.IsInstalled();
			}

			public bool StartCoviu()
			{
				return IsCoviuOffered() && Electron.Start();
			}

			/// <summary>
			/// Builds the information JSON by hand. lastCloudSync treats the stored ticks as UTC
			/// and shows local time as yyyy-MM-dd HH:mm:ss, with zero or missing ticks giving null;
			/// siteID comes from the Username setting and is written without escaping.
			/// </summary>
			public string GetInformation()
			{
				string json = "{";
				json += String.Format("\"serialNumber\":{0}", Misc.WriteStringOrNull(Settings.GetFormattedSerialNumber()));
				json += ",";
				json += String.Format("\"deviceID\":\"{0}\"", Misc.bin2hex(Shared.ComputerID));
				json += ",";
				json += String.Format("\"isPinSaved\":{0}", Settings.IsPinSaved.ToString().ToLower());
				json += ",";
				json += "\"version\":\"" + Shared.GetVersion() + "\"";
				json += ",";
				if (Settings.HasSetting(Settings.CurrentSettings, Settings.UserSettings.LastTestSyncTicks) && (long)Settings.CurrentSettings[Settings.UserSettings.LastTestSyncTicks] != 0L)
				{
					var lastSync = new DateTime((long)Settings.CurrentSettings[Settings.UserSettings.LastTestSyncTicks], DateTimeKind.Utc).ToLocalTime();
					json += String.Format("\"lastCloudSync\":\"{0}\"", lastSync.ToString("yyyy-MM-dd HH:mm:ss"));
				}
				else
				{
					json += "\"lastCloudSync\":null";
				}
				json += ",";
				if (Settings.HasSetting(Settings.CurrentSettings, Settings.UserSettings.Username))
					json += String.Format("\"siteID\":\"{0}\"", Settings.CurrentSettings[Settings.UserSettings.Username]);
				else
					json += "\"siteID\":null";
				json += ",";
				json += String.Format("\"connectionStatus\":\"{0}\"", Cloud.NetworkStatus);
				json += "}";

				if (Shared.IsDiagnostic)
					Shared.FileNote("CefSharp_Common.GetInformation:\n{0}\n\n", json);

				return json;
			}

			public string GetGlobals()
			{
				return "{\"errorTextContactMessageSentenceFragment\":\"please contact VALRARIX Support on 1300 000 000.\", \"errorTextContactMessage\":\"Please contact VALRARIX Support on 1300 000 000.\", \"supportPhoneNumber\":\"1300 000 000\", \"isDiagnostic\":" + Shared.IsDiagnostic.ToString().ToLower() + "}";
			}

			public void TurnTopmostOff()
			{
				Program.MainForm.SetTopMostOff();
			}

			/// <summary>
			/// Gives the pending auto-start test to the page: it raises the window, cancels the
			/// stored auto-start, and returns patient ID, test type and escaped name. An auto-start
			/// whose patient is not indexed throws before any of that.
			/// </summary>
			public string GetAutoStartTest()
			{
				Shared.LoggingNote(2, "CefSharp_Common.GetAutoStartTest");

				Settings.AutoStartTestDetails autoStart = Settings.AutoStartTestInfo;
				if (autoStart == null)
				{
					Shared.LoggingNote(2, "CefSharp_Common.GetAutoStartTest returned null");
					return null;
				}

				Patient patient;
				if (!Settings.IndexedPatients.TryGetValue(autoStart.PatientID, out patient))
					throw new InvalidOperationException("Couldn't find patient to match AutoStartTestInfo.");

				// TopMost is set on the UI thread through Invoke and stays set until SetTopMostOff
				// runs, for example through TurnTopmostOff.
				Program.MainForm.Invoke(new Action(Program.MainForm.SetTopMostOn));
				WinMisc.BringToFront(Program.MainForm);
				Settings.CancelAutoStartTest(null);

				string name = Settings.EscapeForJsonString((patient.FirstName + " " + patient.LastName).Trim());
				string json = String.Format("{{\"patientID\":{0}, \"type\":\"{1}\", \"name\":\"{2}\"}}", autoStart.PatientID, autoStart.TestType, name);

				if (Shared.IsDiagnostic)
					Shared.FileNote("GetAutoStartTest:\n{0}\n\n", json);

				Shared.LoggingNote(2, "CefSharp_Common.GetAutoStartTest returned not null");
				return json;
			}
		}
	}
}
