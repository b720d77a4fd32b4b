/*
 * Holds the user settings as a lazily loaded singleton, stored as JSON in the device app's
 * persistent data folder. The first read of Instance loads the file, or falls back to the field
 * defaults when no file exists. Callers change fields on Instance and then call Save to write them
 * back.
 */
using System.IO;
using UnityEngine;

namespace Diorama
{
    [System.Serializable]
    public class Prefs
    {
        static Prefs _instance;

        internal static Prefs Instance
        {
            get
            {
                if (_instance == null)
                {
                    LoadFromDisk();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Flags are stored as ints where nonzero means on. These initializers are the defaults for
        /// a new Prefs, and also for any keys missing from the JSON, since JsonUtility only
        /// overwrites the fields it finds.
        /// </summary>
        public int remove_mesh_edges = 1;
        public int video_duration_secs = 10;
        public int low_quality_graphics = 0;

        static string prefsPath()
        {
            return Path.Combine(Startup.persistentDataPathOfDeviceApp(), "prefs.json");
        }

        internal static void LoadFromDisk()
        {
            var filePath = prefsPath();
            if (File.Exists(filePath))
            {
                var json = File.ReadAllText(filePath);
                _instance = JsonUtility.FromJson<Prefs>(json);
            }
            else
            {
                // fill with default values
                _instance = new Prefs();
            }
        }

        internal void Save()
        {
            var filePath = prefsPath();
            var directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonUtility.ToJson(_instance);
            File.WriteAllText(filePath, json);
        }
    }
}
