// The stand-in game: plays the game's part through the stand-in in stubs/ (the world, the
// cameras, creating the add-on for a scene, the toolbar), so the add-on starts and runs.
using System;
using System.Linq;
using KSP.UI.Screens;
using RealAirglow;
using UnityEngine;

public static class Game
{
    public const float FrameSeconds = 1f / 30;
    public const double EarthRadius = 6371000;

    public static void Frames(int count = 1)
    {
        for (var i = 0; i < count; i++) Host.RunFrame(FrameSeconds);
    }

    // A night over Earth: the cameras 400 km up, looking 17.5 degrees down so the view's
    // centre grazes the limb near 85 km. Returns the GameObject that holds the add-on.
    public static GameObject Start(bool flight)
    {
        HighLogic.LoadedSceneIsFlight = flight;
        MapView.MapIsEnabled = false;
        ScaledSpace.ScaleFactor = 6000;
        FlightGlobals.Bodies.Clear();
        Body("Earth", EarthRadius, new Vector3d(0, 0, 0));
        Planetarium.fetch = new Planetarium { Sun = Body("Sun", 6.957e8, new Vector3d(0, -1.496e11, 0)) };

        var dip = 17.5 * Math.PI / 180;
        var position = new Vector3(0, (float)(EarthRadius + 400e3), 0);
        var forward = new Vector3((float)Math.Cos(dip), -(float)Math.Sin(dip), 0);
        Camera("Camera ScaledSpace", position * (1 / ScaledSpace.ScaleFactor), forward);
        if (flight)
        {
            Camera("Camera 00", position, forward);
            Camera("Camera 01", position, forward);
        }

        var scene = flight ? KSPAddon.Startup.Flight : KSPAddon.Startup.TrackingStation;
        var holder = new GameObject("RealAirglow");
        foreach (var type in typeof(RealAirglowAddon).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(KSPAddon), false).Cast<KSPAddon>().Any(a => a.startup == scene)))
            holder.AddComponent(type);

        ApplicationLauncher.Instance = new ApplicationLauncher();
        GameEvents.onGUIApplicationLauncherReady.Fire();
        return holder;
    }

    static CelestialBody Body(string name, double radius, Vector3d position)
    {
        var body = new GameObject(name).AddComponent<CelestialBody>();
        body.bodyName = name;
        body.Radius = radius;
        body.position = position;
        body.scaledBody = new GameObject(name + " (scaled)");
        body.scaledBody.transform.position = (Vector3)(position * (1.0 / ScaledSpace.ScaleFactor));
        FlightGlobals.Bodies.Add(body);
        return body;
    }

    static void Camera(string name, Vector3 position, Vector3 forward)
    {
        var holder = new GameObject(name);
        holder.transform.position = position;
        holder.transform.LookAlong(forward, position.normalized);
        var cam = holder.AddComponent<Camera>();
        cam.fieldOfView = 60;
        cam.aspect = 16f / 9f;
    }
}
