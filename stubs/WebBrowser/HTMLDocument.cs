// Stand-in for Internet Explorer's document interop assemblies (mshtml, MsHtmHstInterop): a page's inline
// scripts run in Jint, with window.external from the document's UI handler and window.navigate(url).
namespace mshtml
{
	using System;
	using System.Text.RegularExpressions;

	public interface DispHTMLDocument
	{
		IHTMLWindow2 parentWindow { get; }
	}

	public interface IHTMLWindow2
	{
		void execScript(string code, string language);
	}

	public class HTMLDocument : DispHTMLDocument, IHTMLWindow2, MsHtmHstInterop.ICustomDoc
	{
		readonly AxSHDocVw.AxWebBrowser browser;
		readonly Jint.Engine engine = new Jint.Engine();
		MsHtmHstInterop.IDocHostUIHandler handler;

		internal HTMLDocument(AxSHDocVw.AxWebBrowser browser)
		{
			this.browser = browser;
		}

		public IHTMLWindow2 parentWindow
		{
			// Returns the document itself, whereas IE's parentWindow is a separate window object.
			get { return this; }
		}

		public void SetUIHandler(MsHtmHstInterop.IDocHostUIHandler handler)
		{
			this.handler = handler;
		}

		// Runs code in the page's script engine; a missing function throws, as IE's script error does.
		public void execScript(string code, string language)
		{
			// The language argument is ignored and all code runs in Jint, whereas IE's execScript
			// runs code in the named language, such as VBScript.
			if (!browser.RunOnOwner(() => execScript(code, language)))
				engine.Execute(code);
		}

		internal void RunScripts(string html)
		{
			object external = null;
			if (handler != null)
				handler.GetExternal(out external);
			engine.SetValue("window", new Window { external = external, browser = browser });
			foreach (Match script in Regex.Matches(html, "<script[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
			{
				try
				{
					engine.Execute(script.Groups[1].Value);
				}
				catch (Exception ex)
				{
					Console.WriteLine("Script error: " + ex.Message);
				}
			}
		}
	}

	public class Window
	{
		public object external;
		internal AxSHDocVw.AxWebBrowser browser;

		public void navigate(string url)
		{
			browser.Navigate(url);
		}
	}
}

namespace MsHtmHstInterop
{
	public interface ICustomDoc
	{
		void SetUIHandler(IDocHostUIHandler pUIHandler);
	}

	public interface IDocHostUIHandler
	{
		void EnableModeless(int fEnable);
		void FilterDataObject(IDataObject pDO, out IDataObject ppDORet);
		void GetDropTarget(IDropTarget pDropTarget, out IDropTarget ppDropTarget);
		void GetExternal(out object ppDispatch);
		void GetHostInfo(ref _DOCHOSTUIINFO pInfo);
		void GetOptionKeyPath(out string pchKey, uint dw);
		void HideUI();
		void OnDocWindowActivate(int fActivate);
		void OnFrameWindowActivate(int fActivate);
		void ResizeBorder(ref tagRECT prcBorder, IOleInPlaceUIWindow pUIWindow, int fRameWindow);
		void ShowContextMenu(uint dwID, ref tagPOINT ppt, object pcmdtReserved, object pdispReserved);
		void ShowUI(uint dwID, IOleInPlaceActiveObject pActiveObject, IOleCommandTarget pCommandTarget, IOleInPlaceFrame pFrame, IOleInPlaceUIWindow pDoc);
		void TranslateAccelerator(ref tagMSG lpmsg, ref System.Guid pguidCmdGroup, uint nCmdID);
		void TranslateUrl(uint dwTranslate, ref ushort pchURLIn, System.IntPtr ppchURLOut);
		void UpdateUI();
	}

	/// <summary>
	/// Holds only dwFlags; the Windows DOCHOSTUIINFO also has cbSize, dwDoubleClick, pchHostCss and
	/// pchHostNS.
	/// </summary>
	public struct _DOCHOSTUIINFO
	{
		public uint dwFlags;
	}

	public struct tagRECT
	{
	}

	public struct tagPOINT
	{
	}

	public struct tagMSG
	{
	}

	public interface IDataObject
	{
	}

	public interface IDropTarget
	{
	}

	public interface IOleInPlaceUIWindow
	{
	}

	public interface IOleInPlaceActiveObject
	{
	}

	public interface IOleCommandTarget
	{
	}

	public interface IOleInPlaceFrame
	{
	}
}
