// Stand-in for Kerbal Space Program, which can't be had here: only the types and members the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Starting a second scene on every load is the only effect of once here. In KSP, once set to true
/// creates the addon only the first time its scene loads, but this stub ignores the argument.
/// </summary>
public enum GameScenes { SPACECENTER, TRACKSTATION, FLIGHT }

public enum ScreenMessageStyle { UPPER_LEFT }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        SpaceCentre = GameScenes.SPACECENTER,
        TrackingStation = GameScenes.TRACKSTATION,
        Flight = GameScenes.FLIGHT
    }

    public readonly Startup startup;

    public KSPAddon(Startup startup, bool once) => this.startup = startup;
}

public class Game
{
    public string Title;
}

public static class HighLogic
{
    public static Game CurrentGame;
    public static GameScenes LoadedScene;
    private static readonly List<MonoBehaviour> addons = new List<MonoBehaviour>();

    // As the game does: the current scene's addons go, then each addon of the new scene starts.
    public static void LoadScene(GameScenes scene)
    {
        addons.ForEach(addon => addon.Destroy());
        addons.Clear();
        LoadedScene = scene;
        foreach (Type type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(assembly => assembly.GetTypes()))
            if ((GameScenes?)type.GetCustomAttribute<KSPAddon>()?.startup == scene)
                addons.Add((MonoBehaviour)new GameObject(type.Name).AddComponent(type));
    }
}

public static class KSPUtil
{
    /// <summary>
    /// Here the root is the current directory, whereas KSP gives the game's install folder.
    /// </summary>
    public static string ApplicationRootPath = Directory.GetCurrentDirectory() + "/";
}

public static class Planetarium
{
    public static double UT;

    public static double GetUniversalTime() => UT;
}

public class CelestialBody : MonoBehaviour
{
    public GameObject scaledBody;
    public bool atmosphere;
    public double atmosphereTemperatureSeaLevel;
}

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
}

public static class MapView
{
    public static bool MapIsEnabled;

    public static void ExitMapView() => MapIsEnabled = false;
}

public static class ScreenMessages
{
    /// <summary>
    /// This stub prints the message with its style and duration to the console, unlike KSP, which
    /// shows it on screen for that long.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style) =>
        Console.WriteLine("[" + style + ", " + duration + " s] " + message);
}

// KSP's text format: "name = value" lines, and a node as its name, then "{", its content and "}".
public class ConfigNode
{
    private string name;
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode AddNode(string name)
    {
        ConfigNode node = new ConfigNode { name = name };
        nodes.Add(node);
        return node;
    }

    public void AddValue(string name, string value) => values.Add(new KeyValuePair<string, string>(name, value));

    public bool HasNode(string name) => GetNode(name) != null;

    public ConfigNode GetNode(string name) => nodes.Find(node => node.name == name);

    public bool HasValue(string name) => GetValue(name) != null;

    public string GetValue(string name) => values.Find(value => value.Key == name).Value;

    public void Save(string path) => File.WriteAllLines(path, Lines(""));

    public static ConfigNode Load(string path)
    {
        string[] lines = File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line != "").ToArray();
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(new ConfigNode());
        for (int i = 0; i < lines.Length; i++)
        {
            int equals = lines[i].IndexOf('=');
            if (lines[i] == "}" && open.Count > 1) open.Pop();
            else if (equals > 0) open.Peek().AddValue(lines[i][..equals].Trim(), lines[i][(equals + 1)..].Trim());
            else if (i + 1 < lines.Length && lines[i + 1] == "{") open.Push(open.Peek().AddNode(lines[i++]));
            else return null;
        }
        return open.Count == 1 ? open.Peek() : null;
    }

    private IEnumerable<string> Lines(string indent)
    {
        foreach (KeyValuePair<string, string> value in values) yield return indent + value.Key + " = " + value.Value;
        foreach (ConfigNode node in nodes)
        {
            yield return indent + node.name;
            yield return indent + "{";
            foreach (string line in node.Lines(indent + "\t")) yield return line;
            yield return indent + "}";
        }
    }
}
