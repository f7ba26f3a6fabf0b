// Stand-in for the Windows (WinUI) platform, which these machines lack: starts the app headless
// and takes typed commands, one a line, until `quit` or the end of input.
using System.Globalization;
using HeadlessHost;

// Reads the data folder from a --data argument, defaulting to "data", starts the app on it, then
// runs one command per input line. It prints "ok", a result or "error: …" for each, and stops the
// app on quit or at the end of input.
var data = "data";
for (int i = 0; i < args.Length - 1; i++)
    if (args[i] == "--data") data = args[i + 1];

var host = new HeadlessApp(data);
host.Start();
Console.WriteLine("ready (data: " + Path.GetFullPath(data) + ")");

string? line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    string Arg(int n) => parts.Length > n ? parts[n] : throw new HostException("usage: " + parts[0] + " needs more");
    string Rest(int n) => string.Join(' ', parts.Skip(n));
    try
    {
        switch (parts[0])
        {
            case "quit": host.Stop(); return;
            case "show": Console.Write(host.Screen()); break;
            case "click": host.Click(Arg(1)); Console.WriteLine("ok"); break;
            case "type": host.Type(Arg(1), parts.Length > 2 ? parts[2] : ""); Console.WriteLine("ok"); break;
            case "toggle": host.Toggle(Arg(1)); Console.WriteLine("ok"); break;
            case "select": host.Select(Arg(1), int.Parse(Arg(2), CultureInfo.InvariantCulture)); Console.WriteLine("ok"); break;
            case "date": host.Date(Arg(1), DateTime.ParseExact(Arg(2), "yyyy-MM-dd", CultureInfo.InvariantCulture)); Console.WriteLine("ok"); break;
            case "time": host.Time(Arg(1), TimeSpan.ParseExact(Arg(2), @"hh\:mm", CultureInfo.InvariantCulture)); Console.WriteLine("ok"); break;
            case "key":
                var chord = Arg(1);
                bool ctrl = chord.StartsWith("ctrl+", StringComparison.OrdinalIgnoreCase);
                var handled = host.Key(ctrl ? chord[5..] : chord, ctrl, typing: Rest(2) == "typing");
                Console.WriteLine(handled ? "handled" : "not handled");
                break;
            case "file": host.File(Rest(1)); Console.WriteLine("ok"); break;
            case "clipboard": Console.WriteLine("clipboard: " + host.Clipboard.Text); break;
            case "notifications":
                foreach (var r in host.Notifications.Scheduled)
                    Console.WriteLine($"{r.When:yyyy-MM-dd HH:mm} {r.Title} | {r.Body}{(r.Alarm ? " (alarm)" : "")}");
                Console.WriteLine(host.Notifications.ScheduledCount + " scheduled");
                break;
            case "activate": host.Activate(int.Parse(Arg(1), CultureInfo.InvariantCulture)); Console.WriteLine("ok"); break;
            case "resize": host.Resize(double.Parse(Arg(1), CultureInfo.InvariantCulture), double.Parse(Arg(2), CultureInfo.InvariantCulture)); Console.WriteLine("ok"); break;
            case "wait": host.Wait(int.Parse(Arg(1), CultureInfo.InvariantCulture)); Console.WriteLine("ok"); break;
            default: Console.WriteLine("error: unknown command " + parts[0]); break;
        }
    }
    catch (Exception ex) when (ex is HostException or FormatException)
    {
        Console.WriteLine("error: " + ex.Message);
    }
}
host.Stop();
