/*
 * Tests the example scene end to end: each test captures Console output in a StringWriter, points
 * streamingAssetsPath at a fresh temporary directory, builds the scene with Scene.Build and steps
 * Application.Frame until an expected console line appears. The camera reads a 64×48 PNG file, and
 * Show overwrites that file's bytes to change what it sees. Serve starts CloudServer on a local
 * port with an apps file and marker folders, and its middleware counts concurrent saveAvatar
 * requests. Dispose undoes this state: it quits the application, restores the console, stops any
 * server and deletes the directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DWSingleAR;
using Microsoft.AspNetCore.Builder;
using StbImageWriteSharp;
using SysaVo;
using UnityEngine;
using Xunit;

// The engine stand-in keeps the scene in static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test builds the example's scene, runs frames and reads the console, the stand-in's screen.
/// </summary>
public class SysaVoTests : IDisposable
{
    const string NoService = "http://127.0.0.1:9";
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own temporary directory, which
    /// Dispose deletes.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("sysavo").FullName;
    readonly StringWriter screen = new StringWriter();
    /// <summary>
    /// Kept so Dispose can put the real console back after capturing output in screen.
    /// </summary>
    readonly TextWriter console = Console.Out;
    readonly string camera;
    WebApplication server;
    TimeSpan uploadTime = TimeSpan.Zero;
    /// <summary>
    /// uploading is the number of saveAvatar requests in flight and mostUploading is its peak; both
    /// are changed from server threads, hence Interlocked.
    /// </summary>
    int uploading, mostUploading;

    public SysaVoTests()
    {
        Application.streamingAssetsPath = Path.Combine(dir, "StreamingAssets");
        Console.SetOut(screen);
        camera = Picture("camera.png", Grey);
    }

    public void Dispose()
    {
        // Quit runs before the directory is deleted, because the first test shows that Quit
        // removes the marker cache inside it.
        Application.Quit();
        Console.SetOut(console);
        // server stays null in tests that never call Serve.
        server?.StopAsync().Wait();
        Directory.Delete(dir, true);
    }

    string Cache => Path.Combine(Application.streamingAssetsPath, SysaVo.SysaVo.markerDir);

    static byte Grey(int x, int y) => 128;
    static byte TopWhite(int x, int y) => y < 24 ? (byte)255 : (byte)0;
    /// <summary>
    /// White in the upper-left triangle below the line from (0,48) to (64,0): (32,23) gives
    /// 1536+1472=3008 &lt; 3072 and is white, while (32,24) reaches 3072 and is black.
    /// </summary>
    static byte UpperLeftWhite(int x, int y) => x * 48 + y * 64 < 64 * 48 ? (byte)255 : (byte)0;
    /// <summary>
    /// White where both comparisons agree, that is, in the top-left and bottom-right quadrants:
    /// (10,10) is white and (40,10) is black.
    /// </summary>
    static byte Checker(int x, int y) => x < 32 == y < 24 ? (byte)255 : (byte)0;

    string Picture(string name, Func<int, int, byte> grey)
    {
        // Four bytes (RGBA) per pixel, filled row by row; index i maps to x = i % 64 and y = i /
        // 64, so i = 130 is (2, 2).
        var rgba = new byte[64 * 48 * 4];
        for (int i = 0; i < 64 * 48; i++)
        {
            rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = grey(i % 64, i / 64);
            rgba[i * 4 + 3] = 255;
        }
        string path = Path.Combine(dir, name);
        using (var file = File.Create(path))
            new ImageWriter().WritePng(rgba, 64, 48, ColorComponents.RedGreenBlueAlpha, file);
        return path;
    }

    /// <summary>
    /// Points the camera at another picture, as copying it over the camera picture does.
    /// </summary>
    void Show(string picture) => File.WriteAllBytes(camera, File.ReadAllBytes(picture));

    /// <summary>
    /// Starts the service stand-in on a free port with one app, "key secret", and the given markers. Each upload
    /// takes uploadTime at least; mostUploading counts the most uploads at once.
    /// </summary>
    string Serve(params (string id, string picture)[] markers)
    {
        string data = Path.Combine(dir, "server");
        Directory.CreateDirectory(Path.Combine(data, "markers"));
        File.WriteAllText(Path.Combine(data, "apps.txt"), "key secret\n");
        foreach (var (id, picture) in markers)
        {
            // Each marker's picture becomes markers/<id>/<id>.dat, next to a markers/<id>.json
            // file whose name field is the id.
            File.Copy(picture, Path.Combine(Directory.CreateDirectory(Path.Combine(data, "markers", id)).FullName, id + ".dat"));
            File.WriteAllText(Path.Combine(data, "markers", id + ".json"), "{\"name\":\"" + id + "\"}");
        }
        // Port 0 lets the system choose a free port, and the bound address is read back from
        // server.Urls once the server has started.
        server = CloudServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--data", data, "--Logging:LogLevel:Default=None" });
        // Only requests whose path ends in saveAvatar are delayed and counted; all others pass
        // straight on.
        server.Use(async (context, next) =>
        {
            if (!context.Request.Path.Value.EndsWith("saveAvatar"))
            {
                await next();
                return;
            }
            // Increment returns the new count, so the peak includes this request.
            mostUploading = Math.Max(mostUploading, Interlocked.Increment(ref uploading));
            await Task.Delay(uploadTime);
            await next();
            // The decrement comes after next finishes, so a request counts as in flight for both
            // its delay and its handling.
            Interlocked.Decrement(ref uploading);
        });
        server.StartAsync().Wait();
        return server.Urls.First();
    }

    /// <summary>
    /// The condition is checked before each frame, so a condition that already holds runs no frame.
    /// Run returns false once the deadline passes, and Run(() =&gt; false, s) just runs frames for
    /// s seconds.
    /// </summary>
    static bool Run(Func<bool> until, double seconds = 10)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!until())
        {
            if (DateTime.Now > end)
                return false;
            Application.Frame();
        }
        return true;
    }

    /// <summary>
    /// Counts console lines that end with the text. Multiline makes $ match at each line end, and
    /// Escape keeps the dots in messages literal, so "marker 1" does not match a line ending in
    /// "marker 10".
    /// </summary>
    int Count(string text) => Regex.Matches(screen.ToString(), Regex.Escape(text) + "$", RegexOptions.Multiline).Count;

    /// <summary>
    /// The scene's markers are the DWARMarker components on the TW_ARControl object.
    /// </summary>
    static DWARMarker[] Markers() => GameObject.Find("TW_ARControl").GetComponents<DWARMarker>();

    [Fact]
    public void StartEmptiesTheMarkerCacheAndQuitDeletesIt()
    {
        // A leftover entry that starting the scene must clear.
        Directory.CreateDirectory(Path.Combine(Cache, "old"));
        Scene.Build(NoService, "key", "secret", camera, new string[0], false);
        // A single frame is enough for the start to empty the cache.
        Application.Frame();
        Assert.Empty(Directory.GetFileSystemEntries(Cache));
        Application.Quit();
        Assert.False(Directory.Exists(Cache));
    }

    [Fact]
    public void WithNoServiceStartShowsNetworkErrorAndOkTriesAgain()
    {
        Scene.Build(NoService, "key", "secret", camera, new string[0], false);
        // Pressing OK makes a new attempt, which fails again and prints the message a second time.
        Assert.True(Run(() => Count("Network error, please check again....") == 1));
        GUILayout.Press("OK");
        Assert.True(Run(() => Count("Network error, please check again....") == 2));
    }

    [Fact]
    public void Md5IsUpperCaseHexAndEmptyForAMissingFile()
    {
        string file = Path.Combine(dir, "abc.txt");
        File.WriteAllText(file, "abc");
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", FileMD5Helper.GenerateFileMD5Upper(file));
        Assert.Equal("", FileMD5Helper.GenerateFileMD5Upper(file + ".missing"));
    }

    [Fact]
    public void AddedMarkerGetsItsModelAndIsFoundAndLostOnce()
    {
        var script = Scene.Build(NoService, "key", "secret", camera, new string[0], false);
        Application.Frame();
        string marker = Picture("7.png", TopWhite), folder = Directory.CreateDirectory(Path.Combine(dir, "7")).FullName;
        File.Copy(marker, Path.Combine(folder, "7.dat"));
        script.AddMarker(folder, "7", "7", "");
        var model = GameObject.Find("MarkerScene7");
        Assert.NotNull(model.GetComponent<DWARTrackedObject>());
        Assert.NotNull(model.GetComponent<DWController>());
        Show(marker);
        Assert.True(Run(() => Count("hook onFoundMarker 7") == 1));
        Show(Picture("grey.png", Grey));
        Assert.True(Run(() => Count("hook onLostMarker 7") == 1));
        // Half a second of extra frames shows that found and lost fire only once, not on every
        // frame.
        Run(() => false, 0.5);
        Assert.Equal(1, Count("hook onFoundMarker 7"));
        Assert.Equal(1, Count("hook onLostMarker 7"));
    }

    [Fact]
    public void WrongSecretShowsTheDialogAndOkSignsInOnceTheAppIsRegistered()
    {
        string url = Serve(("1001", Picture("1001.png", TopWhite)));
        Scene.Build(url, "key", "wrong", camera, new[] { "1001" }, false);
        Assert.True(Run(() => Count("AppKey and secert is error,please check again...") == 1));
        Run(() => false, 0.5);
        // While the secret is rejected, no marker is added.
        Assert.Empty(Markers());
        // Registers the key and secret pair on the server, so the retry after OK succeeds.
        File.AppendAllText(Path.Combine(dir, "server", "apps.txt"), "key wrong\n");
        GUILayout.Press("OK");
        Assert.True(Run(() => Markers().Any(marker => marker.Tag == "1001" && marker.UID != -1)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PresetMarkerIsDownloadedLoadedAndReady(bool alreadyCached)
    {
        string url = Serve(("1001", Picture("1001.png", TopWhite))), files = Path.Combine(dir, "server", "markers", "1001");
        File.WriteAllText(Path.Combine(files, "1001.fset"), "features");
        var script = Scene.Build(url, "key", "secret", camera, new[] { "1001" }, false);
        // After one frame has emptied the cache, the server's files are copied into it, so that
        // the download step finds them already present; both cases must end the same way.
        if (alreadyCached)
        {
            Application.Frame();
            foreach (string file in Directory.GetFiles(files))
                File.Copy(file, Path.Combine(Directory.CreateDirectory(Path.Combine(Cache, "1001")).FullName, Path.GetFileName(file)));
        }
        Assert.True(Run(() => Count("hook onFirstFoundMarker 1001") == 1));
        // Each cached file must match its server copy byte for byte, compared by MD5.
        foreach (string file in Directory.GetFiles(files))
            Assert.Equal(FileMD5Helper.GenerateFileMD5Upper(file), FileMD5Helper.GenerateFileMD5Upper(Path.Combine(Cache, "1001", Path.GetFileName(file))));
        var marker = Assert.Single(Markers());
        Assert.Equal("1001", marker.Tag);
        Assert.NotEqual(-1, marker.UID);
        Assert.NotNull(GameObject.Find("MarkerScene1001"));
        Assert.True(script.allMarkerReady);
    }

    [Fact]
    public void PresetUnknownToTheServiceTurnsCloudRecognitionOff()
    {
        Scene.Build(Serve(), "key", "secret", camera, new[] { "404" }, false);
        // Contains is used rather than Count, which only matches whole line endings.
        Assert.True(Run(() => screen.ToString().Contains("end CheckUpdateMarker:404")));
        // Three seconds of frames with no recognition started shows that it stays off.
        Run(() => false, 3);
        Assert.Equal(0, Count("hook beginCloudRecognition"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CameraPictureOfAMarkerIsRecognisedDownloadedLoadedAndFound(bool useColor32)
    {
        string picture = Picture("1002.png", TopWhite);
        // Preset to "0" so that the test can tell whether recognition overwrote it: with
        // useColor32 it becomes the marker's json, and otherwise it stays "0".
        SysaVo.SysaVo.jsonBackInfo = "0";
        Scene.Build(Serve(("1002", picture)), "key", "secret", picture, new string[0], useColor32);
        Assert.True(Run(() => Count("hook onFoundMarker 1002") == 1));
        foreach (string hook in new[] { "beginCloudRecognition", "recognitionedNoDownload", "downloadNoLoading", "loadEnd" })
            Assert.Equal(1, Count("hook " + hook));
        Assert.True(File.Exists(Path.Combine(Cache, "1002", "1002.dat")));
        Assert.NotNull(GameObject.Find("MarkerScene1002"));
        string info = useColor32 ? "{\"name\":\"1002\"}" : "";
        // TrimEnd drops the trailing space when info is empty.
        Assert.Equal(1, Count(("hook onFirstFoundMarker 1002 " + info).TrimEnd()));
        Assert.Equal(useColor32 ? info : "0", SysaVo.SysaVo.jsonBackInfo);
    }

    [Fact]
    public void PictureOfNoMarkerLoadsNothingAndRecognitionGoesOnOneUploadAtATime()
    {
        // With each upload held for three seconds, a second upload starting during the first would
        // raise mostUploading above 1.
        uploadTime = TimeSpan.FromSeconds(3);
        Scene.Build(Serve(("1002", Picture("1002.png", TopWhite))), "key", "secret", camera, new string[0], false);
        // Waiting for the second recognition shows that recognition carries on after a picture
        // matched no marker.
        Assert.True(Run(() => Count("hook beginCloudRecognition") == 2));
        Assert.Empty(Markers());
        Assert.Equal(1, mostUploading);
    }

    [Fact]
    public void AThirdMarkerRemovesTheOldestAndItsModel()
    {
        // Three different patterns, so each camera picture is a different marker.
        string first = Picture("1.png", TopWhite), second = Picture("2.png", UpperLeftWhite), third = Picture("3.png", Checker);
        Scene.Build(Serve(("1", first), ("2", second), ("3", third)), "key", "secret", camera, new string[0], false);
        Show(first);
        Assert.True(Run(() => Count("hook onFoundMarker 1") == 1));
        Show(second);
        Assert.True(Run(() => Count("hook onFoundMarker 2") == 1));
        Show(third);
        Assert.True(Run(() => Count("hook onFoundMarker 3") == 1));
        // After the third marker, the oldest one, "1", is gone and the other two remain in order.
        Assert.Equal(new[] { "2", "3" }, Markers().Select(marker => marker.Tag));
        Assert.Null(GameObject.Find("MarkerScene1"));
        Assert.NotNull(GameObject.Find("MarkerScene2"));
    }
}
