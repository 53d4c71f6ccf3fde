// The host's part of the engine for the example, and no more: it plays the engine's player,
// creates the launch object (the settings asset and the Launcher) and runs frames until Ctrl+C,
// or for the number of frames given on its command line.
using System;
using System.IO;
using UnityEngine;
using VContainerFramework.Framework;

public static class Program
{
    public static int Main(string[] args)
    {
        int frames = args.Length > 0 ? int.Parse(args[0]) : -1;
        Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        var settings = ScriptableObject.CreateInstance<VSettingConfig>();
        JsonUtility.FromJsonOverwrite(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")), settings);

        bool stop = false;
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop = true;
        };

        Player.Start();
        var launch = new GameObject("Launch");
        launch.SetActive(false);
        launch.AddComponent<VSettingConfigRef>().config = settings;
        launch.AddComponent<Launcher>();
        launch.SetActive(true);
        for (int i = 0; !stop && (frames < 0 || i < frames); i++)
        {
            Player.Frame();
        }

        Player.Quit();
        return 0;
    }
}
