// Shared plumbing of the tests: GameBridge's private members by reflection, the plug-in loaded once
// per test process (as its host does) against a small event service on loopback, and the lines of
// the plug-in's own log file. GameBridge is one static class, so the tests run one at a time.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace VelleLix.Tests;

static class Bridge
{
    const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>A static method of GameBridge by name and arguments; out values come back in args.</summary>
    public static object Call(string name, params object[] args)
    {
        var m = typeof(GameBridge).GetMethods(Any).Single(m => m.Name == name && fits(m.GetParameters(), args));
        try { return m.Invoke(null, args); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException); throw; }
    }

    /// <summary>
    /// A picture call run on the plug-in's own draw thread, where all its drawing is done, and waited
    /// for: under libgdiplus, text drawn on two threads at once can corrupt its font cache.
    /// </summary>
    public static object Drawn(string name, params object[] args)
    {
        var done = new System.Threading.Tasks.TaskCompletionSource<object>();
        Call("onDrawThread", (Action)(() => { try { done.SetResult(Call(name, args)); } catch (Exception e) { done.SetException(e); } }));
        return done.Task.GetAwaiter().GetResult();
    }

    static bool fits(ParameterInfo[] ps, object[] args) => ps.Length == args.Length && ps.Zip(args).All(p =>
    {
        var t = p.First.ParameterType.IsByRef ? p.First.ParameterType.GetElementType() : p.First.ParameterType;
        return p.Second == null ? !t.IsValueType : t.IsInstanceOfType(p.Second);
    });

    public static object Get(string field) => typeof(GameBridge).GetField(field, Any).GetValue(null);
    public static void Set(string field, object value) => typeof(GameBridge).GetField(field, Any).SetValue(null, value);

    /// <summary>An object of one of GameBridge's private classes, with the given fields set.</summary>
    public static object New(string type, params (string field, object value)[] fields)
    {
        var t = typeof(GameBridge).GetNestedType(type, Any);
        var o = Activator.CreateInstance(t, true);
        foreach (var (f, v) in fields) t.GetField(f, Any).SetValue(o, v);
        return o;
    }

    // ---- the plug-in, loaded once ------------------------------------------------------------

    public static readonly string Root = Directory.CreateTempSubdirectory("vellelix-tests-").FullName;
    static Bridge() => AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
    public static string LogPath => Path.Combine(Root, "data", "evronia", "Logs", "supermarket-bridge.log");
    public static Service Svc;
    static readonly object loading = new object();

    /// <summary>
    /// Plugin.Load with its config split between the environment (the URL, with a trailing slash)
    /// and the config file under the application-data folder (key, slug, local test, and a URL the
    /// environment overrides); the environment is put back afterwards. Returns once the stream is
    /// connected.
    /// </summary>
    public static void Load()
    {
        lock (loading)
        {
            if (Svc != null) return;
            var svc = new Service();
            // GetFolderPath answers "" for a folder that does not exist.
            Directory.CreateDirectory(Path.Combine(Root, "config", "evronia"));
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            File.WriteAllText(Path.Combine(Root, "config", "evronia", "supermarket-bridge.json"),
                """{"key":"file-key","url":"http://file.invalid","slug":"shop","localTest":true}""");
            var env = new Dictionary<string, string>
            {
                ["XDG_CONFIG_HOME"] = Path.Combine(Root, "config"), ["XDG_DATA_HOME"] = Path.Combine(Root, "data"),
                ["EVRONIA_URL"] = svc.Url + "/", ["EVRONIA_KEY"] = null, ["EVRONIA_SLUG"] = null, ["EVRONIA_LOCAL_TEST"] = null,
                ["EVRONIA_AUTO_CONTINUE"] = null, ["EVRONIA_DUMP"] = null, ["EVRONIA_UPPER_FLOOR"] = null,
            };
            var saved = env.Keys.ToDictionary(k => k, Environment.GetEnvironmentVariable);
            try
            {
                foreach (var kv in env) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
                new Plugin().Load();
            }
            finally { foreach (var kv in saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value); }
            if (!Until(() => svc.Live)) throw new TimeoutException("the plug-in's stream did not connect");
            Svc = svc;
        }
    }

    /// <summary>Polls until ok, draining the plug-in's queue as its frame would; false after 10 s.</summary>
    public static bool Until(Func<bool> ok)
    {
        for (var clock = System.Diagnostics.Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10000; Thread.Sleep(20))
        {
            GameBridge.drain();
            if (ok()) return true;
        }
        return false;
    }

    /// <summary>Where the log file ends now; Since gives what was written after it.</summary>
    public static long Mark() => File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;

    public static string Since(long mark)
    {
        using var f = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        f.Position = mark;
        return new StreamReader(f, Encoding.UTF8).ReadToEnd();
    }
}

/// <summary>
/// The event service, as far as the plug-in uses it: one stream of server-sent events at a time,
/// (a connection while one is open gets 503, and Codes answers the next connections instead), and
/// the support-log upload, whose requests are kept.
/// </summary>
sealed class Service
{
    readonly HttpListener http = new HttpListener();
    readonly object gate = new object();
    Stream live;
    readonly Timer keepAlive;
    public readonly string Url;
    public readonly ConcurrentQueue<int> Codes = new ConcurrentQueue<int>();
    public readonly ConcurrentQueue<HttpListenerRequest> Streams = new ConcurrentQueue<HttpListenerRequest>();
    public readonly ConcurrentQueue<(HttpListenerRequest req, string body)> Uploads = new ConcurrentQueue<(HttpListenerRequest, string)>();

    public Service()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        http.Prefixes.Add(Url + "/");
        http.Start();
        new Thread(() => { while (true) { var c = http.GetContext(); ThreadPool.QueueUserWorkItem(_ => handle(c)); } }) { IsBackground = true }.Start();
        // A comment line now and then, so the plug-in's 45 s wait for a line never runs out.
        keepAlive = new Timer(_ => Send(":"), null, 10000, 10000);
    }

    public bool Live { get { lock (gate) return live != null; } }

    void handle(HttpListenerContext c)
    {
        var r = c.Response;
        if (c.Request.HttpMethod == "POST")
        {
            Uploads.Enqueue((c.Request, new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd()));
            r.Close();
            return;
        }
        Streams.Enqueue(c.Request);
        lock (gate)
        {
            int code = Codes.TryDequeue(out int q) ? q : live == null ? 200 : 503;
            if (code != 200) { r.StatusCode = code; r.Close(); return; }
            r.ContentType = "text/event-stream";
            r.SendChunked = true;
            live = r.OutputStream;
        }
        Send(": open");
    }

    /// <summary>One event: its lines, then the blank line that ends it.</summary>
    public void Send(string lines)
    {
        lock (gate)
        {
            if (live == null) return;
            // A stream the plug-in has left is closed, so its next connection becomes the stream.
            try { live.Write(Encoding.UTF8.GetBytes(lines + "\n\n")); live.Flush(); }
            catch (Exception) { live = null; }
        }
    }
}
