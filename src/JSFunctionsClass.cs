/*
 * Exposes the form's methods to page scripts as window.external, so a page can set drop info, get
 * or set the window handle, navigate and start the close timer; the class holds no state but the
 * form.
 */
namespace velrito.winclient.WindowsBrowserClient
{
	using System.Runtime.InteropServices;

	// window.external of the pages: each call is passed on to the form.
	[ComVisible(true)]
	public class JSFunctionsClass
	{
		private WindowsBrowserClientForm form;

		public JSFunctionsClass(WindowsBrowserClientForm form)
		{
			this.form = form;
		}

		public void setDropInfo(string dropInfo)
		{
			form.setDropInfo(dropInfo);
		}

		public void setWindowHandle(object windowHandle)
		{
			form.setWindowHandle(windowHandle);
		}

		public object getWindowHandle()
		{
			return form.getWindowHandle();
		}

		public void navigate(string url)
		{
			form.navigate(url);
		}

		public void startCloseTimer()
		{
			form.startCloseTimer();
		}
	}
}
