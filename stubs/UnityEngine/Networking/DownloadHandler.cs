// Stand-in for the Unity engine: the download handlers (buffer, script with its callbacks), fed on the main thread.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
	public class DownloadHandler : IDisposable
	{
		public bool isDone { get; internal set; }

		public byte[] data
		{
			get { return GetData(); }
		}

		protected virtual byte[] GetData()
		{
			return null;
		}

		/// <summary>Called with each piece of the body as it arrives; false aborts the request.</summary>
		protected virtual bool ReceiveData(byte[] data, int dataLength)
		{
			return true;
		}

		/// <summary>Called once the whole body has arrived.</summary>
		protected virtual void CompleteContent()
		{
		}

		/// <summary>A preallocated buffer the pieces are copied into before ReceiveData, or null.</summary>
		internal virtual byte[] Buffer
		{
			get { return null; }
		}

		internal bool Receive(byte[] chunk, int length)
		{
			return ReceiveData(chunk, length);
		}

		internal void Complete()
		{
			CompleteContent();
			isDone = true;
		}

		public virtual void Dispose()
		{
		}
	}

	/// <summary>Keeps the whole body in memory; UnityWebRequest.Get's handler.</summary>
	public sealed class DownloadHandlerBuffer : DownloadHandler
	{
		readonly MemoryStream stream = new MemoryStream();

		protected override bool ReceiveData(byte[] data, int dataLength)
		{
			stream.Write(data, 0, dataLength);
			return true;
		}

		protected override byte[] GetData()
		{
			return stream.ToArray();
		}
	}

	/// <summary>A handler for scripts to derive from: ReceiveData gets the body piece by piece, in the preallocated buffer if one is given.</summary>
	public class DownloadHandlerScript : DownloadHandler
	{
		readonly byte[] preallocated;

		public DownloadHandlerScript(byte[] preallocatedBuffer)
		{
			if (preallocatedBuffer == null || preallocatedBuffer.Length < 1)
				throw new ArgumentException("Cannot create preallocated download handler, buffer is null or of zero length");
			preallocated = preallocatedBuffer;
		}

		internal override byte[] Buffer
		{
			get { return preallocated; }
		}
	}
}
