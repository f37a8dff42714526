// A stand-in for the Unity engine: Debug, Application, PlayerPrefs, the screen and cursor, settings,
// Resources, attributes and SceneManager.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);

        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Application
    {
        internal static bool m_QuitRequested;
        internal static bool m_QuitHandled;

        public static int targetFrameRate = -1;

        public static bool isEditor => false;

        public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');

        /// <summary>The environment variable PERSISTENT_DATA_PATH, else a folder under $HOME; created on use.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "DefaultCompany", "Game");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>Ends EngineLoop.Run after this frame; OnApplicationQuit is called on every behaviour.</summary>
        public static void Quit() => m_QuitRequested = true;
    }

    /// <summary>
    /// Values are kept in a tab-separated text file under persistentDataPath, not where Unity keeps
    /// them (for example the registry on Windows).
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static string loadedFrom;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        // Lines of "type key value", tab separated, with \t, \n and \\ escaped.
        static Dictionary<string, object> Values
        {
            get
            {
                string path = FilePath;
                if (values != null && loadedFrom == path)
                    return values;
                values = new Dictionary<string, object>();
                loadedFrom = path;
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string[] parts = line.Split('\t');
                        if (parts.Length != 3)
                            continue;
                        string key = Unescape(parts[1]), value = Unescape(parts[2]);
                        switch (parts[0])
                        {
                            case "i":
                                values[key] = int.Parse(value, CultureInfo.InvariantCulture);
                                break;
                            case "f":
                                values[key] = float.Parse(value, CultureInfo.InvariantCulture);
                                break;
                            default:
                                values[key] = value;
                                break;
                        }
                    }
                return values;
            }
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
                }
                else
                    sb.Append(s[i]);
            }
            return sb.ToString();
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;

        public static void SetInt(string key, int value) => Values[key] = value;

        public static void SetFloat(string key, float value) => Values[key] = value;

        public static void SetString(string key, string value) => Values[key] = value;

        public static void Save()
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, object> pair in Values)
            {
                string type = pair.Value is int ? "i" : pair.Value is float ? "f" : "s";
                string value = pair.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                sb.Append(type).Append('\t').Append(Escape(pair.Key)).Append('\t').Append(Escape(value)).Append('\n');
            }
            File.WriteAllText(loadedFrom, sb.ToString());
        }

        internal static void SaveIfLoaded()
        {
            if (values != null)
                Save();
        }

        // Forgets unsaved values; the next use reads the file again.
        internal static void Unload() => values = null;
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public int refreshRate;

        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    public static class Screen
    {
        static Resolution current = new Resolution { width = 1920, height = 1080, refreshRate = 60 };

        public static bool fullScreen = true;

        public static int width => current.width;

        public static int height => current.height;

        public static Resolution currentResolution => current;

        /// <summary>
        /// This stub always returns these two fixed entries, unlike Unity, which lists the modes
        /// the display supports; SetResolution changes width and height but never this list.
        /// </summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 }
        };

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            current.width = width;
            current.height = height;
            fullScreen = fullscreen;
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState;
    }

    public static class QualitySettings
    {
        public static int antiAliasing;
    }

    public static class RenderSettings
    {
        public static Color fogColor = new Color(0.5f, 0.5f, 0.5f);
        public static float fogStartDistance;
        public static float fogEndDistance = 300;
    }

    public static class ScreenCapture
    {
        // The console has no picture to capture.
        public static void CaptureScreenshot(string filename) => Debug.Log("Screenshot (nothing drawn): " + filename);
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        internal static void Register(GameObject prefab) => assets[prefab.m_Name] = prefab;

        /// <summary>The prefab asset (GameObject.CreatePrefab) named like the path's last part, or null.</summary>
        public static Object Load(string path)
        {
            // Folders in the path are dropped and only the last name is looked up, unlike Unity,
            // which loads by the path under a Resources folder. Two prefabs with one name replace
            // each other in Register.
            string name = path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            return assets.TryGetValue(name, out Object asset) && asset ? asset : null;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type m_Type0, m_Type1, m_Type2;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
            m_Type2 = requiredComponent3;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class SpaceAttribute : Attribute
    {
        public readonly float height;

        public SpaceAttribute()
        {
            height = 8;
        }

        public SpaceAttribute(float height)
        {
            this.height = height;
        }
    }

    public static class GUI
    {
        // Nothing is drawn, so no button is ever clicked.
        public static bool Button(Rect position, string text) => false;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public static class SceneManager
    {
        /// <summary>At the end of this frame every scene object is destroyed and EngineLoop.BuildScene
        /// builds the scene again (there is one scene).</summary>
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Scene.m_LoadRequested = true;

        /// <summary>
        /// The scene name or index and the mode are all ignored in this stub. In Unity, a name or
        /// index picks which scene to load, and Additive keeps the scenes already loaded.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Scene.m_LoadRequested = true;
    }
}
