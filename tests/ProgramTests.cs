/*
 * Runs the client the way users start it and checks its control files and how it ends. An empty
 * WindowsBrowserClientLog.cfg in the app folder makes it log its arguments. A
 * windowsbrowserclient.stop file in a server copy's folder ends it within five seconds. Once the
 * child and main windows have both closed themselves, it exits with code 0.
 */
using System.Diagnostics;
using System.IO;
using velrito.winclient.WindowsBrowserClient;
using Xunit;

// Control files and the end of the program, with the program run as users start it.
[Collection("jobs")]
public class ProgramTests
{
	readonly Service service;

	public ProgramTests(Service service)
	{
		this.service = service;
	}

	[Fact]
	public void LogFileIsWrittenWhileTurnedOn()
	{
		File.WriteAllText(Ui.AppFile("WindowsBrowserClientLog.cfg"), "");
		string title = System.Guid.NewGuid().ToString("N");
		try
		{
			Ui.Open("", title);
		}
		finally
		{
			// The cfg file is removed even if opening throws, so the other tests run without it.
			File.Delete(Ui.AppFile("WindowsBrowserClientLog.cfg"));
		}
		Assert.Contains("readArgs: -title=" + title, File.ReadAllText(Ui.AppFile("WindowsBrowserClient.log")));
	}

	[Fact]
	public void StopFileEndsTheServer()
	{
		int seen = service.Count("Browser client of");
		using (Process program = Program.StartCopy("server alice", out string folder))
		{
			// Waiting for the registration proves the server has started before the stop file is
			// written.
			service.WaitForLine("Browser client of", seen);
			File.WriteAllText(Path.Combine(folder, "windowsbrowserclient.stop"), "");
			// Program.Ends kills a program that is still running after five seconds, and the
			// assertion then fails.
			Assert.True(Program.Ends(program, 5000));
		}
	}

	[Fact]
	public void ClosingTheLastWindowEndsTheProgram()
	{
		// Only the file name is passed to openWindow, together with the folder URL as a separate
		// argument.
		string child = Path.GetFileName(new System.Uri(Ui.Page(Ui.Shown("Child", 2) + "window.navigate('internalcommand:closeWindow()');")).LocalPath);
		string main = Ui.Page(Ui.Shown("Main", 1) +
			"window.navigate('internalcommand:openWindow(\"" + child + "\",400,300,\"Child\",true,\"" + Ui.FolderUrl + "\",2)');" +
			"window.navigate('internalcommand:closeWindow()');");
		using (Process program = Program.StartCopy("-width=500 -height=300 -title=Main -url=" + main, out string folder))
		{
			Assert.True(Program.Ends(program, 15000));
			Assert.Equal(0, program.ExitCode);
		}
	}
}
