// Stand-in for B83.Win32.UnityDragAndDropHook: while installed, each `drop FILE...` of the input script raises OnDroppedFiles.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace B83.Win32
{
	/// <summary>A point in window coordinates (origin top left), as Win32 gives it.</summary>
	public struct POINT
	{
		public int x;
		public int y;

		public POINT(int x, int y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public delegate void DroppedFilesEvent(List<string> aPathNames, POINT aDropPoint);

	public class UnityDragAndDropHook
	{
		static readonly List<UnityDragAndDropHook> installed = new List<UnityDragAndDropHook>();

		public event DroppedFilesEvent OnDroppedFiles;

		static UnityDragAndDropHook()
		{
			Host.PreUpdate += Poll;
			Host.Resetting += installed.Clear;
		}

		public void InstallHook()
		{
			if (!installed.Contains(this))
				installed.Add(this);
		}

		public void UninstallHook()
		{
			installed.Remove(this);
		}

		/// <summary>Delivers the queued drops to the installed hooks, at the mouse position.</summary>
		static void Poll()
		{
			string line;
			while (installed.Count > 0 && (line = Host.TakeQueued("drop")) != null)
			{
				var files = new List<string>(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
				var mouse = Input.mousePosition;
				var point = new POINT((int)mouse.x, Screen.height - (int)mouse.y);
				foreach (var hook in installed.ToArray())
					hook.OnDroppedFiles?.Invoke(new List<string>(files), point);
			}
		}
	}
}
