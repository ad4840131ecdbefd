// The start: does the engine's part for the SysaVo script. It builds the scene, runs frames until `quit` is
// typed or input ends, and presses the GUI button named by any other line typed.
// Arguments: SERVER APPKEY SECRET CAMERA_PICTURE [PRESET_ID...] [--color32]
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using DWSingleAR;
using UnityEngine;

var rest = args.Where(arg => arg != "--color32").ToArray();
if (rest.Length < 4)
{
    Console.Error.WriteLine("usage: SERVER APPKEY SECRET CAMERA_PICTURE [PRESET_ID...] [--color32]");
    return 2;
}
Scene.Build(rest[0], rest[1], rest[2], rest[3], rest[4..], args.Contains("--color32"));
var lines = new ConcurrentQueue<string>();
new Thread(() =>
{
    string typed;
    while ((typed = Console.ReadLine()) != null)
        lines.Enqueue(typed.Trim());
    lines.Enqueue("quit");
}) { IsBackground = true }.Start();
while (true)
{
    Application.Frame();
    if (!lines.TryDequeue(out var line))
        continue;
    if (line == "quit")
        break;
    GUILayout.Press(line);
}
Application.Quit();
return 0;

public static class Scene
{
    /// <summary>
    /// The scene: TW_ARControl with the camera and tracker, and the SysaVo script with its settings, its
    /// service addresses on SERVER's scheme and host.
    /// </summary>
    public static Hooks Build(string server, string appKey, string secret, string cameraPicture, string[] presetMarkIds, bool useColor32)
    {
        var control = new GameObject("TW_ARControl");
        var camera = control.AddComponent<DWARController>();
        camera.cameraPicture = cameraPicture;
        camera._useColor32 = useColor32;
        control.AddComponent<DWAROrigin>();
        var script = new GameObject("SysaVo").AddComponent<Hooks>();
        script.appKey = appKey;
        script.secret = secret;
        script.presetMarkIds = presetMarkIds;
        string OnServer(string url) => server.TrimEnd('/') + new Uri(url).PathAndQuery;
        script.urltoken = OnServer(script.urltoken);
        script.urlRequestMd5 = OnServer(script.urlRequestMd5);
        script.urlRequestFile = OnServer(script.urlRequestFile);
        script.urladd = OnServer(script.urladd);
        return script;
    }
}

/// <summary>
/// Prints each hook that the script calls, with its id and json.
/// </summary>
public class Hooks : SysaVo.SysaVo
{
    static void Print(string hook, string id = "", string json = "") => Console.WriteLine($"hook {hook} {id} {json}".TrimEnd());

    public override void onFirstFoundMarker(DWARMarker mark, string id, GameObject obj, string json) => Print("onFirstFoundMarker", id, json);
    public override void onFoundMarker(string id) => Print("onFoundMarker", id);
    public override void onLostMarker(string id) => Print("onLostMarker", id);
    public override void beginCloudRecognition() => Print("beginCloudRecognition");
    public override void recognitionedNoDownload() => Print("recognitionedNoDownload");
    public override void downloadNoLoading() => Print("downloadNoLoading");
    public override void loadEnd() => Print("loadEnd");
}
