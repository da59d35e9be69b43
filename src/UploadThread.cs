namespace velrito.winclient.WindowsBrowserClient
{
	using System;
	using System.Collections;

	// Hands dropped or chosen files to the client-execute service, then lets the page show them.
	public class UploadThread
	{
		private Hashtable par;
		private WindowsBrowserClientForm form;

		public UploadThread(Hashtable par, WindowsBrowserClientForm form)
		{
			this.par = par;
			this.form = form;
		}

		public void ThreadProc()
		{
			try
			{
				form.getClientExecuteUtils();
				Hashtable ret = form.clientExecuteUtils.callClientExecuteFunction(par, "uploadFiles");
				WindowsBrowserClientForm.log("uploaded: " + ret["uploaded"]);
				form.reloadWindow();
			}
			catch (Exception ex)
			{
				WindowsBrowserClientForm.logException("Exception (29): ", ex);
			}
		}
	}
}
