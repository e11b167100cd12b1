// Stand-in for the game's own API that src/ calls, not the game: the add-on attribute, the
// scene flags, the bodies, the config database and config files, the toolbar, input locks.
// The host (example/) sets the world up through the members marked as the host's.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { Flight, TrackingStation }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class KSPUtil
{
    // The game's folder, which holds GameData/; set by the host.
    public static string ApplicationRootPath = "";
}

public static class HighLogic
{
    public static bool LoadedSceneIsFlight;
}

public static class MapView
{
    public static bool MapIsEnabled;
}

public static class ScaledSpace
{
    // Metres per scaled-space unit.
    public static float ScaleFactor = 1;
}

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.x * s, a.y * s, a.z * s);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static explicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

public class CelestialBody : MonoBehaviour
{
    public string bodyName;
    // In metres.
    public double Radius;
    public Vector3d position;
    public GameObject scaledBody;
}

public sealed class Planetarium
{
    public static Planetarium fetch;
    public CelestialBody Sun;
}

public static class FlightGlobals
{
    // The host's bodies.
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();

    public static CelestialBody GetBodyByName(string name) => Bodies.FirstOrDefault(b => b.bodyName == name);
}

public sealed class GameDatabase
{
    public static GameDatabase Instance { get; } = new GameDatabase();

    static string Root => Path.Combine(KSPUtil.ApplicationRootPath, "GameData");

    // The top-level nodes of that name in every .cfg file under GameData, PluginData left out.
    public ConfigNode[] GetConfigNodes(string name)
    {
        // Each call reads the files afresh, whereas the game's database returns the nodes it
        // loaded once at startup.
        if (!Directory.Exists(Root)) return new ConfigNode[0];
        return Directory.GetFiles(Root, "*.cfg", SearchOption.AllDirectories)
            .Where(f => !f.Substring(Root.Length).Split('/', '\\').Contains("PluginData"))
            .OrderBy(f => f, StringComparer.Ordinal)
            .SelectMany(f => ConfigNode.Load(f)?.GetNodes(name) ?? new ConfigNode[0])
            .ToArray();
    }

    /// <summary>
    /// The texture is found only as a .png, asNormalMap is ignored, and the result is an empty
    /// texture named by the url; the game returns the texture it loaded, from other formats such as
    /// .dds as well.
    /// </summary>
    public Texture2D GetTexture(string url, bool asNormalMap) =>
        File.Exists(Path.Combine(Root, url + ".png")) ? new Texture2D { name = url } : null;
}

// The config format: a name line, braces on their own lines, key = value, // comments.
public class ConfigNode
{
    public sealed class Value
    {
        public string name, value;
        public Value(string name, string value) { this.name = name; this.value = value; }
    }

    public string name;
    public readonly List<Value> values = new List<Value>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    public string GetValue(string key) => values.FirstOrDefault(v => v.name == key)?.value;
    public ConfigNode GetNode(string nodeName) => nodes.FirstOrDefault(n => n.name == nodeName);
    public ConfigNode[] GetNodes(string nodeName) => nodes.Where(n => n.name == nodeName).ToArray();
    public void AddValue(string key, string value) => values.Add(new Value(key, value));

    public ConfigNode AddNode(string nodeName)
    {
        var node = new ConfigNode(nodeName);
        nodes.Add(node);
        return node;
    }

    // A root node holding the file's top-level values and nodes; null when it can't be read.
    public static ConfigNode Load(string path)
    {
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return null; }
        var root = new ConfigNode("root");
        var open = new Stack<ConfigNode>();
        open.Push(root);
        string nextName = "";
        foreach (var raw in lines)
        {
            var comment = raw.IndexOf("//", StringComparison.Ordinal);
            var line = (comment >= 0 ? raw.Substring(0, comment) : raw).Trim();
            var eq = line.IndexOf('=');
            if (line == "{") open.Push(open.Peek().AddNode(nextName));
            else if (line == "}" && open.Count > 1) open.Pop();
            else if (eq >= 0) open.Peek().AddValue(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
            else if (line.Length > 0) nextName = line;
        }
        return root;
    }

    // Writes this node's values and nodes in the format Load reads.
    public void Save(string path)
    {
        var text = new StringBuilder();
        Write(text, "");
        File.WriteAllText(path, text.ToString());
    }

    void Write(StringBuilder text, string indent)
    {
        foreach (var v in values) text.Append(indent).Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (var n in nodes)
        {
            text.Append(indent).Append(n.name).Append("\n").Append(indent).Append("{\n");
            n.Write(text, indent + "\t");
            text.Append(indent).Append("}\n");
        }
    }
}

public static class GameEvents
{
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
}

public sealed class EventVoid
{
    readonly List<Action> handlers = new List<Action>();
    public void Add(Action handler) => handlers.Add(handler);
    public void Remove(Action handler) => handlers.Remove(handler);

    // The host's: the event happens.
    public void Fire()
    {
        foreach (var h in handlers.ToList()) h();
    }
}

public enum ControlTypes : ulong { None = 0, ALLBUTCAMERAS = ulong.MaxValue }

public static class InputLockManager
{
    // The locks held, by id.
    public static readonly Dictionary<string, ControlTypes> Locks = new Dictionary<string, ControlTypes>();
    /// <summary>
    /// The lock is only recorded here; nothing blocks input as the game's locks do.
    /// </summary>
    public static void SetControlLock(ControlTypes locks, string lockId) => Locks[lockId] = locks;
    public static void RemoveControlLock(string lockId) => Locks.Remove(lockId);
}

namespace KSP.UI.Screens
{
    public sealed class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { FLIGHT = 1, MAPVIEW = 2, TRACKSTATION = 4 }

        // Set by the host when the toolbar is up; null while it isn't.
        public static ApplicationLauncher Instance;
        public static bool Ready => Instance != null;
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        /// <summary>
        /// Only onTrue and onFalse are kept. The hover, enable and disable callbacks, the scenes
        /// and the texture are all ignored, whereas the game uses them to show and drive the
        /// button.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Action onTrue, Action onFalse, Action onHover,
            Action onHoverOut, Action onEnable, Action onDisable, AppScenes visibleInScenes, Texture texture)
        {
            var button = new ApplicationLauncherButton(onTrue, onFalse);
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) => Buttons.Remove(button);
    }

    public sealed class ApplicationLauncherButton
    {
        readonly Action onTrue, onFalse;
        public bool IsOn { get; private set; }

        internal ApplicationLauncherButton(Action onTrue, Action onFalse)
        {
            this.onTrue = onTrue;
            this.onFalse = onFalse;
        }

        public void SetTrue(bool makeCall) { IsOn = true; if (makeCall) onTrue?.Invoke(); }
        public void SetFalse(bool makeCall) { IsOn = false; if (makeCall) onFalse?.Invoke(); }

        // The host's: the player clicks the button.
        public void Click()
        {
            if (IsOn) SetFalse(true);
            else SetTrue(true);
        }
    }
}
