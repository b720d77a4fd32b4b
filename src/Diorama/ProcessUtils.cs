using System;
using System.Collections;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Diorama
{
	public static class ProcessUtils
	{
		public enum Operation
		{
			Continue,
			Exit
		}

		/// <summary>
		/// Runs the program without a shell and waits for it. Each line it prints (standard output
		/// and error) goes to onOutputLine; an answer of Exit kills the process. Returns the exit code.
		/// </summary>
		public static int Run(string command, string arguments, Func<string, Operation> onOutputLine)
		{
			var info = new ProcessStartInfo(command, arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				RedirectStandardInput = true,
				CreateNoWindow = true
			};
			using (var process = Process.Start(info))
			{
				var gate = new object();
				DataReceivedEventHandler handler = (sender, e) => {
					if (e.Data == null || onOutputLine == null)
						return;
					lock (gate)
					{
						if (onOutputLine(e.Data) == Operation.Exit && !process.HasExited)
							process.Kill();
					}
				};
				process.OutputDataReceived += handler;
				process.ErrorDataReceived += handler;
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				process.StandardInput.Close();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// Runs the action on a worker thread; the coroutine yielding on this waits until it has
		/// finished, and gets its exception rethrown.
		/// </summary>
		public static IEnumerator RunOnBackgroundThread(Action func)
		{
			var task = Task.Run(func);
			while (!task.IsCompleted)
				yield return null;
			if (task.Exception != null)
				throw task.Exception.InnerException;
		}
	}

	/// <summary>
	/// Runs actions queued from any thread on the main thread, in its Update.
	/// </summary>
	public class Dispatcher : UnityEngine.MonoBehaviour
	{
		readonly System.Collections.Concurrent.ConcurrentQueue<Action> queue = new System.Collections.Concurrent.ConcurrentQueue<Action>();

		public void Enqueue(Action action)
		{
			queue.Enqueue(action);
		}

		void Update()
		{
			while (queue.TryDequeue(out var action))
				action();
		}
	}
}
