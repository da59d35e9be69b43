/*
 * Checks that files reach the upload folder through the client-execute service, whether they are
 * dropped on a form or chosen in its file dialog. The page's getDropInfo supplies the docId and
 * folder values that the uploadFiles call must carry, and the test then compares each copied file
 * with its source.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using velrito.winclient.WindowsBrowserClient;
using Xunit;

[Collection("jobs")]
public class UploadTests
{
	const string Page = "function getDropInfo() { window.external.setDropInfo('docId=7,folder=inbox'); }" +
		"function clientReload() { window.external.setDropInfo('reloaded'); }";
	readonly Service service;
	readonly string[] files;

	public UploadTests(Service service)
	{
		this.service = service;
		string folder = Directory.CreateDirectory(Path.Combine(Ui.Folder, System.Guid.NewGuid().ToString("N"))).FullName;
		// The name b+c.txt checks that a plus sign survives the upload; the service turns $$PLUS$$
		// back into +.
		files = new[] { Path.Combine(folder, "a.txt"), Path.Combine(folder, "b+c.txt") };
		foreach (string file in files)
			File.WriteAllText(file, file);
	}

	static WindowsBrowserClientForm Open()
	{
		WindowsBrowserClientForm form = Ui.Open(Page + "window.navigate('internalcommand:registerWindow(1)');");
		Ui.WaitFor(() => form.Visible);
		return form;
	}

	static void Drop(Form form, IDataObject data)
	{
		// Calls the protected OnDragEnter and then OnDragDrop by reflection, in the order a real
		// drop raises them.
		DragEventArgs e = new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy);
		foreach (string handler in new[] { "OnDragEnter", "OnDragDrop" })
			typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { e });
	}

	void AssertUploaded(WindowsBrowserClientForm form, int seen)
	{
		// The page's clientReload sets the drop info to 'reloaded', so this waits until the form
		// has reloaded after the upload.
		Ui.WaitFor(() => form.getDropInfo() == "reloaded");
		string call = service.WaitForLine("uploadFiles:", seen);
		Assert.Contains("docId=7", call);
		Assert.Contains("folder=inbox", call);
		foreach (string file in files)
			Assert.Equal(file, File.ReadAllText(Path.Combine(service.UploadFolder, Path.GetFileName(file))));
	}

	[Fact]
	public void DroppedFilesAreUploadedAndTextIsNot()
	{
		WindowsBrowserClientForm form = Open();
		int seen = service.Count("uploadFiles:");
		Ui.Run(() => Drop(form, new DataObject(DataFormats.FileDrop, files)));
		AssertUploaded(form, seen);

		Ui.Run(() => Drop(form, new DataObject(DataFormats.Text, "some text")));
		// Nothing signals that a text drop was ignored, so the test waits one second and checks
		// that no further uploadFiles call arrived.
		System.Threading.Thread.Sleep(1000);
		Assert.Equal(seen + 1, service.Count("uploadFiles:"));
	}

	[Fact]
	public void AppendAttachmentUploadsTheChosenFiles()
	{
		WindowsBrowserClientForm form = Open();
		int seen = service.Count("uploadFiles:");
		Ui.Run(() =>
		{
			// The file dialog is modal: a timer on the same thread chooses the files in it, once it has
			// shown the small folder of the files (Mono's dialog can hang when closed while it reads one).
			OpenFileDialog chooser = (OpenFileDialog)typeof(WindowsBrowserClientForm).GetField("openFileDialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
			chooser.InitialDirectory = Path.GetDirectoryName(files[0]);
			Form dialog = null;
			Timer timer = new Timer { Interval = 500 };
			timer.Tick += (sender, e) =>
			{
				// The first tick after the dialog opens only finds it; the next tick fills in the
				// names, which gives the dialog time to read the folder.
				if (dialog == null)
				{
					dialog = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Text == "Open");
					return;
				}
				timer.Stop();
				// Several files go into the editable combo box as quoted paths separated by
				// spaces.
				dialog.Controls.OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = "\"" + string.Join("\" \"", files) + "\"";
				dialog.Controls.OfType<Button>().First(button => button.Text == "Open").PerformClick();
			};
			timer.Start();
			Ui.Command(form, "appendAttachment()");
		});
		AssertUploaded(form, seen);
	}
}
