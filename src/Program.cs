using ALBELOR.Net;
using System;
using System.Diagnostics;

namespace ALBELOR.Updater
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.WriteLine("usage: <base folder> [listen url, default http://localhost:8080/] [handler prefix]");
				return;
			}
			Trace.Listeners.Add(new ConsoleTraceListener());
			Server server = new Server(args[0], args.Length > 2 ? args[2] : null);
			new HttpServer(args.Length > 1 ? args[1] : "http://localhost:8080/", server.HandleRequest).Run();
		}
	}
}
