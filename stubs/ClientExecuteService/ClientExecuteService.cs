// Stand-in for the client-execute service, a program outside WindowsBrowserClient that is not on this
// machine. ClientExecuteService.exe <port> <uploadFolder> serves on loopback what the browser client calls:
// getSessionId, system:registerBrowserClient and uploadFiles; it prints each call it serves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

class ClientExecuteService
{
	static readonly Dictionary<string, string> sessionIds = new Dictionary<string, string>();
	static readonly Dictionary<string, string> browserClientPorts = new Dictionary<string, string>();

	static void Main(string[] args)
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
		listener.Start();
		Console.WriteLine("Listening on port " + args[0]);
		while (true)
		{
			using (TcpClient client = listener.AcceptTcpClient())
			{
				StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8);
				StringBuilder request = new StringBuilder();
				char[] buffer = new char[1024];
				int count;
				while (request.ToString().IndexOf("<EOF>") == -1 && (count = reader.Read(buffer, 0, buffer.Length)) > 0)
					request.Append(buffer, 0, count);
				ILookup<string, string> par = request.ToString().Split('\n').Where(line => line.IndexOf('=') != -1)
					.ToLookup(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));
				string function = par["function"].FirstOrDefault();
				Console.WriteLine(function + ": " + string.Join(", ", par.Where(p => p.Key != "function").Select(p => p.Key + "=" + string.Join(";", p))));
				byte[] answer = Encoding.UTF8.GetBytes(Serve(function, par, args[1]));
				client.GetStream().Write(answer, 0, answer.Length);
			}
		}
	}

	static string Serve(string function, ILookup<string, string> par, string uploadFolder)
	{
		string userName = par["userName"].FirstOrDefault();
		switch (function)
		{
			case "getSessionId":
				if (!sessionIds.ContainsKey(userName))
					sessionIds[userName] = Guid.NewGuid().ToString("N");
				return "wsSessionId=" + sessionIds[userName] + "\n";
			case "system:registerBrowserClient":
				browserClientPorts[userName] = par["browserClientPort"].First();
				Console.WriteLine("Browser client of " + userName + " on port " + browserClientPorts[userName]);
				return "result=ok\n";
			case "uploadFiles":
				string[] inputFiles = par["inputFiles"].Select(file => file.Replace("$$PLUS$$", "+")).ToArray();
				foreach (string file in inputFiles)
					File.Copy(file, Path.Combine(uploadFolder, Path.GetFileName(file)), true);
				return "uploaded=" + inputFiles.Length + "\n";
			default:
				return "error=unknown function\n";
		}
	}
}
