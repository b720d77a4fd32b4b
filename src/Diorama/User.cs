/*
 * Returns a persistent user ID, cached after the first call, that is read from a userid file in
 * the persistent data path or newly generated and written there.
 */
using System.IO;
using UnityEngine;

namespace Diorama
{
	public static class User
	{
		private static string _id;
		internal static string GetID()
		{
			if (!string.IsNullOrEmpty(_id))
				return _id;

			var userIDPath = Path.Combine(Application.persistentDataPath, "userid");
			if (File.Exists(userIDPath))
			{
				var id = File.ReadAllText(userIDPath).Trim();
				// IDs of 64 or more characters are logged and replaced, and an empty file also
				// leads to a new ID.
				if (id.Length < 64)
					_id = id;
				else
				{
					var str = "invalid formatted user id: '" + id.Substring(0, Mathf.Min(id.Length, 1000)) + "'";
					Debug.LogError(str);
					Analytics.ErrorHappened(str);
				}
			}

			if (string.IsNullOrEmpty(_id))
			{
				_id = GUIDUtils.New();
				File.WriteAllText(userIDPath, _id);
			}

			return _id;
		}
	}
}
