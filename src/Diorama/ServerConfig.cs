/*
 * Holds AWS and performance settings parsed with JsonUtility from server_config.json in the
 * streaming assets folder. Instance loads the file on first access and caches it. If reading
 * throws, nothing is cached and the next access tries again.
 */
using System;
using System.IO;
using UnityEngine;

namespace Diorama
{
	[Serializable]
	public class ServerConfig
	{
		[Serializable]
		public class Endpoints
		{
			public string signed_upload_url;
		}

		[Serializable]
		public class AWSConfig
		{
			public string region;
			public string bucket_name;
			public string web_bucket_name;
			public string identity_pool_id;

			public Endpoints endpoints;
		}

		[Serializable]
		public class Performance
		{
			public bool compress_textures;
			public bool use_high_quality_compression;
		}

		public AWSConfig aws;
		public Performance performance;
		// DO NOT LOAD MORE THINGS INTO THIS AUTOMATICALLY!

		static ServerConfig _instance;

		static ServerConfig Load()
		{
			_instance = JsonUtility.FromJson<ServerConfig>(File.ReadAllText(Path.Combine(Startup.streamingAssetsPath, "server_config.json")));
			return _instance;
		}

		public static ServerConfig Instance {
			get {
				if (_instance == null) { Load(); }
				return _instance;
			}
		}
	}
}
