using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using velrito.winclient.WindowsBrowserClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The program's forms live on one UI thread with a message loop, as under Application.Run in Main.
static class Ui
{
	static readonly Control invoker = Start();

	static Control Start()
	{
		Control control = null;
		ManualResetEvent ready = new ManualResetEvent(false);
		Thread thread = new Thread(() => { control = new Control(); control.CreateControl(); ready.Set(); Application.Run(); });
		thread.IsBackground = true;
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		ready.WaitOne();
		return control;
	}

	public static T Run<T>(Func<T> call) => (T)invoker.Invoke(call);

	public static void Run(Action call) => invoker.Invoke(call);

	public static void WaitFor(Func<bool> condition, int seconds = 10)
	{
		DateTime end = DateTime.Now.AddSeconds(seconds);
		while (!Run(condition))
		{
			Assert.True(DateTime.Now < end, "timed out");
			Thread.Sleep(100);
		}
	}

	public static WindowsBrowserClientForm Open(string page, string title = "Main") =>
		Run(() => new WindowsBrowserClientForm(new[] { "-width=600", "-height=400", "-title=" + title, "-url=" + Page(page) }));

	// A page that shows its window as the given tab and answers clientReload() through window.external.
	public static string Shown(string title, int tab) =>
		"window.navigate('internalcommand:setupWindow(500,300,\"" + title + "\"," + tab + ")');" +
		"function clientReload() { window.external.setDropInfo('reloaded'); }";

	// A page's navigation to an internal command.
	public static void Command(WindowsBrowserClientForm form, string command) => Run(() => form.ieControl.Navigate("internalcommand:" + command));

	// Writes a page whose body is the given script and returns its file URL.
	public static string Page(string script)
	{
		string file = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".html");
		File.WriteAllText(file, "<html><body><script>" + script + "</script></body></html>");
		return new Uri(file).AbsoluteUri;
	}

	public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wbc-" + Guid.NewGuid().ToString("N"))).FullName;

	public static readonly string FolderUrl = new Uri(Folder).AbsoluteUri;

	public static string AppFile(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

	public static string ExceptionLog() => File.Exists(AppFile("WindowsBrowserClientException.log")) ? File.ReadAllText(AppFile("WindowsBrowserClientException.log")) : "";
}

// The client-execute service stand-in, run as its own program on the configured port.
public class Service : IDisposable
{
	public readonly string UploadFolder = Directory.CreateDirectory(Path.Combine(Ui.Folder, "uploads")).FullName;
	readonly Process process;
	readonly List<string> output = new List<string>();

	public Service()
	{
		process = Program.Start(Ui.AppFile("ClientExecuteService.exe"), ConfigurationManager.AppSettings["clientExecutePort"] + " " + UploadFolder,
			(sender, e) => { lock (output) if (e.Data != null) output.Add(e.Data); });
		WaitForLine("Listening");
	}

	// Waits for a line that starts so, after the given number of such lines, and returns the last.
	public string WaitForLine(string start, int seen = 0)
	{
		Ui.WaitFor(() => Count(start) > seen);
		lock (output) return output.Last(l => l.StartsWith(start));
	}

	public int Count(string start)
	{
		lock (output) return output.Count(l => l.StartsWith(start));
	}

	public void Dispose()
	{
		process.Kill();
		Directory.Delete(Ui.Folder, true);
	}
}

[CollectionDefinition("jobs")]
public class Jobs : ICollectionFixture<Service>
{
}

static class Program
{
	public static Process Start(string exe, string arguments, DataReceivedEventHandler onLine = null)
	{
		Process process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
		process.OutputDataReceived += onLine ?? ((sender, e) => { });
		process.BeginOutputReadLine();
		return process;
	}

	// Waits for the program to end; one that does not is killed.
	public static bool Ends(Process process, int milliseconds)
	{
		bool ended = process.WaitForExit(milliseconds);
		if (!ended)
			process.Kill();
		return ended;
	}

	// Runs WindowsBrowserClient.exe from a folder of its own, where its control files are its own.
	public static Process StartCopy(string arguments, out string folder)
	{
		folder = Directory.CreateDirectory(Path.Combine(Ui.Folder, Guid.NewGuid().ToString("N"))).FullName;
		foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
			File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
		return Start(Path.Combine(folder, "WindowsBrowserClient.exe"), arguments);
	}
}
