/*
 * Runs the updater's HTTP loop, tracing to the console. The first argument and the optional third
 * go to Server, and the optional second is the listen URL, which defaults to localhost:8080.
 */
using ALBELOR.Net;
using System.Diagnostics;

namespace ALBELOR.Updater
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			Trace.Listeners.Add(new ConsoleTraceListener());
			Server server = new Server(args[0], args.Length > 2 ? args[2] : null);
			HttpServer.Run(args.Length > 1 ? args[1] : "http://localhost:8080/", server.HandleRequest);
		}
	}
}
