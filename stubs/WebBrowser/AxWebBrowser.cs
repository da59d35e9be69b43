// Stand-in for Internet Explorer's WebBrowser ActiveX control (the AxSHDocVw interop assembly), which
// can't run without COM and Windows. It draws nothing: Navigate raises BeforeNavigate2, then fetches the
// page from the message loop, raises NavigateComplete2 and runs the page's inline scripts (see HTMLDocument).
namespace AxSHDocVw
{
	using System;
	using System.ComponentModel;
	using System.Net;
	using System.Threading;
	using System.Windows.Forms;

	public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object sender, DWebBrowserEvents2_BeforeNavigate2Event e);
	public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object sender, DWebBrowserEvents2_NavigateComplete2Event e);

	public class DWebBrowserEvents2_BeforeNavigate2Event
	{
		public object uRL;
		public object targetFrameName;
		public bool cancel;
	}

	public class DWebBrowserEvents2_NavigateComplete2Event
	{
		public object uRL;
	}

	public class AxWebBrowser : Control, ISupportInitialize
	{
		readonly SynchronizationContext ui;
		readonly Thread owner = Thread.CurrentThread;

		public AxWebBrowser()
		{
			ui = SynchronizationContext.Current;
		}

		public event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;
		public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;

		public AxHost.State OcxState { get; set; }

		public object Document { get; private set; }

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		public void Navigate(string url)
		{
			if (RunOnOwner(() => Navigate(url)))
				return;
			DWebBrowserEvents2_BeforeNavigate2Event e = new DWebBrowserEvents2_BeforeNavigate2Event { uRL = url, targetFrameName = "" };
			if (BeforeNavigate2 != null)
				BeforeNavigate2(this, e);
			if (!e.cancel)
				ui.Post(state => Load(url), null);
		}

		// A call from another thread runs on the control's own thread, as COM marshals it for the real control.
		internal bool RunOnOwner(Action call)
		{
			if (Thread.CurrentThread == owner)
				return false;
			ui.Send(state => call(), null);
			return true;
		}

		void Load(string url)
		{
			if (IsDisposed)
				return;
			string html = "";
			try
			{
				if (!url.StartsWith("about:"))
					using (WebClient client = new WebClient())
						html = client.DownloadString(url);
			}
			catch (Exception)
			{
			}
			mshtml.HTMLDocument document = new mshtml.HTMLDocument(this);
			Document = document;
			if (NavigateComplete2 != null)
				NavigateComplete2(this, new DWebBrowserEvents2_NavigateComplete2Event { uRL = url });
			document.RunScripts(html);
		}
	}
}
