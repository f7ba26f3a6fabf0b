using System.Reflection;
using System.Text.Json;
using HeadlessHost;
using Microsoft.Maui.Storage;
using Until.Models;
using Until.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Until.Tests;

/// <summary>
/// The app started in the headless host on a fresh data folder, as a user would find it, with
/// what the host prints captured.
/// </summary>
public sealed class AppSession : IDisposable
{
    readonly StringWriter _out = new();
    readonly TextWriter _console = Console.Out;
    readonly bool _keep;

    // The host's loop waits on the test's own thread, which xunit takes from the thread pool. On a
    // machine with two cores that leaves one pool thread for the app's file work, which then waits
    // half a second for the pool to grow, so the pool starts with a few more.
    static AppSession() => ThreadPool.SetMinThreads(8, 8);

    public AppSession(string? data = null, params CountEvent[] seed)
    {
        _keep = data != null;
        Data = data ?? Directory.CreateTempSubdirectory("until-").FullName;
        if (seed.Length > 0)
            File.WriteAllText(Path.Combine(Data, EventStore.FileName), JsonSerializer.Serialize(seed.ToList(), JsonStore.Options));
        Console.SetOut(_out);
        // Each start is a new process for the app: its store is read again from the data folder.
        typeof(EventStore).GetField("_loaded", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, false);
        Host = new HeadlessApp(Data);
        Host.Start();
    }

    public AppSession(params CountEvent[] seed) : this(null, seed) { }

    public string Data { get; }
    public HeadlessApp Host { get; }
    public string Output => _out.ToString();
    public string Screen => Host.Screen();
    public string EventsJson => File.ReadAllText(Path.Combine(Data, EventStore.FileName));
    public List<CountEvent> Stored => JsonSerializer.Deserialize<List<CountEvent>>(EventsJson, JsonStore.Options)!;

    /// The test's own unlock, after the launch settlement has run.
    public void Pro() => Preferences.Default.Set("is_pro", true);

    public string Text(string id) => Host.Find<Microsoft.Maui.Controls.Label>(id).Text;

    public void Create(string title)
    {
        Host.Click("Cd_New");
        Host.Type("Ed_Title", title);
        Host.Click("Ed_Save");
    }

    /// Lets the app run until the condition holds, for work it does in the background.
    public bool WaitFor(Func<bool> condition, int milliseconds = 5000)
    {
        for (int waited = 0; !condition(); waited += 100)
        {
            if (waited >= milliseconds) return false;
            Host.Wait(100);
        }
        return true;
    }

    public void Dispose()
    {
        Host.Stop();
        Console.SetOut(_console);
        if (!_keep) try { Directory.Delete(Data, true); } catch { }
    }

    public static CountEvent Event(string title, DateTime date, bool allDay = true, Category category = Category.Other,
        Repeat repeat = Repeat.None) => new()
    {
        Title = title, Date = date, AllDay = allDay, Category = category, Repeat = repeat,
        Created = DateTime.Now.AddDays(-20), Reminders = new List<int>(),
    };
}
