/*
 * Gives the program's folder and the user name, and calls the client-execute service over TCP,
 * taking the host and port from the app settings. A call sends the function and its parameters as
 * key=value lines in one write, then parses the answer lines into a Hashtable.
 */
namespace velrito.winclient.ClientExecuteUtils
{
	using System;
	using System.Collections;
	using System.Configuration;
	using System.IO;
	using System.Net.Sockets;
	using System.Text;

	public class ClientExecuteUtilsClass
	{
		public static string getAppPath()
		{
			// Trailing separators are trimmed, e.g. C:\app\ gives C:\app.
			return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
		}

		public static string getUserName()
		{
			return Environment.UserName;
		}

		// Calls a function of the client-execute service: lines key=value, ended by <EOF>; the answer
		// is read as key=value lines until the service closes the connection.
		public Hashtable callClientExecuteFunction(Hashtable par, string function)
		{
			StringBuilder request = new StringBuilder("function=" + function + "\n");
			foreach (DictionaryEntry entry in par)
			{
				// A string[] value sends one line per element under the same key; any other value
				// is sent as its string, and null is sent as an empty value.
				string[] values = entry.Value as string[];
				if (values == null)
					values = new string[] { "" + entry.Value };
				foreach (string value in values)
					request.Append(entry.Key + "=" + value + "\n");
			}
			request.Append("<EOF>");

			Hashtable ret = new Hashtable();
			string host = ConfigurationManager.AppSettings["clientExecuteHost"];
			int port = int.Parse(ConfigurationManager.AppSettings["clientExecutePort"]);
			using (TcpClient client = new TcpClient(host, port))
			{
				Byte[] bufBytes = Encoding.UTF8.GetBytes(request.ToString());
				client.GetStream().Write(bufBytes, 0, bufBytes.Length);
				StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					int pos = line.IndexOf("=");
					if (pos != -1)
						ret[line.Substring(0, pos)] = line.Substring(pos + 1);
				}
			}
			return ret;
		}
	}
}
