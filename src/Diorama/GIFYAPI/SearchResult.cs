namespace Diorama.GIFYAPI
{
	/// <summary>
	/// The GIPHY API's answers as GIFYSearch reads them with JsonUtility: only the fields the program uses.
	/// </summary>
	[System.Serializable]
	public class SearchResult
	{
		public GIFObject[] data;
		public Pagination pagination;
	}

	[System.Serializable]
	public class Pagination
	{
		public int total_count;
	}

	[System.Serializable]
	public struct ImageURLs
	{
		public ImageInfo original;
		public ImageInfo fixed_height_still;
	}

	[System.Serializable]
	public struct ImageInfo
	{
		public string url;
		public string webp;
		public int webp_size;
		public int width;
		public int height;
	}

	[System.Serializable]
	public struct User
	{
		public string username;
	}
}
