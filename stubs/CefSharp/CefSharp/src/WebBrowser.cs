// Stand-in for CefSharp.dll's browser interfaces and WebBrowserExtensions (CefSharp, the
// Chromium embedding). No Chromium runs here: a browser keeps the address it was asked to load,
// scripts sent to a page are only recorded, and script evaluation answers as a page that runs no
// JavaScript (a failed JavascriptResponse).
using System;
using System.Threading.Tasks;

namespace CefSharp
{
	public interface IWebBrowser
	{
		/// <summary>False here: no page runs JavaScript, so no frame has a script context.</summary>
		bool CanExecuteJavascriptInMainFrame { get; }
		IFrame GetMainFrame();
	}

	public interface IFrame
	{
		string Url { get; }
		/// <summary>Sends a script to the frame without waiting for it.</summary>
		void ExecuteJavaScriptAsync(string code);
		/// <summary>Evaluates a script in the frame.</summary>
		Task<JavascriptResponse> EvaluateScriptAsync(string script);
	}

	public interface IBrowser { }

	public interface IPopupFeatures { }

	public interface IBrowserSettings { }

	public interface IWindowInfo
	{
		int X { get; }
		int Y { get; }
		int Width { get; }
		int Height { get; }
		void SetAsChild(IntPtr parentHandle, int left, int top, int right, int bottom);
	}

	public enum WindowOpenDisposition
	{
		Unknown,
		CurrentTab,
		SingletonTab,
		NewForegroundTab,
		NewBackgroundTab,
		NewPopup,
		NewWindow,
	}

	public interface ILifeSpanHandler
	{
		bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
		bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
		void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
		void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
	}

	public class JavascriptResponse
	{
		public bool Success { get; set; }
		public string Message { get; set; }
		public object Result { get; set; }
	}

	public static class WebBrowserExtensions
	{
		public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
		{
			browser.GetMainFrame().ExecuteJavaScriptAsync(script);
		}

		public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script)
		{
			return browser.GetMainFrame().EvaluateScriptAsync(script);
		}

		/// <summary>The script returns a promise; the response carries what it resolves to.</summary>
		public static Task<JavascriptResponse> EvaluateScriptAsPromiseAsync(this IWebBrowser browser, string script)
		{
			return browser.GetMainFrame().EvaluateScriptAsync(script);
		}
	}
}
