/*
 * Hosts an embedded browser in a Windows Forms window and serves as that browser's UI handler. It
 * runs in one of two modes, chosen by the first argument. In "server" mode it binds a loopback TCP
 * port starting at 5000 and registers that port through the client-execute helper. It then turns
 * each request ending in <EOF> into either a one-byte user-check reply or a call to starting on
 * the window thread. Any other first argument builds a browser window from -key=value arguments.
 * Pages drive it by navigating to "internalcommand:" URLs, and child windows share a root form
 * that keeps a tab-number registry and an open-window count.
 */
namespace velrito.winclient.WindowsBrowserClient
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Runtime.InteropServices;
	using System.Text;
	using System.Threading;
	using System.Net.Sockets;
	using System.Net;
	using mshtml;

	public class WindowsBrowserClientForm : System.Windows.Forms.Form, MsHtmHstInterop.IDocHostUIHandler
	{
		/// <summary>
		/// WndProc compares each incoming message against this to notice that Windows is asking
		/// whether the session may end.
		/// </summary>
		private const int WM_QUERYENDSESSION = 0x11; //Windows-Konstante

		/// <summary>
		/// Main browser; it is sized to the client area plus 5 pixels of height, and its
		/// BeforeNavigate2 handler intercepts SSO and internalcommand URLs.
		/// </summary>
		public AxSHDocVw.AxWebBrowser ieControl;

		/// <summary>
		/// Erforderliche Designervariable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// First form of a window family; children forward window counting, registration and tab
		/// lookups to it. When null, this form is itself the root.
		/// </summary>
		public WindowsBrowserClientForm callerForm;
		/// <summary>
		/// Static, so every form and the listener thread serialize their writes to the log file
		/// through one lock.
		/// </summary>
		public static object logLock = new object();

		private System.Windows.Forms.Timer killTimer;
		private object windowHandle;
		/// <summary>
		/// Counts killTimer ticks; after 10000 ticks the poll interval grows from 2 to 20 ms.
		/// </summary>
		long counter = 0;
		AxSHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler m_handler;
		/// <summary>
		/// Hidden browser that only the server window navigates, for keepAlive requests, with its
		/// own SSO rewrite handler.
		/// </summary>
		private AxSHDocVw.AxWebBrowser ieControlKeepAlive;
		/// <summary>
		/// Created on first use by getClientExecuteUtils; used for session-id lookups and for
		/// registering the server port.
		/// </summary>
		public velrito.winclient.ClientExecuteUtils.ClientExecuteUtilsClass clientExecuteUtils = null;
		/// <summary>
		/// Set by WndProc on WM_QUERYENDSESSION and by Closing just before Application.Exit; while
		/// true, Closing skips all counting and lets the close go through.
		/// </summary>
		bool endSessionPending = false;
		private WindowsBrowserClientForm keepAliveWindow;
		/// <summary>
		/// Tab number this form was registered under in the root's allWindows; Closing uses it to
		/// deregister the form.
		/// </summary>
		private string globalTabNumber;
		/// <summary>
		/// Result of GetFilename at DragEnter; DragDrop starts an upload only when it is true.
		/// </summary>
		bool validData = false;
		private System.Windows.Forms.Timer showTimer;
		/// <summary>
		/// File paths collected by GetFilename; reset to null at each DragEnter that allows
		/// copying.
		/// </summary>
		private System.Collections.ArrayList dropFilenames = null;
		/// <summary>
		/// Comma-separated key=value pairs, changed only through setDropInfo and turned into extra
		/// upload parameters.
		/// </summary>
		private string dropInfo = null;
		/// <summary>
		/// True only for the form built with "server"; showTimer shows no other form.
		/// </summary>
		private bool isServerWindow = false;
		private System.Windows.Forms.Timer killAppTimer;
		private bool windowIsOpen = false;
		private System.Windows.Forms.OpenFileDialog openFileDialog;
		/// <summary>
		/// Starts at 1 for this form. On the root, setCallerForm adds one per child and Closing
		/// subtracts one per closed window, so reaching 0 means the last window closed.
		/// </summary>
		long windowCounter = 1;
		/// <summary>
		/// Maps tab number to form; it is filled only on the root form, because registerWindow
		/// always writes to callerForm or, if that is null, to this.
		/// </summary>
		public System.Collections.Hashtable allWindows = new System.Collections.Hashtable();
		/// <summary>
		/// Holds the -key=value arguments of a non-server window, parsed by readArgs.
		/// </summary>
		private System.Collections.Hashtable parameters = new System.Collections.Hashtable();
		/// <summary>
		/// Size recorded by resizeToScreen, which NavigateComplete2 uses to reset the form after
		/// each navigation.
		/// </summary>
		private System.Drawing.Point orgSize = new Point();
		/// <summary>
		/// Set only on forms made by createWindow; closeTimer_Tick closes a form only when this is
		/// non-null and the form is hidden.
		/// </summary>
		public string ident = null;
		public long uniqueId = 0;
		private string userName = "";
		private System.Windows.Forms.Timer closeTimer;
		
		/// <summary>
		/// args[0] must exist; an empty array throws at the first index and the catch only logs it,
		/// leaving a form with no mode set up.
		/// </summary>
		public WindowsBrowserClientForm(string[] args)
		{
			try
			{			
				//
				// Erforderlich f?r die Windows Form-Designerunterst?tzung
				//
				InitializeComponent();
			
				if (args[0].Equals("server"))
				{
					// The optional second argument is a URL-encoded user name; runAsServer
					// compares checkUser: lines against the decoded value.
					if (args.Length > 1)
					{
						userName = System.Web.HttpUtility.UrlDecode((string)args[1]);
						log("Username args: " + userName);
					}
					// requests are handed to this window's thread, which owns the browser controls
					CreateHandle();
					// The listener runs as a background thread, so it does not keep the process
					// alive once the message loop ends.
					Thread t = new Thread(new ThreadStart(runAsServer));
					t.IsBackground = true;
					t.Start();
					isServerWindow = true;
					// The designer leaves showTimer disabled; only the server form starts it, to
					// poll every 5 s for the show file.
					showTimer.Start();
				}
				else
				{
					// A browser window has no use for the keepalive browser, so it is hidden here.
					ieControlKeepAlive.Hide();
					Cursor.Current = Cursors.WaitCursor;
					// For example, "-width=800" is stored as key "-width" with value "800". A
					// missing -width or -height makes int.Parse throw, and the rest of the setup
					// is skipped.
					readArgs(args, parameters);
					Width = int.Parse((string)parameters["-width"]);
					Height = int.Parse((string)parameters["-height"]);
					resizeToScreen();
					Text = (string) parameters["-title"];		
					// The browser is kept 5 pixels taller than the client area; SizeChanged
					// repeats the same rule on every resize.
					ieControl.Size = ClientSize;
					ieControl.Height = ClientSize.Height + 5;
					// The handler is stored in m_handler and runs after every navigation, so each
					// newly loaded document gets this form as its UI handler.
					m_handler  = new AxSHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler(ieControl_NavigateComplete2);
					ieControl.NavigateComplete2 += m_handler;
					ieControl.Navigate((string) parameters["-url"]);
					ieControl.AllowDrop = false;
				}
			}
			catch (Exception ex)
			{
				logException("Exception (1): ", ex);
			}
		}
		
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, UnmanagedCode = true)]
		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			// This only records the request; the message still reaches base.WndProc, so normal
			// handling continues.
			if (m.Msg == WM_QUERYENDSESSION)
				endSessionPending = true;

			base.WndProc(ref m);
		}

		public void navigate (string url)
		{
			try
			{
				ieControl.Navigate(url);
			}
			catch (Exception ex)
			{
				logException("Exception (2): ", ex);
			}
		}


		/// <summary>
		/// Only arguments that contain "=" and whose key starts with "-" are kept. The value is
		/// everything after the first "=", so "-url=a?b=c" stores "-url" as "a?b=c". A repeated key
		/// makes Hashtable.Add throw; the catch logs it, and later arguments are not read.
		/// </summary>
		private void readArgs(string[] args, Hashtable par)
		{
			try
			{
				int ac = args.Length;
				log("args.len: " + ac);
				for (int i = 0; i < ac; i++)
				{
					if (args[i].IndexOf("=") != -1)
					{
						string key = args[i].Substring(0, args[i].IndexOf("="));
						log("readArgs: " + key);
						if (key.StartsWith("-"))
						{
							int sPos = args[i].IndexOf("=") + 1;
							int ePos = args[i].Length;
							int length = ePos - sPos;
							log("sPos: " + sPos + ", ePos: " + length + ", length: " + ePos);
							string value = args[i].Substring(sPos, length);
							log("readArgs: " + key + "=" + value);
							par.Add(key, value);
						}
					}
				}
			}
			catch (Exception ex)
			{
				logException("Exception (3): ", ex);
			}
		}

		private void ieControl_NavigateComplete2(object sender, AxSHDocVw.DWebBrowserEvents2_NavigateComplete2Event e) 
		{
			// A failed cast or SetUIHandler call is swallowed without logging, and the resize
			// below still runs.
			try
			{
				MsHtmHstInterop.ICustomDoc doc =(MsHtmHstInterop.ICustomDoc) ieControl.Document;
				doc.SetUIHandler(this);
			}
			catch (Exception)
			{
			}
			// Shrinks the form to one pixel under the size recorded by resizeToScreen; for
			// example, orgSize 800x600 gives a 799x599 form.
			Height = orgSize.Y - 1;
			Width = orgSize.X - 1;
		}

		/// <summary>
		/// Die verwendeten Ressourcen bereinigen.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			try
			{
				if( disposing )
				{
					if(components != null)
					{
						components.Dispose();
					}
				}
				base.Dispose( disposing );
			}
			catch (Exception ex)
			{
				logException("Exception (5): ", ex);
			}
		}

		#region Vom Windows Form-Designer generierter Code
		/// <summary>
		/// Erforderliche Methode f?r die Designerunterst?tzung.
		/// Der Inhalt der Methode darf nicht mit dem Code-Editor ge?ndert werden.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WindowsBrowserClientForm));
			this.ieControl = new AxSHDocVw.AxWebBrowser();
			this.killTimer = new System.Windows.Forms.Timer(this.components);
			this.ieControlKeepAlive = new AxSHDocVw.AxWebBrowser();
			this.showTimer = new System.Windows.Forms.Timer(this.components);
			this.killAppTimer = new System.Windows.Forms.Timer(this.components);
			this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.closeTimer = new System.Windows.Forms.Timer(this.components);
			((System.ComponentModel.ISupportInitialize)(this.ieControl)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.ieControlKeepAlive)).BeginInit();
			this.SuspendLayout();
			// 
			// ieControl
			// 
			this.ieControl.AllowDrop = true;
			this.ieControl.Enabled = true;
			this.ieControl.Location = new System.Drawing.Point(0, 0);
			this.ieControl.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("ieControl.OcxState")));
			this.ieControl.Size = new System.Drawing.Size(300, 150);
			this.ieControl.TabIndex = 0;
			this.ieControl.BeforeNavigate2 += new AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2EventHandler(this.ieControl_BeforeNavigate2);
			// 
			// killTimer
			// 
			this.killTimer.Enabled = true;
			this.killTimer.Interval = 2;
			this.killTimer.Tick += new System.EventHandler(this.killTimer_Tick);
			// 
			// ieControlKeepAlive
			// 
			this.ieControlKeepAlive.Enabled = true;
			this.ieControlKeepAlive.Location = new System.Drawing.Point(0, 168);
			this.ieControlKeepAlive.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("ieControlKeepAlive.OcxState")));
			this.ieControlKeepAlive.Size = new System.Drawing.Size(300, 150);
			this.ieControlKeepAlive.TabIndex = 1;
			this.ieControlKeepAlive.BeforeNavigate2 += new AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2EventHandler(this.ieControlKeepAlive_BeforeNavigate2);
			// 
			// showTimer
			// 
			this.showTimer.Interval = 5000;
			this.showTimer.Tick += new System.EventHandler(this.showTimer_Tick);
			// 
			// killAppTimer
			// 
			this.killAppTimer.Enabled = true;
			this.killAppTimer.Interval = 1000;
			this.killAppTimer.Tick += new System.EventHandler(this.killAppTimer_Tick);
			// 
			// openFileDialog
			// 
			this.openFileDialog.Multiselect = true;
			// 
			// closeTimer
			// 
			this.closeTimer.Enabled = true;
			this.closeTimer.Interval = 10000;
			this.closeTimer.Tick += new System.EventHandler(this.closeTimer_Tick);
			// 
			// WindowsBrowserClientForm
			// 
			this.AllowDrop = true;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(632, 470);
			this.Controls.Add(this.ieControlKeepAlive);
			this.Controls.Add(this.ieControl);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "WindowsBrowserClientForm";
			this.Text = "WindowsBrowserClientForm";
			this.SizeChanged += new System.EventHandler(this.WindowsBrowserClientForm_SizeChanged);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.WindowsBrowserClientForm_DragDrop);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.WindowsBrowserClientForm_Closing);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.WindowsBrowserClientForm_DragEnter);
			this.DragOver += new System.Windows.Forms.DragEventHandler(this.WindowsBrowserClientForm_DragOver);
			((System.ComponentModel.ISupportInitialize)(this.ieControl)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.ieControlKeepAlive)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Enables closeTimer with a 10 s interval and attaches closeTimer_Tick to its Tick event.
		/// </summary>
		public void startCloseTimer()
		{
			this.closeTimer.Enabled = true;
			this.closeTimer.Interval = 10000;
			this.closeTimer.Tick += new System.EventHandler(this.closeTimer_Tick);
		}

		/// <summary>
		/// Der Haupteinstiegspunkt f?r die Anwendung.
		/// </summary>
		[STAThread]
		static void Main(string[] args) 
		{		

			try
			{
				// The form is neither shown nor passed to Application.Run. The message loop has no
				// main form, so it ends only through Application.Exit in Closing or
				// Environment.Exit in killAppTimer.
				new WindowsBrowserClientForm(args);
				Application.Run();
			}
			catch (Exception ex)
			{
				logException("Exception (6): ", ex);
			}
		}

		/// <summary>
		/// Keeps the browser covering the client area plus 5 pixels of height, the same rule the
		/// constructor applies.
		/// </summary>
		private void WindowsBrowserClientForm_SizeChanged(object sender, System.EventArgs e) 
		{
			try
			{
				ieControl.Size = ClientSize;
				ieControl.Height = ClientSize.Height + 5;
			}
			catch (Exception ex)
			{
				logException("Exception (7): ", ex);
			}
		}

		/// <summary>
		/// Rewrites navigations to SSOPageStart.jsp into a loginSSO2.do request that carries a
		/// session id. For example,
		/// ".../roiwebui_module/SSOPageStart.jsp?userName=a%20b&amp;contentPage=x" yields user "a
		/// b", contentPage "x" and the server prefix ".../roiwebui_module".
		/// </summary>
		private void ieControlKeepAlive_BeforeNavigate2(object sender, AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2Event e)
		{
			try
			{
				string url = e.uRL.ToString();
				string key = "SSOPageStart.jsp";
				//Get the first occurence of 'SSOPageStart.jsp'
				int pos = url.IndexOf(key);
				if (pos != -1 && url.IndexOf("internalcommand") == -1)
				{
					// The offsets 13, 10 and 16 skip exactly the lengths of "&contentPage=",
					// "?userName=" and "/roiwebui_module". The user name ends at the first "&"
					// after its key.
					string contentPage = url.Substring(url.IndexOf("&contentPage=") + 13);
				
					string userName = url.Substring(url.IndexOf("?userName=") + 10);
					userName = userName.Substring(0, userName.IndexOf("&"));
					userName = System.Web.HttpUtility.UrlDecode (userName);
					log ("getSessionid: Username: " + userName);
					getClientExecuteUtils();
					Hashtable par = new Hashtable();
					par.Add("userName", userName);
					// The getSessionId result is read for "wsSessionId", which fills both the
					// sessionId and transferedWsSessionId query values.
					Hashtable ret = clientExecuteUtils.callClientExecuteFunction (par, "getSessionId"); 
					string servletServer = url.Substring(0, url.IndexOf("/roiwebui_module") + 16);
					
					string newUrl = servletServer + "/loginSSO2.do" + 
						"?userName=" + userName + 
						"&contentPage=" + contentPage + 
						"&sessionId=" + ret["wsSessionId"] + 
						"&transferedWsSessionId=" + ret["wsSessionId"] + 
						"&isWebUI=" + "false";
					
					// Cancels the original navigation and starts the rewritten URL in the same
					// hidden browser.
					e.cancel = true;
					ieControlKeepAlive.Navigate(newUrl);
				}
			}
			catch (Exception ex)
			{
				logException("Exception (8): ", ex);
			}
		}

		/// <summary>
		/// Uses the same SSO rewrite as the keepalive handler, but for the main browser. Every
		/// other URL goes to execInternalCommand, which cancels internalcommand: navigations so the
		/// browser never tries to load them.
		/// </summary>
		private void ieControl_BeforeNavigate2(object sender, AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2Event e)
		{
			try
			{
				string url = e.uRL.ToString();
				string key = "SSOPageStart.jsp";
				//Get the first occurence of 'SSOPageStart.jsp'
				int pos = url.IndexOf(key);
				// URLs that also contain "internalcommand" skip the rewrite and are handled as
				// commands below.
				if (pos != -1 && url.IndexOf("internalcommand") == -1)
				{
					string contentPage = url.Substring(url.IndexOf("&contentPage=") + 13);
					string userName = url.Substring(url.IndexOf("?userName=") + 10);
					userName = userName.Substring(0, userName.IndexOf("&"));
					userName = System.Web.HttpUtility.UrlDecode (userName);
					getClientExecuteUtils();
					Hashtable par = new Hashtable();
					par.Add("userName", userName);
					log ("getSessionid(2): Username: " + userName);
					Hashtable ret = clientExecuteUtils.callClientExecuteFunction (par, "getSessionId"); 
					string servletServer = url.Substring(0, url.IndexOf("/roiwebui_module") + 16);
					
					string newUrl = servletServer + "/loginSSO2.do" + 
						"?userName=" + userName + 
						"&contentPage=" + contentPage + 
						"&sessionId=" + ret["wsSessionId"] + 
						"&transferedWsSessionId=" + ret["wsSessionId"] + 
						"&isWebUI=" + "false";
					
					e.cancel = true;
					ieControl.Navigate(newUrl);
				}
				else
				{
					log ("beforeNavigate: " + url);
					log ("Los");
					log("Target: " + e.targetFrameName);
					if (execInternalCommand(url))
					{
						e.cancel = true;
					}
				}
			}
			catch (Exception ex)
			{
				logException("Exception (8): ", ex);
			}
		}

		/// <summary>
		/// Returns true for any URL starting with "internalcommand:", including unknown command
		/// names. It returns false for other URLs, and also when a branch throws, so a malformed
		/// command's navigation is not cancelled.
		/// </summary>
		public bool execInternalCommand(string url)
		{
			try
			{
				bool stop = false;
				if (url.StartsWith("internalcommand:"))
				{
					stop = true;
					log("An internal command");
					string tmpUrl = url;
					// After decoding, the text from the first "(" up to the last character is
					// split. For example, setupWindow("800","600","T","3") gives the array
					// ["800","600","T","3"].
					url = System.Web.HttpUtility.UrlDecode(url);
					int listPos = url.IndexOf("(") + 1;
					int length = url.Length - listPos - 1;
					url = url.Substring(listPos, length);
					string[] parameter = splitParameters(url);
					// Commands are matched by substring on the undecoded URL in this order, so the
					// first name found wins.
					if (tmpUrl.IndexOf("closeWindow(") != -1)
					{
						log("Closing Window");
						// With no arguments this form closes; with a tab number, the window
						// registered under it in the root form closes.
						if (parameter.Length == 0)
							this.Close();
						else
						{
							string tabNumber = parameter[0];
							closeWindow(tabNumber);
						}
						// Sends a shell notification that file associations changed after every
						// closeWindow command.
						SHChangeNotify (HChangeNotifyEventID.SHCNE_ASSOCCHANGED, HChangeNotifyFlags.SHCNF_IDLIST, System.IntPtr.Zero, System.IntPtr.Zero);				
					}
					else if (tmpUrl.IndexOf("reloadWindow(") != -1)
					{
						log("Reload Window");
						if (parameter.Length == 0)
							reloadWindow();
						else
						{
							string tabNumber = parameter[0];
							reloadWindow(tabNumber);
						}
					}
					else if (tmpUrl.IndexOf("appendAttachment(") != -1)
					{
						log("Append Attachment");
						chooseFiles();
					}
					else if (tmpUrl.IndexOf("openWindow(") != -1)
					{
						// Takes seven arguments: url, width, height, title, newWindow, baseUrl and
						// tabNumber. The target is baseUrl + "/" + the URL-encoded url; missing
						// arguments or non-numeric sizes throw and are logged.
						string newUrl = parameter[0];
						string width = parameter[1];
						string height = parameter[2];
						string title = parameter[3];
						string newWindow = parameter[4];
						string baseUrl = parameter[5];
						string tabNumber = parameter[6];
						string targetUrl = baseUrl + "/" + System.Web.HttpUtility.UrlEncode(newUrl);
						log("tabNumber: " + tabNumber);
						// "false" reuses this window; "true" builds a new form. Any other text
						// makes Boolean.Parse throw, and the catch returns false.
						bool openNewWindow = Boolean.Parse(newWindow);
						if (openNewWindow == false)
						{
							this.Width = Int32.Parse(width);
							this.Height = Int32.Parse(height);
							resizeToScreen();
							this.Text = title;
							ieControl.Navigate(targetUrl);
						}
						else
						{
							string[] newPar = new string[4];
							newPar[0] = "-width=" + width;
							newPar[1] = "-height=" + height;
							newPar[2] = "-url=" + targetUrl;
							newPar[3] = "-title=" + title;
							// The new form receives the same -key=value shape that readArgs parses
							// in the constructor.
							WindowsBrowserClientForm form = new WindowsBrowserClientForm(newPar);
							// The child is always linked to the root: this form if it has no
							// caller, otherwise its own caller. setCallerForm also adds one to the
							// root's window count.
							if (callerForm == null)
								form.setCallerForm(this);
							else
								form.setCallerForm(callerForm);
							registerWindow(tabNumber, form);
						}
					}
					else if (tmpUrl.IndexOf("createWindow(") != -1)
					{
						// Takes six arguments: url, width, height, title, keepAlive and tabNumber.
						// The url is used as given, without a baseUrl prefix.
						string newUrl = parameter[0];
						string width = parameter[1];
						string height = parameter[2];
						string title = parameter[3];
						string keepAlive = parameter[4];
						string tabNumber = parameter[5];
						
						log("tabNumber: " + tabNumber);
						
						string[] newPar = new string[4];
						newPar[0] = "-width=" + width;
						newPar[1] = "-height=" + height;
						newPar[2] = "-url=" + newUrl;
						newPar[3] = "-title=" + title;
						// Because ident is set and the form is left invisible, its closeTimer
						// closes it on a tick that finds it still hidden.
						WindowsBrowserClientForm form = new WindowsBrowserClientForm(newPar);
						form.ident = "createWindow: " + newUrl;
						if (callerForm == null)
							form.setCallerForm(this);
						else
							form.setCallerForm(callerForm);
						registerWindow(tabNumber, form, true);
						// Showing and then hiding the form creates its window handle while keeping
						// it off screen.
						form.Show ();
						form.Visible = false;
					}
					else if (tmpUrl.IndexOf("setupWindow(") != -1)
					{
						// Resizes and retitles this form, then registers it, which also shows it
						// and brings it to the front.
						string width = parameter[0];
						string height = parameter[1];
						string title = parameter[2];
						string tabNumber = parameter[3];
						this.Width = Int32.Parse(width);
						this.Height = Int32.Parse(height);
						resizeToScreen();
						this.Text = title;
						
						registerWindow(tabNumber, this);
					}
					else if (tmpUrl.IndexOf("registerWindow(") != -1)
					{
						// Registers this form under the given tab number in the root form.
						string tabNumber = parameter[0];
						registerWindow(tabNumber, this);
					}
					log("Cancel");
				}
				// Reached only when no branch threw; a thrown exception falls through to the catch
				// and returns false.
				return stop;
			}
			catch (Exception ex)
			{
				logException("Exception (9): ", ex);
			}
			return false;
		}

		/// <summary>
		/// Limits the size to the working area, with 30 pixels taken from its height, and keeps
		/// Left at or above 0 and Top at or above 30. For example, a 1280x1024 working area turns a
		/// 1400x1100 request into 1280x994. The final size is stored in orgSize.
		/// </summary>
		private void resizeToScreen()
		{
			Rectangle screenRectangle = Screen.GetWorkingArea(this);
			int availableWidth = screenRectangle.Width;
			int availableHeight = screenRectangle.Height - 30;
			if (this.Width > availableWidth)
				this.Width = availableWidth;
			if (this.Height > availableHeight)
				this.Height = availableHeight;
			if (this.Left + this.Width > availableWidth)
				this.Left = this.Width - availableWidth;
			if (this.Top + this.Height > availableHeight)
				this.Top = this.Height - availableHeight;
			if (this.Left < 0)
				this.Left = 0;
			if (this.Top < 30)
				this.Top = 30;

			orgSize.X = this.Width;
			orgSize.Y = this.Height;
		}

		public void setDropInfo(string dropInfo)
		{
			try
			{
				this.dropInfo = dropInfo;
			}
			catch (Exception ex)
			{
				logException("Exception (10): ", ex);
			}
		}

		public string getDropInfo()
		{
			return this.dropInfo;
		}

		public void setWindowHandle(object windowHandle)
		{
			this.windowHandle = windowHandle;
		}

		public object getWindowHandle()
		{
			return this.windowHandle;
		}

		/// <summary>
		/// Splits a comma-separated argument list in which double quotes group commas. For example,
		/// "a,b", 5 ,"c" gives ["a,b","5","c"]. Returns null if an exception occurs.
		/// </summary>
		string[] splitParameters(string url)
		{	
			try
			{
				char[] chars = url.ToCharArray();
				int count = chars.Length;
				bool inQuotes = false;
				ArrayList tokens = new ArrayList();
				string token = "";
				bool lastInsertQuote = false;
				for (int i = 0; i < count; i++ )
				{
					if (chars[i] == '\"')
					{
						// A quote right after a backslash does not toggle quoting and is dropped,
						// while the backslash stays in the token.
						if ((i > 0 && chars[i - 1] != '\\') || i == 0)
						{
							if (inQuotes == true)
							{
								string trimToken = token.Trim();
								if (trimToken.StartsWith("\""))
									trimToken = trimToken.Substring(1, trimToken.Length -2);
								tokens.Add (trimToken);
								token = "";
								// A closing quote adds its token at once; the flag stops the comma
								// that follows from adding a second, empty token.
								lastInsertQuote = true;
							}
							inQuotes = !inQuotes; //falls beachtung des ersten und letzten Anfuehrungszeichens
						}
					}
					else if (chars[i] == ',' && inQuotes == false)
					{
						string trimToken = token.Trim();
						if (trimToken.StartsWith("\""))
							trimToken = trimToken.Substring(1, trimToken.Length -2);
						// Unquoted tokens are added at the comma, so a,,b gives "a", "" and "b".
						if (!lastInsertQuote)
							tokens.Add (trimToken);
						lastInsertQuote = false;
						token = "";
					}
					else
					{
						token += chars[i];
					}
				}
				// Text after the last comma is kept only when non-empty, so a trailing comma adds
				// nothing.
				if (token.Length != 0)
				{
					tokens.Add(token.Trim());
				}
				count = tokens.Count;
				string[] result = new string[count];
				for (int i = 0; i < count; i++)
				{
					result[i] =  (string) tokens[i];
				}
				return result;
			}
			catch (Exception ex)
			{
				logException("Exception (11): ", ex);
			}
			return null;
		}

		/// <summary>
		/// When no session end is pending, one window is subtracted from the family count. A child
		/// decrements the root's counter and deregisters its tab; the root decrements its own. For
		/// example, a root with two children holds 3, and closing one child leaves 2.
		/// </summary>
		private void WindowsBrowserClientForm_Closing(object sender, System.ComponentModel.CancelEventArgs e) 
		{
			try
			{
				if (endSessionPending == false)
				{
					long refCount = windowCounter;
					if (callerForm != null)
					{
						refCount = callerForm.decreaseWindowCount();
						callerForm.deRegisterWindow(globalTabNumber);
					}
					else
					{
						refCount -= 1;
						windowCounter -= 1;
					}
					// Only the last window ends the application; the flag set first lets the
					// Closing raised during Exit pass.
					if (refCount == 0)
					{
						// Mono raises Closing again from Application.Exit: let that pass
						endSessionPending = true;
						Application.Exit();
					}
					else
					{
						
						// A window that is not the last is hidden, its browser blanked and
						// disposed, and the form disposed; the close is then cancelled.
						this.Hide();
						ieControl.Navigate("about:blank");
						ieControl.Dispose();
						ieControl = null;
						this.Dispose();
						System.GC.Collect();
						// Passing -1 for both sizes asks Windows to trim the process working set
						// after the collection.
						SetProcessWorkingSetSize(GetCurrentProcess(), -1, -1);
						e.Cancel = true;
					}
				}
			}
			catch (Exception ex)
			{
				logException("Exception (12): ", ex);
			}
		}
		
		/// <summary>
		/// The count goes up on cf before the link is stored, so every child adds one to the root's
		/// counter.
		/// </summary>
		public void setCallerForm(WindowsBrowserClientForm cf)
		{
			try
			{
				cf.increaseWindowCount();
				callerForm = cf;
			}
			catch (Exception ex)
			{
				logException("Exception (13): ", ex);
			}
		}

		public long decreaseWindowCount()
		{
			windowCounter--;
			return windowCounter;
		}

		public void increaseWindowCount()
		{
			windowCounter++;
		}

		private void registerWindow(string tabNumber, WindowsBrowserClientForm form)
		{
			registerWindow(tabNumber, form, false);
		}

		/// <summary>
		/// Stores the form under the tab number in the root form. If the tab number is already
		/// present, the older entry stays and the new form is not stored, although its
		/// globalTabNumber is still set.
		/// </summary>
		private void registerWindow(string tabNumber, WindowsBrowserClientForm form, bool hideWindow)
		{
			try
			{
				form.globalTabNumber = tabNumber;
				WindowsBrowserClientForm tmpWindow = callerForm;
				if (tmpWindow == null)
					tmpWindow = this;
				if (!tmpWindow.allWindows.Contains(tabNumber))
					tmpWindow.allWindows.Add(tabNumber, form);
				// Undoes the wait cursor that the constructor of a non-server window sets.
				this.Cursor = Cursors.Default;
				if (!hideWindow)
				{
					form.Show();
					velrito.winclient.WinClientSendWindowEvent.WinClientSendWindowEventClass.SetForegroundWindow ((int) form.Handle);
				}
			}
			catch (Exception ex)
			{
				logException("Exception (14): ", ex);
			}
		}

		private void deRegisterWindow(string tabNumber)
		{
			try
			{
				// Forms never registered have a null tab number and are skipped.
				if (tabNumber != null)
					allWindows.Remove(tabNumber);
			}
			catch (Exception ex)
			{
				logException("Exception (15): ", ex);
			}
		}

		private void reloadWindow(string tabNumber)
		{
			try
			{
				WindowsBrowserClientForm tmpWindow = callerForm;
				if (tmpWindow == null)
					tmpWindow = this;
				// An unknown tab number gives null, and nothing is reloaded.
				WindowsBrowserClientForm form = (WindowsBrowserClientForm) tmpWindow.allWindows[tabNumber];
				if (form != null)
				{
					log ("Found the window: " + tabNumber);
					form.reloadWindow();
				}
			}
			catch (Exception ex)
			{
				logException("Exception (16): ", ex);
			}
		}

		public void reloadWindow()
		{
			try
			{
				// Runs the page's own clientReload() script; if the page lacks it, the resulting
				// exception is logged.
				mshtml.HTMLDocument doc= (mshtml.HTMLDocument)ieControl.Document;
				((DispHTMLDocument)doc).parentWindow.execScript("clientReload()", "javascript");
				this.Focus ();
			}
			catch (Exception ex)
			{
				logException("Exception (17): ", ex);
			}
		}

		private void closeWindow(string tabNumber)
		{
			try
			{
				WindowsBrowserClientForm tmpWindow = callerForm;
				if (tmpWindow == null)
					tmpWindow = this;
				WindowsBrowserClientForm form = (WindowsBrowserClientForm) tmpWindow.allWindows[tabNumber];
				// Goes through Close, so the target's Closing handler does the counting and
				// deregistration.
				if (form != null)
					form.Close();
			}
			catch (Exception ex)
			{
				logException("Exception (18): ", ex);
			}
		}

		/// <summary>
		/// Handles one request from the listener. "-action=keepAlive" navigates the hidden browser
		/// to -url. Any other action becomes an internalcommand:createWindow URL for the main
		/// browser, so ieControl_BeforeNavigate2 handles it like a page request. A missing -action
		/// throws, and the exception is logged.
		/// </summary>
		public void starting(string[] lines)
		{
			try
			{
				log("In Starting");
				Hashtable par = new Hashtable();
				readArgs(lines, par);

				if (((string)par["-action"]).Equals("keepAlive"))
				{
					string newUrl = (string) par["-url"];
					log("Navigate to: " + newUrl);
					ieControlKeepAlive.Navigate(newUrl);
				}
				else
				{
					// Creates a URL like
					// internalcommand:createWindow("u","800","600","t",true,"3"), which
					// splitParameters turns into six values.
					string url = "internalcommand:createWindow(\"" + par["-url"] + "\",\"" + par["-width"] + "\",\"" + par["-height"] + "\",\"" + par["-title"] + "\",true,\"" + par["-tabNumber"] + "\")";
					ieControl.Navigate(url);
				}
			}
			catch (Exception exc)
			{
				logException("Exception (19): ", exc);
			}
		}

		/// <summary>
		/// Always writes to the console, and appends to the log file only while
		/// WindowsBrowserClientLog.cfg exists in the application path.
		/// </summary>
		public static void log(string msg)
		{
			lock(logLock)
			{
				string path = velrito.winclient.ClientExecuteUtils.ClientExecuteUtilsClass.getAppPath();
				try
				{
					Console.WriteLine(msg);
					if (System.IO.File.Exists(path + "\\WindowsBrowserClientLog.cfg"))
					{
						System.IO.FileStream fs = System.IO.File.OpenWrite(path + "\\WindowsBrowserClient.log");
						// OpenWrite does not truncate the file, so seeking to its length makes
						// each write an append.
						fs.Seek(fs.Length, System.IO.SeekOrigin.Begin);
						Byte[] bufBytes = Encoding.UTF8.GetBytes(System.DateTime.Now + ": " + msg + "\n");
						fs.Write(bufBytes, 0, bufBytes.Length);
						fs.Close();
					}
				}
				catch (Exception ex)
				{
					logException ("Exception (23): ", ex);
				}
			}
		}

		/// <summary>
		/// Appends message, stack trace, source and target site, plus one level of inner exception,
		/// to the exception log. If writing fails, the error is shown in a message box instead.
		/// </summary>
		public static void logException(string msg, Exception e)
		{
			try
			{
				string path = velrito.winclient.ClientExecuteUtils.ClientExecuteUtilsClass.getAppPath();
				System.IO.FileStream fs = System.IO.File.OpenWrite (path + "\\WindowsBrowserClientException.log");
				fs.Seek(fs.Length, System.IO.SeekOrigin.Begin);
				string buffer = msg + " " + e.Message + "\n" + e.StackTrace + "\n\nsource: " + e.Source + "\ntargetSite: " + e.TargetSite + "\n";
				if (e.InnerException != null)
					buffer += "\nInnerException: \n" + e.InnerException.Message + "\n" + e.InnerException.StackTrace + "\n\nsource: " + e.InnerException.Source + "\ntargetSite: " + e.InnerException.TargetSite + "\n";
				// ASCII encoding replaces any non-ASCII characters in the message or trace with
				// "?".
				Byte[] bufBytes = Encoding.ASCII.GetBytes(buffer + "\n\n");
				fs.Write(bufBytes, 0, bufBytes.Length);
				fs.Close();
			}
			catch (Exception ex)
			{
				MessageBox.Show("Exception (35): " + ex.Message );
			}
		}


		public void EnableModeless(int fEnable)
		{

		}

		public void FilterDataObject(MsHtmHstInterop.IDataObject pDO, out MsHtmHstInterop.IDataObject ppDORet)
		{
			ppDORet = null;
		}

		public void GetDropTarget(MsHtmHstInterop.IDropTarget pDropTarget, out MsHtmHstInterop.IDropTarget ppDropTarget)
		{
			ppDropTarget = null;
		}

		/// <summary>
		/// Each call returns a new JSFunctionsClass bound to this form; page script reaches it
		/// through window.external.
		/// </summary>
		public void GetExternal(out object ppDispatch) 
		{
			ppDispatch = new JSFunctionsClass(this);
		}

		/// <summary>
		/// Keeps the flags the browser passed in and sets bit 4 on top of them.
		/// </summary>
		public void GetHostInfo(ref MsHtmHstInterop._DOCHOSTUIINFO pInfo)
		{
			pInfo.dwFlags |= 4;
		}

		public void GetOptionKeyPath(out string pchKey, uint dw)
		{
			pchKey = null;
		}

		public void HideUI()
		{
		}

		public void OnDocWindowActivate(int fActivate)
		{
		}

		public void OnFrameWindowActivate(int fActivate)
		{
		}

		public void ResizeBorder(ref MsHtmHstInterop.tagRECT prcBorder, MsHtmHstInterop.IOleInPlaceUIWindow pUIWindow, int fRameWindow)
		{
		}

		/// <summary>
		/// The thrown exception's error code becomes the HRESULT this method returns to the
		/// browser; the same holds for TranslateAccelerator and TranslateUrl.
		/// </summary>
		public void ShowContextMenu(uint dwID, ref MsHtmHstInterop.tagPOINT ppt, object pcmdtReserved, object pdispReserved)
		{
			//Neue ausnahme !!!
			throw new System.Runtime.InteropServices.COMException("", 0x1);

		}

		public void ShowUI(uint dwID, MsHtmHstInterop.IOleInPlaceActiveObject pActiveObject, MsHtmHstInterop.IOleCommandTarget pCommandTarget, MsHtmHstInterop.IOleInPlaceFrame pFrame, MsHtmHstInterop.IOleInPlaceUIWindow pDoc)
		{
		}

		public void TranslateAccelerator(ref MsHtmHstInterop.tagMSG lpmsg, ref System.Guid pguidCmdGroup, uint nCmdID)
		{
			//Neue Ausnahme !!!
			throw new System.Runtime.InteropServices.COMException("", 0x1);

		}

		public void TranslateUrl(uint dwTranslate, ref ushort pchURLIn, System.IntPtr ppchURLOut)
		{
			//Neue Ausnahme !!!
			throw new System.Runtime.InteropServices.COMException("", 0x1);
		}

		public void UpdateUI()
		{
		}

		private void WindowsBrowserClientForm_DragOver(object sender, System.Windows.Forms.DragEventArgs e)
		{
		}

		private void WindowsBrowserClientForm_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
		{
			try
			{
				log ("DragDrop");
				// Runs the page's getDropInfo() script before reading dropInfo, which only
				// setDropInfo changes.
				mshtml.HTMLDocument doc= (mshtml.HTMLDocument)ieControl.Document;
				((DispHTMLDocument)doc).parentWindow.execScript("getDropInfo()", "javascript");
				getDropInfo();
				log ("dropInfo: " + getDropInfo());



				// The upload parameters are userName, inputFiles, and each key=value pair from
				// dropInfo; for example, "a=1,b=2" adds a=1 and b=2.
				if (validData)
				{
					Hashtable par = new Hashtable();
					par.Add("userName", velrito.winclient.ClientExecuteUtils.ClientExecuteUtilsClass.getUserName());
					if (dropFilenames != null)
					{
						int fileCount = dropFilenames.Count;
						string[] parameter = new string[fileCount];
						for (int i = 0; i < fileCount; i++)
						{
							parameter[i] = (string) dropFilenames[i];
							// Every "+" in a path is sent as "$$PLUS$$".
							parameter[i] = parameter[i].Replace("+", "$$PLUS$$");
						}
						par.Add("inputFiles", parameter);
					}

					// A null dropInfo, a pair without "=", or a key already present throws here;
					// the catch logs it and no upload starts.
					string[] pairs = dropInfo.Split (',');
					if (pairs != null)
					{
						for (int i = 0, ac = pairs.Length; i < ac; i++)
						{
							string pair = pairs[i];
							string[] param = pair.Split('=');
							log ("Additional Params: " + param[0] + "=" + param[1]);
							par.Add(param[0], param[1]);
						}
					}
					// The upload runs on its own STA thread, so the UI thread is not blocked.
					UploadThread ut = new UploadThread (par, this);
					Thread t = new Thread (new ThreadStart(ut.ThreadProc));
					t.ApartmentState = ApartmentState.STA;
					t.Start();
				}
			}
			catch (Exception ex)
			{
				logException("Exception (24): ", ex);
			}
		}

		private void WindowsBrowserClientForm_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
		{
			try
			{
				log ("OnDragEnter");
				// Copy is offered only when GetFilename found at least one file path.
				validData = GetFilename(e);
				if (validData)
				{
					e.Effect = System.Windows.Forms.DragDropEffects.Copy;
				}
				else
				{
					e.Effect = System.Windows.Forms.DragDropEffects.None;
				}
			}
			catch (Exception ex)
			{
				logException("Exception (25): ", ex);
			}
		}

		private bool GetFilename(System.Windows.Forms.DragEventArgs e)
		{
			try
			{
				bool result = false;
				// The drag source must allow copying; otherwise, dropFilenames keeps its earlier
				// value and the result is false.
				if((e.AllowedEffect & System.Windows.Forms.DragDropEffects.Copy) == System.Windows.Forms.DragDropEffects.Copy)
				{
					System.Array data = e.Data.GetData(System.Windows.Forms.DataFormats.FileDrop) as System.Array;
					dropFilenames = null;
					if ((data != null))
					{
						dropFilenames = new ArrayList();
						for (int i = 0, ac = data.Length; i < ac; i++)
						{
							// Returns true as soon as at least one entry is a string path.
							if (data.GetValue(i) is System.String)
							{
								string filepath = ((string[])data)[i];
								dropFilenames.Add (filepath);
								result = true;
							}
						}
					}
				}
				return result;
			}
			catch (Exception ex)
			{
				logException("Exception (26): ", ex);
			}

			return false;
		}

		/// <summary>
		/// Every 5 s, the server form is shown while WindowsBrowserClientShow.cfg exists and hidden
		/// once the file is gone. windowIsOpen stops Show and Hide from repeating on every tick.
		/// </summary>
		private void showTimer_Tick(object sender, System.EventArgs e)
		{
			try
			{
				string path = velrito.winclient.ClientExecuteUtils.ClientExecuteUtilsClass.getAppPath();
				if (System.IO.File.Exists(path + "\\WindowsBrowserClientShow.cfg"))
				{
					if (isServerWindow && !windowIsOpen)
					{
						windowIsOpen = true;
						Show();
					}
				}
				else
				{
					if (windowIsOpen)
					{
						windowIsOpen = false;
						Hide();
					}
				}
			}
			catch (Exception ex)
			{
				logException("Exception (27): ", ex);
			}
		}

		private void killTimer_Tick(object sender, System.EventArgs e)
		{
			try
			{
				// Looks for a dialog with any of three titles, trying them in order until one is
				// found.
				int hdl = velrito.winclient.WinClientSendWindowEvent.WinClientSendWindowEventClass.FindWindow(null, "Sicherheitshinweis"); // Pointer will be returned
				if (hdl <= 0)
					hdl = velrito.winclient.WinClientSendWindowEvent.WinClientSendWindowEventClass.FindWindow(null, "Security Information"); // Pointer will be returned
				if (hdl <= 0)
					hdl = velrito.winclient.WinClientSendWindowEvent.WinClientSendWindowEventClass.FindWindow(null, "Security Alert"); // Pointer will be returned
				counter++;
				// The first 10000 ticks poll every 2 ms; after that, the interval is 20 ms.
				if (counter > 10000)
				{
					killTimer.Interval = 20;
				}
				// if it was found
				if (hdl > 0)
				{
					int parent = velrito.winclient.WinClientSendWindowEvent.WinClientSendWindowEventClass.GetParent(hdl);
					// Only dialogs owned by this form are answered.
					if (parent == (int)this.Handle)
					{
						log ("Window found: " + hdl + ", parent: " + parent + " == " + this.Handle);
						uint WM_COMMAND = 0x111;
						int IDOK = 0x1;
						// Sends WM_COMMAND with IDOK, the same message that pressing the dialog's
						// OK button sends.
						velrito.winclient.WinClientSendWindowEvent.WinClientSendWindowEventClass.SendMessage(hdl, WM_COMMAND, IDOK, 0);
					}
				}
			}
			catch (Exception ex)
			{
				logException("Exception (22): ", ex);
			}
		}

		[DllImport("shell32.dll", EntryPoint="SHChangeNotify")]
		private static extern void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);

		[Flags()]
		private enum HChangeNotifyEventID
		{
			SHCNE_ALLEVENTS = 0x7FFFFFFF,
			SHCNE_ASSOCCHANGED = 0x08000000,
			SHCNE_ATTRIBUTES = 0x00000800,
			SHCNE_CREATE = 0x00000002,
			SHCNE_DELETE = 0x00000004,
			SHCNE_DRIVEADD = 0x00000100,
			SHCNE_DRIVEADDGUI = 0x00010000,
			SHCNE_DRIVEREMOVED = 0x00000080,
			SHCNE_EXTENDED_EVENT = 0x04000000,
			SHCNE_FREESPACE = 0x00040000,
			SHCNE_MEDIAINSERTED = 0x00000020,
			SHCNE_MEDIAREMOVED = 0x00000040,
			SHCNE_MKDIR = 0x00000008,
			SHCNE_NETSHARE = 0x00000200,
			SHCNE_NETUNSHARE = 0x00000400,
			SHCNE_RENAMEFOLDER = 0x00020000,
			SHCNE_RENAMEITEM = 0x00000001,
			SHCNE_RMDIR = 0x00000010,
			SHCNE_SERVERDISCONNECT = 0x00004000,
			SHCNE_UPDATEDIR = 0x00001000,
			SHCNE_UPDATEIMAGE = 0x00008000,
		}

		[Flags()]
		public enum HChangeNotifyFlags
		{
			SHCNF_DWORD = 0x0003,
			SHCNF_IDLIST = 0x0000,
			SHCNF_PATHA = 0x0001,
			SHCNF_PATHW = 0x0005,
			SHCNF_PRINTERA = 0x0002,
			SHCNF_PRINTERW = 0x0006,
			SHCNF_FLUSH = 0x1000,
			SHCNF_FLUSHNOWAIT = 0x2000,
		}

		/// <summary>
		/// Used only in Closing, with -1 for both sizes, to trim the working set.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("KERNEL32.DLL", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		internal static extern bool SetProcessWorkingSetSize(System.IntPtr pProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);
		[System.Runtime.InteropServices.DllImport("KERNEL32.DLL", SetLastError=true, CallingConvention=System.Runtime.InteropServices.CallingConvention.StdCall)]
		internal static extern IntPtr GetCurrentProcess();

		/// <summary>
		/// Each form checks every second for windowsbrowserclient.stop in the application path.
		/// </summary>
		private void killAppTimer_Tick(object sender, System.EventArgs e)
		{
			try
			{
				string path = velrito.winclient.ClientExecuteUtils.ClientExecuteUtilsClass.getAppPath();
				if (System.IO.File.Exists(path + "\\windowsbrowserclient.stop"))
				{
					// Environment.Exit ends the process without raising the forms' Closing
					// handlers.
					System.Environment.Exit(0);
				}
			}
			catch (Exception ex)
			{
				logException("Exception (28): ", ex);
			}
		}

		/// <summary>
		/// Works like DragDrop, but takes the files from the dialog and does not check validData; a
		/// cancelled dialog does nothing.
		/// </summary>
		void chooseFiles()
		{
			DialogResult result = openFileDialog.ShowDialog();
			if (result.Equals(DialogResult.OK))
			{
				string[] files = openFileDialog.FileNames;
				try
				{
					log("openFileDialog");
					mshtml.HTMLDocument doc= (mshtml.HTMLDocument)ieControl.Document;
					((DispHTMLDocument)doc).parentWindow.execScript("getDropInfo()", "javascript");
					getDropInfo();
					log ("dropInfo: " + dropInfo);

					Hashtable par = new Hashtable();
					par.Add("userName", velrito.winclient.ClientExecuteUtils.ClientExecuteUtilsClass.getUserName());

					if (files != null)
					{
						int ac = files.Length;
						string[] parameter = new string[ac];
						for (int i = 0; i < ac; i++)
						{
							parameter[i] = files[i];
							parameter[i] = parameter[i].Replace("+", "$$PLUS$$");
						}
						par.Add("inputFiles", parameter);
					}

					// A null dropInfo or a pair without "=" throws here and is logged, so no
					// upload starts.
					string[] pairs = dropInfo.Split (',');
					if (pairs != null)
					{
						for (int i = 0, ac = pairs.Length; i < ac; i++)
						{
							string pair = pairs[i];
							string[] param = pair.Split('=');
							log ("Additional Params: " + param[0] + "=" + param[1]);
							par.Add(param[0], param[1]);
						}
					}
					UploadThread ut = new UploadThread (par, this);
					Thread t = new Thread (new ThreadStart(ut.ThreadProc));
					t.ApartmentState = ApartmentState.STA;
					t.Start();
				}
				catch (Exception ex)
				{
					logException("Exception (24): ", ex);
				}

			}
		}

		/// <summary>
		/// Runs on the background thread started by the server constructor and serves one
		/// connection at a time.
		/// </summary>
		private void runAsServer()
		{
			try
			{
				Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				int port = 5000;
				IPEndPoint ep;
				// Tries ports upward from 5000 until Bind succeeds; for example, if 5000 and 5001
				// are taken, it listens on 5002.
				while (true)
				{
					try
					{
						ep = new IPEndPoint(IPAddress.Loopback, port);
						listener.Bind(ep);
						break;
					}
					catch (Exception)
					{
						port++;
					}
				}
				log ("Listening on Port: " + port);
				// The chosen port and the user name are registered before Listen is called.
				getClientExecuteUtils();
				Hashtable par = new Hashtable();
				par.Add("userName", velrito.winclient.ClientExecuteUtils.ClientExecuteUtilsClass.getUserName());
				par.Add("browserClientPort", "" + port);
				clientExecuteUtils.callClientExecuteFunction(par, "system:registerBrowserClient");
				listener.Listen(0);

				
				while (true)
				{
					log ("Waiting for connection...");
					Socket clientConnection = listener.Accept();
					log ("Accepted...");
					String textReceived = "";
					// Reads 1024-byte chunks as ASCII until the text contains "<EOF>" or the peer
					// closes the connection.
					do
					{
						Byte[] bufBytes = new Byte[1024];
						log ("Start receive");
						int bytesReceived = clientConnection.Receive(bufBytes);
						log ("received: " + bytesReceived);
						if (bytesReceived == 0)
							break;
						textReceived += System.Text.Encoding.ASCII.GetString(bufBytes, 0, bytesReceived);
						log ("data: " + System.Text.Encoding.ASCII.GetString(bufBytes, 0, bytesReceived));
					} while(textReceived.IndexOf("<EOF>") == -1);
					if (textReceived.IndexOf("<EOF>") == -1)
					{
						// the caller went away before <EOF>: its request is dropped
						clientConnection.Close();
						continue;
					}
					log ("EOF");

					//verschiebe CRNL in nur NL
					log ("Text received : " + textReceived);
					textReceived = textReceived.Replace("\r\n", "\n");


					// Lines are split after CRLF pairs are turned into LF, so both line endings
					// work.
					string[] lines = textReceived.Split('\n');
					
					int ac = lines.Length;
					bool callClose = true;
					for (int i = 0; i < ac; i++)
					{
						log ("line (" + i + "): " + lines[i]);
						// The text after the 10-character "checkUser:" prefix is compared with the
						// user name given at startup; the reply is a single byte, 1 for a match
						// and 0 otherwise.
						if (lines[i].StartsWith("checkUser:"))
						{
							string checkedUser = lines[i].Substring(10);
							log ("Checking user: " + this.userName + " == " + userName);
							if (checkedUser.Equals(userName))
							{
								log ("Valid");
								Byte[] bufBytes = {1};
								clientConnection.Send(bufBytes);
							}
							else
							{
								log ("Invalid");
								Byte[] bufBytes = {0};
								clientConnection.Send(bufBytes);
							}
							// A request with a checkUser: line gets only the byte reply, and
							// starting is not called for it.
							callClose = false;
						}
					}
					log ("Sent");
					if (callClose)
					{
						try
						{
							// The connection is closed before starting runs, so the caller gets no
							// reply to other requests.
							clientConnection.Close();
							log ("starting...");
							// Invoke runs starting on the form's thread, which owns the browsers,
							// and blocks this listener until it finishes.
							Invoke(new MethodInvoker(delegate { starting(lines); }));
						}
						catch (Exception ex)
						{
							log (ex.StackTrace + "\n" + ex.Message);
						}
					}
				}
			}
			catch (Exception exc)
			{
				log ("Error: " + exc.Message);
				logException("Exception (20): ", exc);
			}
		}

		/// <summary>
		/// Called from both the listener thread and the UI thread; it creates the helper only while
		/// the field is null.
		/// </summary>
		public void getClientExecuteUtils()
		{
			try
			{
				if (clientExecuteUtils == null)
				{
					clientExecuteUtils = new velrito.winclient.ClientExecuteUtils.ClientExecuteUtilsClass();
				}
			}
			catch (Exception ex)
			{
				logException ("Exception (21): ", ex);
			}
		}
		/// <summary>
		/// Every 10 s, a hidden form that has ident set, which only createWindow sets, is closed
		/// through the normal Closing path.
		/// </summary>
		private void closeTimer_Tick(object sender, System.EventArgs e)
		{
			if (this.Visible == false && this.ident != null)
			{
				this.Close();
			}
		}
	}
}
