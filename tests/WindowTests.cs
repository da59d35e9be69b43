/*
 * Checks how pages drive their windows through internalcommand: navigations. setupWindow sizes,
 * titles and shows a window, and openWindow loads a page in place or in a new window registered
 * under its tab. createWindow keeps the new window hidden, and reloadWindow and closeWindow act on
 * the window of a tab. Ui.Command sends a command as if the page had navigated to it.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using velrito.winclient.WindowsBrowserClient;
using Xunit;

[Collection("jobs")]
public class WindowTests
{
	// Opens a new window from main by openWindow and waits for its page.
	static WindowsBrowserClientForm OpenChild(WindowsBrowserClientForm main, int tab)
	{
		string name = Path.GetFileName(new System.Uri(Ui.Page(Ui.Shown("Child", tab))).LocalPath);
		Ui.Command(main, "openWindow(\"" + name + "\",400,300,\"Child\",true,\"" + Ui.FolderUrl + "\"," + tab + ")");
		// Ui.Command runs synchronously on the UI thread, so the new form is expected to be in
		// allWindows under its tab once the command returns.
		WindowsBrowserClientForm child = Ui.Run(() => (WindowsBrowserClientForm)main.allWindows[tab.ToString()]);
		// Document is set on the UI thread in the same step that runs the page's scripts, so once
		// it is seen, the child's scripts have run.
		Ui.WaitFor(() => child.ieControl.Document != null);
		return child;
	}

	[Fact]
	public void SingleWindowFitsTheScreenAndIsShownByItsPage()
	{
		string url = Ui.Page(Ui.Shown("Shown", 1));
		WindowsBrowserClientForm form = null;
		Ui.Run(() =>
		{
			// A width of 5000 is wider than the screen, so the form is expected to be narrowed to
			// the width of the working area.
			form = new WindowsBrowserClientForm(new[] { "-width=5000", "-height=200", "-title=Start", "-url=" + url });
			Assert.Equal(Screen.GetWorkingArea(form).Width, form.Width);
			Assert.Equal("Start", form.Text);
			Assert.False(form.Visible);
		});
		Ui.WaitFor(() => form.Visible);
		Assert.Equal(new Size(500, 300), Ui.Run(() => form.Size));
		Assert.Equal("Shown", Ui.Run(() => form.Text));
	}

	[Fact]
	public void OpenWindowLoadsHereOrInANewRegisteredWindow()
	{
		File.WriteAllText(Path.Combine(Ui.Folder, "second.html"), "<script>window.external.setDropInfo('second');</script>");
		WindowsBrowserClientForm main = Ui.Open(Ui.Shown("Main", 1));
		Ui.WaitFor(() => main.Visible);

		// With the new-window flag false, the page loads in main itself, and main takes the new
		// title.
		Ui.Command(main, "openWindow(\"second.html\",450,250,\"Second, here\",false,\"" + Ui.FolderUrl + "\",1)");
		Assert.Equal("Second, here", Ui.Run(() => main.Text));
		Ui.WaitFor(() => main.getDropInfo() == "second");

		Ui.Command(main, "openWindow(\"second.html\",450,250,\"Second, new\",true,\"" + Ui.FolderUrl + "\",2)");
		WindowsBrowserClientForm second = Ui.Run(() => (WindowsBrowserClientForm)main.allWindows["2"]);
		Assert.True(Ui.Run(() => second.Visible));
		Assert.Equal("Second, new", Ui.Run(() => second.Text));
		Ui.WaitFor(() => second.getDropInfo() == "second");
	}

	[Fact]
	public void CreatedWindowStaysHiddenUntilItsPageShowsIt()
	{
		WindowsBrowserClientForm main = Ui.Open(Ui.Shown("Main", 1));
		string url = Ui.Page(Ui.Shown("Created", 3));
		WindowsBrowserClientForm created = null;
		Ui.Run(() =>
		{
			// Navigates directly instead of through Ui.Command, so the hidden check runs in the
			// same UI call, before the new page can show its window.
			main.ieControl.Navigate("internalcommand:createWindow(\"" + url + "\",400,300,\"Hidden\",true,3)");
			created = (WindowsBrowserClientForm)main.allWindows["3"];
			Assert.False(created.Visible);
		});
		Ui.WaitFor(() => created.Visible && created.Text == "Created");
	}

	[Fact]
	public void RegisterWindowShowsTheWindowWithoutWindowsApiErrors()
	{
		WindowsBrowserClientForm form = Ui.Open("window.navigate('internalcommand:registerWindow(5)');");
		Ui.WaitFor(() => form.Visible && form.allWindows["5"] == form);
		// The half second lets any errors logged after registration reach the exception log.
		System.Threading.Thread.Sleep(500);
		Assert.DoesNotContain("Exception (14)", Ui.ExceptionLog());
		Assert.DoesNotContain("Exception (22)", Ui.ExceptionLog());
	}

	[Fact]
	public void ReloadWindowRunsClientReloadOfTheTabsPageAndLogsAPageWithout()
	{
		WindowsBrowserClientForm main = Ui.Open("window.navigate('internalcommand:registerWindow(1)');");
		WindowsBrowserClientForm child = OpenChild(main, 6);
		Ui.Command(main, "reloadWindow(6)");
		Assert.Equal("reloaded", Ui.Run(() => child.getDropInfo()));

		// Without a tab, the reload is expected to log Exception (17); main's page defines no
		// clientReload.
		Ui.Command(main, "reloadWindow()");
		Assert.Contains("Exception (17)", Ui.ExceptionLog());
	}

	[Fact]
	public void CloseWindowClosesTheTabsWindowAndTheOthersGoOn()
	{
		WindowsBrowserClientForm main = Ui.Open(Ui.Shown("Main", 1));
		Ui.WaitFor(() => main.Visible);
		WindowsBrowserClientForm child = OpenChild(main, 7);
		// The page object is kept to check that closing the child leaves main on the same page.
		object page = Ui.Run(() => main.ieControl.Document);

		Ui.Command(main, "closeWindow(7)");
		Assert.False(Ui.Run(() => main.allWindows.Contains("7") || child.Visible));
		Assert.True(Ui.Run(() => main.Visible && main.ieControl.Document == page));
		Assert.DoesNotContain("Exception (9)", Ui.ExceptionLog());
		Assert.DoesNotContain("Exception (12)", Ui.ExceptionLog());
	}

	[Fact]
	public void BrowserFillsTheWindowOnResize()
	{
		WindowsBrowserClientForm form = Ui.Open(Ui.Shown("Main", 1));
		Ui.WaitFor(() => form.Visible);
		Ui.Run(() => form.Size = new Size(700, 520));
		Assert.True(Ui.Run(() => form.ieControl.Width == form.ClientSize.Width && form.ieControl.Height >= form.ClientSize.Height));
	}
}
