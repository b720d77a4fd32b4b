// Stand-in for the Unity engine: UnityWebRequestTexture and DownloadHandlerTexture (the body decoded with Texture2D.LoadImage).
using System.IO;

namespace UnityEngine.Networking
{
	public static class UnityWebRequestTexture
	{
		public static UnityWebRequest GetTexture(string uri)
		{
			return GetTexture(uri, false);
		}

		public static UnityWebRequest GetTexture(string uri, bool nonReadable)
		{
			return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerTexture(!nonReadable) };
		}
	}

	public sealed class DownloadHandlerTexture : DownloadHandler
	{
		readonly MemoryStream stream = new MemoryStream();
		readonly bool readable;
		Texture2D m_Texture;

		public DownloadHandlerTexture(bool readable)
		{
			this.readable = readable;
		}

		/// <summary>The downloaded image, decoded once the body is complete; null before or when nothing arrived.</summary>
		public Texture2D texture
		{
			get
			{
				if (m_Texture == null && isDone && stream.Length > 0)
				{
					m_Texture = new Texture2D(2, 2);
					m_Texture.LoadImage(stream.ToArray(), !readable);
				}
				return m_Texture;
			}
		}

		public static Texture2D GetContent(UnityWebRequest www)
		{
			return ((DownloadHandlerTexture)www.downloadHandler).texture;
		}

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
}
