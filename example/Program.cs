// Plays the game's part for the mod: a save, the bodies, a scene and the clock.
// dotnet run --project example -- <save title> <SPACECENTER|TRACKSTATION|FLIGHT> <from UT> <to UT>
using System;
using System.Reflection;
using UnityEngine;

// Loads the mod so the assembly scan in HighLogic.LoadScene finds its KSPAddon types. Nothing else
// here references the assembly, so without this line no addon would start.
Assembly.Load("AetherisSupernova");
HighLogic.CurrentGame = new Game { Title = args[0] };
Program.BuildBodies();
MapView.MapIsEnabled = true;
Program.Play(Enum.Parse<GameScenes>(args[1]), double.Parse(args[2]), double.Parse(args[3]));

Console.WriteLine("scene " + HighLogic.LoadedScene + ", UT " + Planetarium.GetUniversalTime() + ", map open " + MapView.MapIsEnabled);
foreach (CelestialBody body in FlightGlobals.Bodies)
{
    Renderer renderer = body.scaledBody.GetComponent<Renderer>();
    Light light = body.scaledBody.GetComponent<Light>();
    Console.WriteLine(body.name + ": scale " + body.scaledBody.transform.localScale.x + ", renderer " + renderer.enabled
        + ", light " + light.enabled + " at " + light.intensity + ", " + renderer.material.color + ", " + body.atmosphereTemperatureSeaLevel + " K");
}
Console.WriteLine("ambient light " + RenderSettings.ambientLight);

public partial class Program
{
    // The bodies the mod names, each with a renderer, and on its scaled body a renderer and a light.
    public static void BuildBodies()
    {
        // The list is cleared first, so a second call (the tests make one) replaces the bodies
        // rather than adding copies.
        FlightGlobals.Bodies.Clear();
        foreach (string name in new[] { "Sun", "Kerbin", "Aetheris", "AetherisRemnant" })
        {
            CelestialBody body = new GameObject(name).AddComponent<CelestialBody>();
            body.gameObject.AddComponent<Renderer>();
            body.scaledBody = new GameObject(name + " scaled");
            body.scaledBody.AddComponent<Renderer>();
            body.scaledBody.AddComponent<Light>();
            FlightGlobals.Bodies.Add(body);
        }
        // Index 1 is Kerbin, following the order of the names above.
        FlightGlobals.Bodies[1].atmosphere = true;
        FlightGlobals.Bodies[1].atmosphereTemperatureSeaLevel = 288;
    }

    // Loads the scene at UT "from", then runs 20 s of frames while UT moves evenly to "to".
    public static void Play(GameScenes scene, double from, double to)
    {
        const int frames = 1000;
        // UT is set before the scene loads, so each addon's Start, which runs in the first frame,
        // sees UT "from".
        Planetarium.UT = from;
        HighLogic.LoadScene(scene);
        for (int frame = 1; frame <= frames; frame++)
        {
            MonoBehaviour.RunFrame(0.02f);
            // This is the UT for the next frame. With from 0 and to 1000, frame 1 runs at 0 and
            // frame 1000 runs at 999. UT only reaches "to" after the last frame.
            Planetarium.UT = from + (to - from) * frame / frames;
        }
    }
}
