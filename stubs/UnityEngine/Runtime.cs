// Stand-in for the Unity engine: time, screen, randomness, logging, the application's settings
// and data folder, PlayerPrefs, JsonUtility and the attributes the project's scripts use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace UnityEngine
{
    // Advanced by EngineLoop.Step.
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 800;
        public static int height { get; set; } = 600;
    }

    public static class Random
    {
        static readonly System.Random s_random = new System.Random();

        // 0 to 1, both included.
        public static float value
        {
            get { return s_random.Next(0, (1 << 24) + 1) / (float)(1 << 24); }
        }

        // min included, max excluded; min when max <= min.
        public static int Range(int min, int max)
        {
            return max <= min ? min : s_random.Next(min, max);
        }

        // min and max both included.
        public static float Range(float min, float max)
        {
            return min + (max - min) * value;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// The context argument is ignored and the message goes to standard output; in Unity the
        /// context links the log entry to an object in the Editor's console.
        /// </summary>
        public static void Log(object message, Object context = null)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message, Object context = null)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message, Object context = null)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("Exception: " + exception);
        }

        public static void LogWarningFormat(string format, params object[] args)
        {
            LogWarning(string.Format(format, args));
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            LogError(string.Format(format, args));
        }
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; }
        public static string identifier { get; set; } = "com.example." + (Assembly.GetEntryAssembly()?.GetName().Name ?? "game");

        // The folder of the UNITY_DATA_PATH environment variable, else one under the user's
        // local application data.
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    // Unity reads no environment variable for this path: it is fixed by the
                    // platform and the project's company and product names.
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "UnityStandIn", identifier);
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    public enum DeviceType
    {
        Unknown,
        Handheld,
        Console,
        Desktop
    }

    public static class SystemInfo
    {
        public static string deviceModel
        {
            get { return RuntimeInformation.OSArchitecture.ToString(); }
        }

        public static string deviceName
        {
            get { return Environment.MachineName; }
        }

        public static DeviceType deviceType
        {
            // Always Desktop in this stub, where Unity reports the kind of device the game
            // actually runs on.
            get { return DeviceType.Desktop; }
        }

        public static string operatingSystem
        {
            get { return RuntimeInformation.OSDescription; }
        }
    }

    // Kept as JSON in the data folder, so a later run reads what Save wrote.
    public static class PlayerPrefs
    {
        /// <summary>
        /// Unity keeps PlayerPrefs in a platform store such as the registry or a preferences file,
        /// not JSON in the data folder, and also writes them when the application quits; here only
        /// Save writes them.
        /// </summary>
        static Dictionary<string, string> s_values;
        static string s_file;

        static Dictionary<string, string> Values()
        {
            string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
            if (file != s_file)
            {
                s_file = file;
                s_values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
            }
            return s_values;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            string value;
            return Values().TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Values()[key] = value;
        }

        public static void Save()
        {
            string json = JsonSerializer.Serialize(Values());
            File.WriteAllText(s_file, json);
        }
    }

    public static class JsonUtility
    {
        // The public fields in declaration order; a null string is written as "".
        public static string ToJson(object obj)
        {
            // Only public fields are written here; Unity's JsonUtility also writes private fields
            // marked SerializeField.
            IEnumerable<string> fields = obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)
                .OrderBy(f => f.MetadataToken)
                .Select(f => JsonSerializer.Serialize(f.Name) + ":" + JsonSerializer.Serialize(f.FieldType == typeof(string) ? (f.GetValue(obj) ?? "") : f.GetValue(obj)));
            return "{" + string.Join(",", fields) + "}";
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInBuild = 4,
        DontSaveInEditor = 8,
        HideAndDontSave = HideInHierarchy | HideInInspector | DontSaveInBuild | DontSaveInEditor
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
    }
}

namespace UnityEngine.SceneManagement
{
    // The scripts name this namespace in a using directive and call nothing in it.
    public static class SceneManager
    {
    }
}
