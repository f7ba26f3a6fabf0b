using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Until.Models;
namespace Until.Services;

public static class EventStore
{
    public const string FileName = "events.json";
    public const int FreeLimit = 10;
    const string MigratedKey = "migrated_v2";
    const string OldKey = "until_events_v1";
    const string ImagesFolder = "images";

    // ---- v3 store: one atomic json file under AppDataDirectory ----

    static List<CountEvent> _events = new();
    public static event Action? Changed;
    public static event Action? SaveFailed;
    static bool _loaded, _unsaved;
    static int _retries;

    public static IReadOnlyList<CountEvent> Events { get { EnsureLoaded(); return _events; } }
    public static int Count => Events.Count;
    public static bool CanAdd => ProManager.IsPro || Count < FreeLimit;
    public static CountEvent? Find(string? id) => id == null ? null : Events.FirstOrDefault(e => e.Id == id);

    public static void EnsureLoaded()
    {
        // The flag is set before loading, so a re-entrant call through Events during loading sees
        // the empty list instead of recursing.
        if (_loaded) return;
        _loaded = true;

        // Screenshot builds never touch real user data: no store file, no
        // migration, no image sweep.
        if (ShotMode.Active)
        {
            _events = DemoData.Create(DateTime.Now);
            return;
        }

        // Migration runs after the file load so old entries are merged only when their Id is not
        // already present in the current store.
        var list = LoadFile();
        Migrate(list);
        foreach (var e in list) Sanitize(e);
        _events = list;

        // Photos whose events are gone become leftovers to sweep.
        var keep = ImageNames(list);
        // The sweep runs off the UI thread; it rereads the file itself and unions those names, so
        // a photo referenced on disk is kept even if this snapshot missed it.
        Task.Run(() => SweepImages(keep));
    }

    static HashSet<string> ImageNames(IEnumerable<CountEvent> list) =>
        new(list.Where(e => !string.IsNullOrEmpty(e?.Image)).Select(e => Path.GetFileName(e.Image)!),
            StringComparer.OrdinalIgnoreCase);

    // A damaged store is kept as a timestamped copy FIRST: the next
    // successful save rewrites the real file, so without this a user's
    // only store could silently vanish. This is a safety net for a corrupt
    // file, not a substitute for real backups.
    static List<CountEvent> LoadFile()
    {
        var parsed = JsonStore.Load<List<CountEvent>>(FileName);
        if (parsed != null)
            return parsed.Where(e => e != null).ToList();
        // Reached only when neither the store nor its .bak parsed, so the empty list returned
        // below would otherwise replace the file on the next save.
        try
        {
            var path = JsonStore.PathOf(FileName);
            if (File.Exists(path))
            {
                // The timestamp to the second keeps earlier damaged copies; Copy without overwrite
                // throws on a same-second clash, which the empty catch swallows.
                var keep = path + ".damaged-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                File.Copy(path, keep, false);
            }
        }
        catch { }
        return new List<CountEvent>();
    }

    // A photo is removed only when no event in the store references it AND it
    // is old enough that no photo picker could still be in flight for it.
    static void SweepImages(HashSet<string> keep)
    {
        try
        {
            var dir = Path.Combine(FileSystem.AppDataDirectory, ImagesFolder);
            if (!Directory.Exists(dir)) return;
            var file = JsonStore.PathOf(FileName);
            if (!File.Exists(file)) return;
            // If the store cannot be read, nothing is deleted at all rather than sweeping against
            // an incomplete keep set.
            if (JsonSerializer.Deserialize<List<CountEvent>>(File.ReadAllText(file), JsonStore.Options) is not { } list) return;
            keep.UnionWith(ImageNames(list));
            // Files written in the last ten minutes are spared, covering a photo saved by a picker
            // before its event is stored.
            var before = DateTime.UtcNow.AddMinutes(-10);
            foreach (var path in Directory.GetFiles(dir))
            {
                try
                {
                    if (keep.Contains(Path.GetFileName(path)) || File.GetLastWriteTimeUtc(path) > before) continue;
                    File.Delete(path);
                }
                catch { }
            }
        }
        catch { }
    }

    static void Sanitize(CountEvent e)
    {
        e.Id = string.IsNullOrWhiteSpace(e.Id) ? Guid.NewGuid().ToString("N") : e.Id;
        e.Title ??= "";
        e.Note ??= "";
        if (string.IsNullOrWhiteSpace(e.Emoji)) e.Emoji = "📅";
        // Clamps to a valid palette index; for example 42 with 12 colors becomes 11.
        e.Gradient = Math.Clamp(e.Gradient, 0, Palette.Count - 1);
        // Keeps reminders from 0 up to 527040 minutes, which is 366 days, and drops duplicates; a
        // null list becomes empty.
        e.Reminders = (e.Reminders ?? new()).Where(r => r >= 0 && r <= 527040).Distinct().ToList();
        // Unknown values from a future version or a hand-edited backup are
        // replaced by the closest thing the app knows.
        if (!Enum.IsDefined(typeof(Category), e.Category)) e.Category = Category.Other;
        if (!Enum.IsDefined(typeof(Repeat), e.Repeat)) e.Repeat = Repeat.None;
        // Out-of-range years would throw later in date arithmetic.
        // SpecifyKind: System.Text.Json stamps a trailing-Z value as Utc,
        // which silently shifts any comparison against the device clock.
        if (e.Date.Year < 1 || e.Date.Year > 9000) e.Date = DateTime.Today.AddDays(30);
        if (e.SinceYear is < 1 or > 9000) e.SinceYear = null;
        // Unspecified kind is applied after the year check so a replacement date is normalized
        // too.
        e.Date = DateTime.SpecifyKind(e.Date, DateTimeKind.Unspecified);
        if (e.StartDate is { } sd) e.StartDate = DateTime.SpecifyKind(sd, DateTimeKind.Unspecified);
    }

