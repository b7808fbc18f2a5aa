using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VALRARIX.Server
{
	/// <summary>
	/// The small "working" window that Settings shows, hides and closes while the server talks to
	/// the cloud. It runs on its own UI thread, so it stays responsive while the caller's thread
	/// waits; every change is marshalled onto that thread and the returned task completes once it
	/// is done. The user may close it, which ends whatever it stood for (DidUserClose).
	/// </summary>
	public class SplashForm : Form
	{
		private Label lblHeading;
		private Label lblInformation;
		private volatile bool ClosingByProgram = false;

		public bool DidUserClose { get; private set; } = false;
		public string Heading { get; private set; }
		public string Information { get; private set; }

		/// <summary>
		/// Raised once, on the splash's thread, when the splash has closed for any reason.
		/// </summary>
		public event EventHandler SplashClosed;

		private SplashForm(string heading, string information)
		{
			InitializeComponent();
			SetDetails(heading, information);
		}

		/// <summary>
		/// Creates the splash on a new UI thread, lets beforeStart subscribe to it before it runs,
		/// shows it and returns it once its window exists.
		/// </summary>
		public static SplashForm ShowSplash(string heading, string information, Action<SplashForm> beforeStart)
		{
			SplashForm splash = null;
			using (ManualResetEventSlim created = new ManualResetEventSlim(false))
			{
				Thread uiThread = new Thread(() =>
				{
					splash = new SplashForm(heading, information);
					beforeStart?.Invoke(splash);
					splash.HandleCreated += (s, e) => created.Set();
					try
					{
						Application.Run(splash);
					}
					finally
					{
						created.Set();
					}
				})
				{ IsBackground = true, Name = "SplashForm" };
				uiThread.SetApartmentState(ApartmentState.STA);
				uiThread.Start();
				created.Wait();
			}
			return splash;
		}

		private void SetDetails(string heading, string information)
		{
			Heading = heading;
			lblHeading.Text = heading;
			Information = information;
			lblInformation.Text = information ?? string.Empty;
			Text = "VALRARIX - " + heading;
		}

		/// <summary>
		/// Runs the action on the splash's thread; a closed splash does nothing.
		/// </summary>
		private Task RunOnSplashThreadAsync(Action action)
		{
			TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
			if (IsDisposed || !IsHandleCreated)
			{
				done.SetResult(false);
				return done.Task;
			}
			try
			{
				BeginInvoke(new Action(() =>
				{
					try
					{
						if (!IsDisposed)
							action();
						done.SetResult(true);
					}
					catch (Exception ex)
					{
						done.SetException(ex);
					}
				}));
			}
			catch (InvalidOperationException)
			{
				// The window went away between the check and the call.
				done.TrySetResult(false);
			}
			return done.Task;
		}

		public Task ShowWithNewDetailsAsync(string heading, string information)
		{
			return RunOnSplashThreadAsync(() =>
			{
				SetDetails(heading, information);
				Show();
				Activate();
			});
		}

		public Task HideSplashAsync()
		{
			return RunOnSplashThreadAsync(Hide);
		}

		public Task CloseSplashAsync()
		{
			ClosingByProgram = true;
			return RunOnSplashThreadAsync(Close);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (!ClosingByProgram && e.CloseReason == CloseReason.UserClosing)
				DidUserClose = true;
			base.OnFormClosing(e);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			base.OnFormClosed(e);
			SplashClosed?.Invoke(this, EventArgs.Empty);
		}

		private void InitializeComponent()
		{
			this.lblHeading = new Label();
			this.lblInformation = new Label();
			this.SuspendLayout();
			this.lblHeading.AutoSize = true;
			this.lblHeading.Font = new Font("Arial", 18f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.lblHeading.Location = new Point(24, 24);
			this.lblHeading.Name = "lblHeading";
			this.lblInformation.AutoSize = true;
			this.lblInformation.MaximumSize = new Size(420, 0);
			this.lblInformation.Location = new Point(26, 70);
			this.lblInformation.Name = "lblInformation";
			this.AutoScaleDimensions = new SizeF(9f, 18f);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = Color.White;
			this.ClientSize = new Size(470, 130);
			this.Controls.Add(this.lblInformation);
			this.Controls.Add(this.lblHeading);
			this.Font = new Font("Arial", 12f, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
			this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
			this.Icon = Shared.FormIcon;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = nameof(SplashForm);
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
