/*
 * Drives the mod through the stubs over chosen spans of universal time, using Program.Play for
 * 1000 stepped frames or Frames for bare frames. The tests then check the bodies' scale, lights,
 * renderers and temperatures, the ambient light, the save file and how often a message was
 * printed. The constructor gives each test new bodies, an open map, a fresh temporary save root
 * and a captured console, because all the stub state is static. Tests that go past Year expect the
 * supernova; tests that stop short of it do not.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the mod as the example does; the stand-ins hold static state, so the tests run one at a time.
public class SupernovaTests
{
    private const double Year = 9203544.6;
    private const string Supernova = "AETHERIS HAS GONE SUPERNOVA";
    private const string Disrupted = "disrupted the map";
    private readonly StringWriter output = new StringWriter();

    public SupernovaTests()
    {
        Assembly.Load("AetherisSupernova");
        // A new temporary root per test, so no save file written by one test is seen by another.
        KSPUtil.ApplicationRootPath = Directory.CreateTempSubdirectory().FullName + "/";
        HighLogic.CurrentGame = new Game { Title = "Test" };
        Program.BuildBodies();
        MapView.MapIsEnabled = true;
        // The ambient light is a static field, so an earlier test may have left it changed.
        RenderSettings.ambientLight = default;
        // The stub prints screen messages to the console, so Posted counts them in this writer.
        Console.SetOut(output);
    }

    private static string SaveFile(string title) =>
        KSPUtil.ApplicationRootPath + "GameData/ValteMex/SupernovaEvent/" + title + ".cfg";

    private static CelestialBody Body(string name) => FlightGlobals.Bodies.Find(body => body.name == name);

    private static Renderer ScaledRenderer(string name) => Body(name).scaledBody.GetComponent<Renderer>();

    private static Light ScaledLight(string name) => Body(name).scaledBody.GetComponent<Light>();

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) MonoBehaviour.RunFrame(0.02f);
    }

    /// <summary>
    /// Splitting on the text gives one more piece than there are matches: "a X b X" split on "X"
    /// gives three pieces, so 2.
    /// </summary>
    private int Posted(string text) => output.ToString().Split(text).Length - 1;

    [Fact]
    public void FirstLoadStartsTheCountdownAndALaterLoadResumesIt()
    {
        // The slash must become an underscore in the file name, as the assertion on My_Save
        // checks.
        HighLogic.CurrentGame.Title = "My/Save";
        Program.Play(GameScenes.SPACECENTER, 100, 200);
        // The second load at UT 5000 must keep startUT 100 from the first and must not post the
        // countdown message again.
        Program.Play(GameScenes.SPACECENTER, 5000, 6000);

        Assert.Contains("startUT = 100", File.ReadAllText(SaveFile("My_Save")));
        Assert.Equal(1, Posted("Countdown started"));
    }

    [Fact]
    public void WarningAndAlertArePostedOnceEach()
    {
        // The run ends 1000 s before Year, so both warnings fall inside it but the supernova does
        // not.
        Program.Play(GameScenes.FLIGHT, 0, Year - 1000);

        Assert.Equal(1, Posted("unusual spectral activity"));
        Assert.Equal(1, Posted("entering core collapse"));
        Assert.Equal(0, Posted(Supernova));
    }

    [Fact]
    public void AetherisShrinksThenShrinksFurtherAndFlashes()
    {
        Program.Play(GameScenes.FLIGHT, 0, Year - 1000000);
        float scale = Body("Aetheris").scaledBody.transform.localScale.x;
        Assert.InRange(scale, 0.41f, 0.99f);
        Assert.Equal(1f, ScaledLight("Aetheris").intensity);
        // Reloading at the same UT in another scene must restore the same scale, within 0.01.
        Program.Play(GameScenes.SPACECENTER, Year - 1000000, Year - 1000000);
        Assert.Equal(scale, Body("Aetheris").scaledBody.transform.localScale.x, 0.01f);

        // New bodies put scale and light back at the stub defaults, so the values below come from
        // the mod alone.
        Program.BuildBodies();
        // This covers five seconds of UT ending 20 s before Year: the scale must fall below 0.39
        // and the intensity rise above 1.1.
        Program.Play(GameScenes.FLIGHT, Year - 25, Year - 20);
        Assert.InRange(Body("Aetheris").scaledBody.transform.localScale.x, 0.02f, 0.39f);
        Assert.InRange(ScaledLight("Aetheris").intensity, 1.1f, 3f);
    }

    [Fact]
    public void AtOneYearAetherisGoesSupernova()
    {
        Program.Play(GameScenes.SPACECENTER, 0, 2 * Year);

        Assert.False(ScaledRenderer("Aetheris").enabled);
        Assert.False(ScaledLight("Aetheris").enabled);
        // Aetheris's own renderer, the only renderer on its game object.
        Assert.False(Body("Aetheris").GetComponentsInChildren<Renderer>(true)[0].enabled);
        Assert.True(ScaledLight("AetherisRemnant").enabled);
        Assert.False(ScaledRenderer("AetherisRemnant").enabled);
        Assert.False(ScaledRenderer("Sun").enabled);
        Assert.Contains("exploded = True", File.ReadAllText(SaveFile("Test")));
        Assert.Equal(1, Posted(Supernova));
    }

    [Fact]
    public void SupernovaDisruptsTheMap()
    {
        Program.Play(GameScenes.FLIGHT, 0, 2 * Year);
        Assert.False(MapView.MapIsEnabled);
        Assert.Equal(1, Posted(Disrupted));

        // A new title means a separate save file, so the tracking-station run starts its own
        // countdown.
        HighLogic.CurrentGame.Title = "Tracking";
        // The output is cleared so that the count and order below cover only the tracking-station
        // run.
        output.GetStringBuilder().Clear();
        Program.Play(GameScenes.TRACKSTATION, 0, 2 * Year);
        Assert.Equal(GameScenes.SPACECENTER, HighLogic.LoadedScene);
        Assert.Equal(1, Posted(Disrupted));
        // The disruption message must come after the supernova message.
        Assert.True(output.ToString().IndexOf(Disrupted) > output.ToString().IndexOf(Supernova));
    }

    [Fact]
    public void IceAgeBeginsFiveSecondsAfterTheSupernova()
    {
        // The first load at UT 0 saves the countdown start. UT then jumps past Year, and the
        // flight scene loads without Play's stepping.
        Program.Play(GameScenes.FLIGHT, 0, 0);
        Planetarium.UT = 2 * Year;
        HighLogic.LoadScene(GameScenes.FLIGHT);
        // 350 frames are 7 s of stub clock: the supernova must already be posted while Kerbin is
        // still at 288 K. The next 100 frames (2 s) must bring the cold.
        Frames(350);
        Assert.Equal(1, Posted(Supernova));
        Assert.Equal(288, Body("Kerbin").atmosphereTemperatureSeaLevel);

        Frames(100);
        Assert.Equal(273, Body("Kerbin").atmosphereTemperatureSeaLevel);
        Assert.Equal(new Color(0.55f, 0.65f, 0.80f, 1f), ScaledRenderer("Kerbin").material.color);
        Assert.Equal(new Color(0.01f, 0.02f, 0.04f, 1f), RenderSettings.ambientLight);
        // Reloading must keep the lowered temperature.
        Program.Play(GameScenes.SPACECENTER, 2 * Year, 2 * Year);
        Assert.Equal(273, Body("Kerbin").atmosphereTemperatureSeaLevel);
    }

    [Fact]
    public void SaveLoadedPastOneYearExplodesAtStartUp()
    {
        Program.Play(GameScenes.SPACECENTER, 0, 0);
        // Loading with UT already past Year must set off the supernova when the scene starts.
        Program.Play(GameScenes.SPACECENTER, 2 * Year, 2 * Year);

        Assert.Equal(1, Posted(Supernova));
        Assert.False(ScaledRenderer("Aetheris").enabled);
    }

    [Fact]
    public void BodyShownAgainAfterTheSupernovaIsHiddenAgain()
    {
        Program.Play(GameScenes.FLIGHT, 0, 2 * Year);
        // The bodies are shown again by hand; 26 frames (0.52 s) must be enough for the mod to
        // hide them again.
        ScaledRenderer("Aetheris").enabled = true;
        ScaledRenderer("Sun").enabled = true;

        Frames(26);
        Assert.False(ScaledRenderer("Aetheris").enabled);
        Assert.False(ScaledRenderer("Sun").enabled);
    }

    [Fact]
    public void SaveWithoutTheSupernovaNodeStartsAFreshCountdown()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SaveFile("Test")));
        // The save's only node has another name, so its exploded = True must not count.
        File.WriteAllText(SaveFile("Test"), "OTHER\n{\n\texploded = True\n}\n");

        Program.Play(GameScenes.SPACECENTER, 500, 600);
        Assert.Contains("startUT = 500", File.ReadAllText(SaveFile("Test")));
        Assert.True(ScaledRenderer("Aetheris").enabled);
    }

    [Fact]
    public void SystemWithoutAetherisStillGoesSupernova()
    {
        // With Aetheris gone, Body("Aetheris") would give null, so only the message and the Sun
        // are checked.
        FlightGlobals.Bodies.Remove(Body("Aetheris"));

        Program.Play(GameScenes.FLIGHT, 0, 2 * Year);
        Assert.Equal(1, Posted(Supernova));
        Assert.False(ScaledRenderer("Sun").enabled);
    }
}
