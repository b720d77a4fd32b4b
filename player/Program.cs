// The start: runs the program's scenes in the engine stand-in's frame loop, driven by the input
// script given with --input FILE or on standard input (with neither, in real time until it quits).
using System;
using System.IO;
using UnityEngine;

namespace Player
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			string input = null;
			for (int i = 0; i < args.Length - 1; i++)
				if (args[i] == "--input")
					input = args[i + 1];
			Host.RegisterScene("Empty", () => { });
			Host.LoadSceneNow("Empty");
			TextReader script = input != null ? File.OpenText(input) : Console.IsInputRedirected ? Console.In : null;
			Host.Run(script);
			return 0;
		}
	}
}
