using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Renterix;
using RenterixServer;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs every test's engine work on one thread, the engine's main thread: MainThreadHelper records
// that thread once, and Execute from any other thread waits for a frame.
static class Engine
{
    static readonly BlockingCollection<Action> s_work = new BlockingCollection<Action>();
    static Dictionary<FieldInfo, object> s_pluginStatics;

    static Engine()
    {
        Thread thread = new Thread(() =>
        {
            foreach (Action work in s_work.GetConsumingEnumerable())
            {
                work();
            }
        });
        thread.IsBackground = true;
        thread.Start();
    }

    // Runs the test in a fresh scene with a fresh data folder.
    public static void Run(Action test)
    {
        ExceptionDispatchInfo error = null;
        using ManualResetEventSlim done = new ManualResetEventSlim();
        s_work.Add(() =>
        {
            try
            {
                RestartWithNoData();
                test();
            }
            catch (Exception e)
            {
                error = ExceptionDispatchInfo.Capture(e);
            }
            done.Set();
        });
        done.Wait();
        error?.Throw();
    }

    // A new run of the game with a fresh data folder: no saved prefs, no cached images.
    public static void RestartWithNoData()
    {
        Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Directory.CreateTempSubdirectory().FullName);
        Restart();
    }

    // A new run of the game: an empty scene, the plug-in's statics as they were first, play mode.
    public static void Restart()
    {
        EngineLoop.Clear();
        ResetPluginStatics();
        EngineLoop.Start();
    }

    static void ResetPluginStatics()
    {
        IEnumerable<FieldInfo> fields = typeof(RenterixManager).Assembly.GetTypes()
            .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(f => !f.IsLiteral && !f.IsInitOnly);
        if (s_pluginStatics == null)
        {
            s_pluginStatics = fields.ToDictionary(f => f, f => { RuntimeHelpers.RunClassConstructor(f.DeclaringType.TypeHandle); return f.GetValue(null); });
        }
        foreach (KeyValuePair<FieldInfo, object> field in s_pluginStatics)
        {
            field.Key.SetValue(null, field.Value);
        }
    }

    // Frames of 20 ms game time, with a pause between them for the requests on other threads.
    public static void RunUntil(Func<bool> done, float realSeconds = 10)
    {
        DateTime limit = DateTime.UtcNow.AddSeconds(realSeconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < limit, "timed out");
            EngineLoop.Step(0.02f);
            Thread.Sleep(2);
        }
    }

    public static void RunFor(float gameSeconds, float deltaTime = 0.1f)
    {
        for (int i = 0; i < Math.Round(gameSeconds / deltaTime); i++)
        {
            EngineLoop.Step(deltaTime);
        }
    }

    // The server stand-in on a free loopback port, with a copy of its data edited by the test.
    public static Server StartServer(Func<string, string> editConfig = null)
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
        {
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }
        string config = Path.Combine(folder, "config.json");
        File.WriteAllText(config, (editConfig ?? (s => s))(File.ReadAllText(config)));
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return new Server(port, folder);
    }

    // The example's scene against the server, run until the plug-in is ready.
    public static AdScene Connect(Server server, Action<AdScene> beforeStart = null)
    {
        AdScene scene = new AdScene(server.Address);
        beforeStart?.Invoke(scene);
        RunUntil(RenterixManager.IsReady);
        return scene;
    }
}
