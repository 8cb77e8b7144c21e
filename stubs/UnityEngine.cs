// Stand-in for the Unity engine (namespace UnityEngine), not the engine: only the members that the
// scripts call, plus what the start needs to play the host's part (SendMessage, StepCoroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>The engine frees the object's native memory here; the stand-in holds none.</summary>
        public static void Destroy(Object obj)
        {
        }
    }

    public class MonoBehaviour : Object
    {
        private readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        private readonly List<IEnumerator> started = new List<IEnumerator>();

        /// <summary>Runs the coroutine to its first yield; StepCoroutines goes on with it from the next frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (Run(routine)) started.Add(routine);
        }

        /// <summary>Steps every running coroutine once; the host calls this once a frame.</summary>
        public void StepCoroutines()
        {
            foreach (IEnumerator routine in coroutines.ToArray())
            {
                if (!Run(routine)) coroutines.Remove(routine);
            }
            coroutines.AddRange(started);
            started.Clear();
        }

        /// <summary>Calls the script's method of that name, private ones too, if it has one.</summary>
        public void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null) Logged(() => method.Invoke(this, null));
        }

        private static bool Run(IEnumerator routine)
        {
            bool more = false;
            Logged(() => more = routine.MoveNext());
            return more;
        }

        /// <summary>As the engine does, an exception from a script is logged and the loop goes on.</summary>
        private static void Logged(Action call)
        {
            try { call(); }
            catch (Exception e) { Debug.Log(e is TargetInvocationException ? e.InnerException : e); }
        }
    }

    public static class Time
    {
        /// <summary>Inside FixedUpdate the engine gives the fixed step, which the start runs at.</summary>
        public static float deltaTime = 0.02f;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    /// <summary>Kept in the file PlayerPrefs.txt in the working directory, one key=value a line.</summary>
    public static class PlayerPrefs
    {
        private const string path = "PlayerPrefs.txt";

        private static Dictionary<string, string> Load()
        {
            return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1])
                                     : new Dictionary<string, string>();
        }

        public static bool HasKey(string key)
        {
            return Load().ContainsKey(key);
        }

        public static int GetInt(string key)
        {
            string value;
            return Load().TryGetValue(key, out value) ? int.Parse(value) : 0;
        }

        public static void SetInt(string key, int value)
        {
            Dictionary<string, string> prefs = Load();
            prefs[key] = value.ToString();
            File.WriteAllLines(path, prefs.Select(p => p.Key + "=" + p.Value));
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public string ToString(string format)
        {
            return "(" + x.ToString(format) + ", " + y.ToString(format) + ", " + z.ToString(format) + ")";
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }
    }

    public enum TextureFormat { RGB24, RGBA32 }

    /// <summary>Holds its pixels on the CPU, row 0 at the bottom as in the engine.</summary>
    public class Texture2D : Object
    {
        public readonly int width, height;
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public Color[] GetPixels()
        {
            return (Color[])pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            colors.CopyTo(pixels, 0);
        }

        /// <summary>RGBA32 bytes, row 0 first.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color(data[4 * i] / 255f, data[4 * i + 1] / 255f, data[4 * i + 2] / 255f, data[4 * i + 3] / 255f);
            }
        }

        /// <summary>The engine uploads the pixels to the GPU here; there is none.</summary>
        public void Apply(bool updateMipmaps = true)
        {
        }
    }
}