    // ---- one-time migration from the v2 preferences store ----

    // The raw old blob is left in Preferences. The migration is marked done
    // only when nothing was added or the merged store was written.
    static void Migrate(List<CountEvent> list)
    {
        try
        {
            if (Preferences.Default.Get(MigratedKey, false)) return;
            string raw = Preferences.Default.Get(OldKey, "");
            int added = 0;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    DateTime now = DateTime.Now;
                    foreach (var el in doc.RootElement.EnumerateArray())
                    {
                        var ev = FromV1(el, now);
                        if (ev != null && !list.Any(x => x.Id == ev.Id))
                        {
                            list.Add(ev);
                            added++;
                        }
                    }
                }
            }
            // When entries were added but the save fails, the flag stays unset and migration runs
            // again next launch; the Id check prevents duplicates then.
            if (added == 0 || JsonStore.Save(FileName, list))
                Preferences.Default.Set(MigratedKey, true);
        }
        catch { }
    }

    // The card color is a palette index in the old data.
    static CountEvent? FromV1(JsonElement el, DateTime now)
    {
        if (el.ValueKind != JsonValueKind.Object) return null;
        // An unreadable old date falls back to today.
        DateTime date = LegacyDates.ParseV1Date(Str("Date"), now) ?? now.Date;
        int grad = 0;
        if (int.TryParse(Str("Color"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int color)) grad = color;
        string? id = Str("Id");
        string raw = (Str("Title") ?? "").Trim();
        return new CountEvent
        {
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id!,
            Title = DataPorter.Clip(raw, 60),
            Date = DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified),
            AllDay = true,
            Gradient = Math.Clamp(grad, 0, Palette.Count - 1),
            Emoji = "📅",
            Category = Category.Other,
            Created = now
        };

        string? Str(string name)
        {
            foreach (var p in el.EnumerateObject())
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    return p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ToString();
            return null;
        }
    }

    // ---- persistence ----

    static void Persist()
    {
        // Screenshot builds hold the demo events in memory only.
        if (!ShotMode.Active) SaveNow(report: true);
        // Listeners are always notified on the main thread.
        MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
    }

    // A transient failure (full disk, a barrier rename) must not lose the
    // edit while the app stays open. The in-memory list is the source of
    // truth; it is retried later and before exit (Flush) instead of hoping
    // the user edits something again.
    static void SaveNow(bool report)
    {
        // Try twice right away before falling back to a delayed retry.
        if (JsonStore.Save(FileName, _events) || JsonStore.Save(FileName, _events))
        { _unsaved = false; _retries = 0; return; }
        // SaveFailed is raised only on the first failure of a run of failures, not on every retry.
        bool first = !_unsaved;
        _unsaved = true;
        if (report && first) MainThread.BeginInvokeOnMainThread(() => SaveFailed?.Invoke());
        // A save triggered by an edit restarts the retry budget.
        if (report) _retries = 0;
        // At most twelve delayed retries in a row.
        if (_retries++ < 12) RetryLater();
    }

    static async Task RetryLater()
    {
        try { await Task.Delay(5000); } catch { }
        // The retry hops back to the main thread, so it runs on the same thread as the UI-side
        // mutators that change _events.
        MainThread.BeginInvokeOnMainThread(() => { if (_unsaved && !ShotMode.Active) SaveNow(report: false); });
    }

    // Writes any pending change so nothing is left unsaved when the process
    // is killed.
    public static void Flush()
    {
        if (!_unsaved || ShotMode.Active) return;
        if (JsonStore.Save(FileName, _events)) { _unsaved = false; _retries = 0; }
    }

    // The only mutators; under ShotMode, Persist keeps changes in memory only.
    public static void Add(CountEvent e)
    {
        EnsureLoaded();
        Sanitize(e);
        _events.Add(e);
        Persist();
    }
    public static void Update(CountEvent e)
    {
        EnsureLoaded();
        Sanitize(e);
        int i = _events.FindIndex(x => x.Id == e.Id);
        // An Id not found is added, so Update also serves as an insert.
        if (i >= 0) _events[i] = e; else _events.Add(e);
        Persist();
    }
    public static int Remove(CountEvent e)
    {
        EnsureLoaded();
        int index = _events.FindIndex(x => x.Id == e.Id);
        // Returns -1 when absent; the returned index is what Restore takes to put the event back.
        if (index < 0) return -1;
        _events.RemoveAt(index);
        Persist();
        return index;
    }
    // Puts a removed event back at its old position, unless it is already there.
    public static void Restore(CountEvent e, int index)
    {
        EnsureLoaded();
        if (_events.Any(x => x.Id == e.Id)) return;
        // The index is clamped because the list may have shrunk since removal.
        _events.Insert(Math.Clamp(index, 0, _events.Count), e);
        Persist();
    }
    public static int Merge(IEnumerable<CountEvent> incoming)
    {
        EnsureLoaded();
        int changed = 0;
        foreach (var e in incoming)
        {
            Sanitize(e);
            int i = _events.FindIndex(x => x.Id == e.Id);
            if (i >= 0) _events[i] = e; else _events.Add(e);
            // Counts every incoming event, whether it replaced an existing one or was appended.
            changed++;
        }
        if (changed > 0) Persist();
        return changed;
    }

    // Notifies listeners after the store was changed elsewhere, always on main.
    public static void Touch()
    {
        MainThread.BeginInvokeOnMainThread(() => Changed?.Invoke());
    }
}
