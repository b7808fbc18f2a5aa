using BobsMethods;
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Data.SQLite;
using System.Drawing;
using System.Security.Cryptography;
using System.Windows.Forms;
using DeviceInterfaces;

namespace VALRARIX.Client
{
	internal class LifeSpanHandler: ILifeSpanHandler
	{
		private ChromiumWebBrowser popupBrowser;

		public bool OnBeforePopup(
			IWebBrowser browserControl,
			IBrowser browser,
			IFrame frame,
			string targetUrl,
			string targetFrameName,
			WindowOpenDisposition targetDisposition,
			bool userGesture,
			IPopupFeatures popupFeatures,
			IWindowInfo windowInfo,
			IBrowserSettings browserSettings,
			ref bool noJavascriptAccess,
			out IWebBrowser newBrowser
		) {
			// Instead of letting Chromium create a default popup, we handle the popup window creation
			// ourselves with the aide of Windows Forms.
			// This provides a couple benefits:
			// 1. We can set the parent form as owner for our popup window.
			// 2. Our popup can have an icon, etc.

			Shared.LoggingNote(3, $"LifeSpanHandler - {targetFrameName}, {targetUrl}");

			ChromiumWebBrowser sourceBrowser = (ChromiumWebBrowser)browserControl;

			Shared.LoggingNote(3, string.Format("INIT - windowX: {0}, windowY: {1}, windowWidth: {2}, windowHeight: {3}",
				windowInfo.X, windowInfo.Y, windowInfo.Width, windowInfo.Height));

			int windowX = windowInfo.X;
			int windowY = windowInfo.Y;
			// Chromium reports int.MinValue when the page gave no size, so a 600 by 800 window is
			// used instead.
			int windowWidth = windowInfo.Width == int.MinValue ? 600 : windowInfo.Width;
			int windowHeight = windowInfo.Height == int.MinValue ? 800 : windowInfo.Height;

			// The popup form, its owner link and the browser control must be made on the UI thread
			// that owns the source browser; Invoke blocks until done, so popupBrowser is set
			// before it is handed back below.
			sourceBrowser.Invoke((Action)(() => {
				Form frmParent = sourceBrowser.FindForm();
				// Turning the parent's top-most state off keeps it from covering the popup it now
				// owns.
				if(frmParent is VALRARIXForm valrarix)
					valrarix.SetTopMostOff();

				Form frmPopup = new Form {
					Left					= windowX,
					Top						= windowY,
					Width					= windowWidth,
					Height					= windowHeight,
					Text					= targetFrameName,
					Icon					= Shared.FormIcon
				};

				// The popup needs a window handle before it can be made an owned form.
				frmPopup.CreateControl();
				// Owned forms stay above their owner and close with it, which is why the popup is
				// built here rather than by Chromium.
				frmParent.AddOwnedForm(frmPopup);

				// The popup browser shares this handler, so popups it opens are handled the same
				// way, and the field always holds the most recent one.
				popupBrowser = new ChromiumWebBrowser(targetUrl) {
					LifeSpanHandler			= this
				};

				// Popup pages get the same JavaScript objects as the main browser.
				popupBrowser.JavascriptObjectRepository.ResolveObject
					+= Program.MainForm.JavascriptObjectRepository_ResolveObject;

				popupBrowser.SetAsPopup();

				Control panel = new Control{
					Dock = DockStyle.Fill
				};
				panel.CreateControl();
				frmPopup.Controls.Add(popupBrowser);
				
				frmPopup.StartPosition = FormStartPosition.CenterScreen;
				Rectangle relativeBounds = panel.ClientRectangle;
				// Chromium draws the popup inside popupBrowser's window, at the bounds of a fill
				// panel that is never added to the form.
				windowInfo.SetAsChild(
					popupBrowser.Handle,
					relativeBounds.Left,
					relativeBounds.Top,
					relativeBounds.Right,
					relativeBounds.Bottom
				);

				frmPopup.Show();
			}));

			newBrowser = popupBrowser;
			return false; // Let Chromium create the popup (true would cancel the popup and newBrowser should remain null)
		}

		// https://github.com/cefsharp/CefSharp/blob/8f259a7124a2b14005ab6193ecda53e1a8ad5713/CefSharp.Example/Handlers/LifeSpanHandler.cs#L159
		public bool DoClose(IWebBrowser browserControl, IBrowser browser)
		{
			// We return false here as we don't want to do anything special to close the browser.
			// Return false here will likely result in OnBeforeClose being called after.
			return false;
		}

		public void OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
		{
		}

		public void OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
		{
		}
	}
}
