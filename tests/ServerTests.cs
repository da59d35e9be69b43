/*
 * Starts one server-mode form for all the tests of the class and learns its port from the line the
 * service prints when the form registers. Requests to that port end with <EOF>. A checkUser:name
 * request gets one byte back: 1 for the name the server was started with, 0 for any other.
 * Requests made of -action lines open windows or load a URL in the keep-alive browser.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using velrito.winclient.ClientExecuteUtils;
using velrito.winclient.WindowsBrowserClient;
using Xunit;

[Collection("jobs")]
public class ServerTests
{
	/// <summary>
	/// The field is static because xunit builds a new instance for each test; the first constructor
	/// creates the form, and later ones return early.
	/// </summary>
	static WindowsBrowserClientForm server;
	static int port;
	readonly Service service;

	public ServerTests(Service service)
	{
		this.service = service;
		if (server != null)
			return;
		int seen = service.Count("Browser client of");
		server = Ui.Run(() => new WindowsBrowserClientForm(new[] { "server", "alice" }));
		// The service prints "Browser client of <user> on port <port>", so the last word is the
		// port; counting the lines first skips earlier registrations.
		port = int.Parse(service.WaitForLine("Browser client of " + Environment.UserName, seen).Split(' ').Last());
	}

	// Sends a request to the server's port; a checkUser request gets one byte back.
	static int Send(string request)
	{
		using (TcpClient client = new TcpClient("localhost", port))
		{
			byte[] bytes = Encoding.ASCII.GetBytes(request + "<EOF>");
			client.GetStream().Write(bytes, 0, bytes.Length);
			if (!request.StartsWith("checkUser:"))
				return -1;
			System.Threading.Tasks.Task<int> read = client.GetStream().ReadAsync(bytes, 0, 1);
			Assert.True(read.Wait(10000), "no answer");
			return read.Result == 1 ? bytes[0] : -1;
		}
	}

	static AxSHDocVw.AxWebBrowser KeepAlive() =>
		(AxSHDocVw.AxWebBrowser)typeof(WindowsBrowserClientForm).GetField("ieControlKeepAlive", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);

	[Fact]
	public void ServerRegistersItsPortAndChecksItsUser()
	{
		Assert.True(port >= 5000);
		Assert.Equal(1, Send("checkUser:alice\n"));
		Assert.Equal(0, Send("checkUser:bob\n"));

		// a caller that goes away before <EOF> is dropped, and the next one is served
		using (TcpClient gone = new TcpClient("localhost", port))
			gone.GetStream().Write(Encoding.ASCII.GetBytes("checkUser:alice\n"), 0, 16);
		Assert.Equal(1, Send("checkUser:alice\n"));
	}

	[Fact]
	public void RequestOpensAWindowThatItsPageShowsAndAHiddenOneIsClosed()
	{
		// This request ends its lines with \r\n and the next one with \n, so both line endings are
		// exercised.
		Send("-action=open\r\n-url=" + Ui.Page(Ui.Shown("Requested", 11)) + "\r\n-width=500\r\n-height=300\r\n-title=Request\r\n-tabNumber=11\r\n");
		Send("-action=open\n-url=" + Ui.Page("") + "\n-width=500\n-height=300\n-title=Hidden\n-tabNumber=12\n");
		Ui.WaitFor(() => server.allWindows["11"] is WindowsBrowserClientForm shown && shown.Visible && shown.Text == "Requested");
		Assert.False(Ui.Run(() => ((WindowsBrowserClientForm)server.allWindows["12"]).Visible));
		// The window whose page never shows it is expected to be closed within 25 seconds, while
		// the shown one stays.
		Ui.WaitFor(() => !server.allWindows.Contains("12"), 25);
		Assert.True(Ui.Run(() => server.allWindows.Contains("11")));
	}

	[Fact]
	public void KeepAliveRequestLoadsTheUrlInTheKeepAliveBrowser()
	{
		string url = Ui.Page("");
		string loaded = null;
		Ui.Run(() => KeepAlive().NavigateComplete2 += (sender, e) => loaded = (string)e.uRL);
		Send("-action=keepAlive\n-url=" + url + "\n");
		Ui.WaitFor(() => loaded == url);
	}

	[Fact]
	public void SingleSignOnGoesOnWithTheSessionIdOfTheService()
	{
		// The server is expected to turn this start page into loginSSO2.do carrying the service's
		// session id for alice, in both the main and the keep-alive browser.
		string start = Ui.FolderUrl + "/roiwebui_module/sso/SSOPageStart.jsp?userName=alice&contentPage=/start.do";
		foreach (AxSHDocVw.AxWebBrowser browser in new[] { server.ieControl, KeepAlive() })
		{
			var urls = new System.Collections.Generic.List<string>();
			Ui.Run(() => { browser.BeforeNavigate2 += (sender, e) => urls.Add((string)e.uRL); browser.Navigate(start); });
			// The service keeps one id per user name, so this call returns the same id as any
			// earlier call for alice.
			string sessionId = (string)new ClientExecuteUtilsClass().callClientExecuteFunction(new Hashtable { { "userName", "alice" } }, "getSessionId")["wsSessionId"];
			Assert.Contains(Ui.FolderUrl + "/roiwebui_module/loginSSO2.do?userName=alice&contentPage=/start.do&sessionId=" + sessionId +
				"&transferedWsSessionId=" + sessionId + "&isWebUI=false", urls);
		}
	}

	[Fact]
	public void ShowFileShowsTheServerWindow()
	{
		File.WriteAllText(Ui.AppFile("WindowsBrowserClientShow.cfg"), "");
		try
		{
			// The form is expected to show while the file exists and to hide once it is deleted.
			Ui.WaitFor(() => server.Visible);
		}
		finally
		{
			File.Delete(Ui.AppFile("WindowsBrowserClientShow.cfg"));
		}
		Ui.WaitFor(() => !server.Visible);
	}
}
