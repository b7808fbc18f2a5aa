// Stand-in for CefSharp.WinForms.dll's ChromiumWebBrowser (CefSharp, the Chromium embedding).
// A plain Control that renders nothing and runs no JavaScript: it keeps the address it was asked
// to load, serves it from the folder of the scheme registered with Cef.Initialize (ServedFile),
// keeps the scripts sent to the page (ExecutedScripts) and answers every script evaluation as a
// page that runs none would. Its JavascriptObjectRepository lets a caller bind objects and call
// their methods as a page does.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
	public class ChromiumWebBrowser : Control, IWebBrowser
	{
		private readonly object sync = new object();
		private readonly List<string> executedScripts = new List<string>();
		private string address;
		private string servedFile;

		public ChromiumWebBrowser(string address)
		{
			this.JavascriptObjectRepository = new JavascriptObjectRepository();
			this.Load(address);
		}

		public IJavascriptObjectRepository JavascriptObjectRepository { get; }

		public ILifeSpanHandler LifeSpanHandler { get; set; }

		/// <summary>The address last asked for.</summary>
		public string Address
		{
			get { lock (this.sync) return this.address; }
		}

		/// <summary>The file of the registered scheme folder that answers Address, or null when none does.</summary>
		public string ServedFile
		{
			get { lock (this.sync) return this.servedFile; }
		}

		/// <summary>The scripts sent to the page with ExecuteScriptAsync, oldest first.</summary>
		public IList<string> ExecutedScripts
		{
			get { lock (this.sync) return this.executedScripts.ToArray(); }
		}

		/// <summary>False: no page runs JavaScript here.</summary>
		public bool CanExecuteJavascriptInMainFrame
		{
			get { return false; }
		}

		public bool IsPopup { get; private set; }

		public void Load(string url)
		{
			string filePath = Cef.GetFilePath(url);
			lock (this.sync)
			{
				this.address = url;
				this.servedFile = filePath;
			}
		}

		public void SetAsPopup()
		{
			this.IsPopup = true;
		}

		public IFrame GetMainFrame()
		{
			return new Frame(this, this.Address);
		}

		private class Frame : IFrame
		{
			private readonly ChromiumWebBrowser browser;

			public Frame(ChromiumWebBrowser browser, string url)
			{
				this.browser = browser;
				this.Url = url;
			}

			public string Url { get; }

			public void ExecuteJavaScriptAsync(string code)
			{
				lock (this.browser.sync)
					this.browser.executedScripts.Add(code);
			}

			public Task<JavascriptResponse> EvaluateScriptAsync(string script)
			{
				return Task.FromResult(new JavascriptResponse
				{
					Success = false,
					Message = "No JavaScript runs in the page " + (this.Url ?? "(none)") + ": the Chromium stand-in renders no pages",
				});
			}
		}
	}
}
