// Stand-in for the GIPHY API: the command line. Starts the server on loopback, prints
// "listening on http://127.0.0.1:PORT/" and runs until SIGINT or SIGTERM (stdin is not read).
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace GiphyStandIn
{
	/// <summary>
	/// Any unknown or malformed option exits with 2; a signal cancels default termination and sets
	/// the event, so the server is disposed and 0 returned.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 0;
			string catalogue = Server.DefaultCatalogueDir;
			bool quiet = false;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port) && port >= 0 && port <= 65535)
				{
					i++;
				}
				else if (args[i] == "--catalogue" && i + 1 < args.Length)
				{
					catalogue = args[++i];
				}
				else if (args[i] == "--quiet")
				{
					quiet = true;
				}
				else
				{
					Console.Error.WriteLine("usage: Giphy [--port N (0 = a free port)] [--catalogue DIR] [--quiet]");
					return 2;
				}
			}

			var stop = new ManualResetEventSlim();
			Action<PosixSignalContext> onSignal = context =>
			{
				context.Cancel = true;
				stop.Set();
			};
			using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
			using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
			using (Server server = Server.Start(catalogue, port))
			{
				if (!quiet)
				{
					server.RequestLog = line => Console.Error.WriteLine(line);
				}
				Console.WriteLine("listening on http://127.0.0.1:" + server.Port + "/");
				Console.Out.Flush();
				stop.Wait();
			}
			return 0;
		}
	}
}
