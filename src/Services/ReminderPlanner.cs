using Until.Models;

namespace Until.Services;

/// <summary>Reminder lead times (minutes before the occurrence). 0 means at the time, or on the day for all-day events.</summary>
public static class ReminderPlanner
{
    /// <summary>
    /// Body and OffsetLabel switch on these exact values. Any other lead falls to their generic
    /// branch.
    /// </summary>
    public static readonly int[] Offsets = { 0, 60, 1440, 4320, 10080 }; // at time · 1h · 1d · 3d · 1w

    public static event Action? Applied;

    public const int MaxItems = 400;
    private static readonly object Gate = new();
    /// <summary>
    /// Serializes ReplaceAll so two plans never overlap.
    /// </summary>
    private static readonly SemaphoreSlim Run = new(1, 1);
    private static CancellationTokenSource? _pending;

    /// <summary>
    /// Stays -1 until the first plan completes.
    /// </summary>
    public static int LastCount { get; private set; } = -1;

    /// <summary>Debounced re-plan: a burst of edits collapses into one ReplaceAll.
    /// A reminder whose moment has already passed is skipped.</summary>
    public static void Schedule(int delayMs = 700)
    {
        if (ShotMode.Active) // fixture: compute only (the count is shown), skip the scheduling
        {
            LastCount = Build(EventStore.Events, DateTime.Now, Settings.RemTime, ProManager.IsPro, Settings.AlarmEffective).Count;
            MainThread.BeginInvokeOnMainThread(() => Applied?.Invoke());
            return;
        }
        if (!Reminders.Current.IsSupported) return;
        CancellationTokenSource cts;
        // The previous pending run is cancelled under the lock, so only the newest call survives
        // its delay.
        lock (Gate) { _pending?.Cancel(); _pending = cts = new(); }

        // The snapshot is taken at call time, on the caller's thread, so the
        // background plan never enumerates the live event list.
        var snapshot = EventStore.Events.Select(e => e.Clone(false)).ToList();
        var remTime = Settings.RemTime;
        var pro = ProManager.IsPro;
        var alarm = Settings.AlarmEffective;

        _ = Task.Run(async () =>
        {
            try
            {
                // Cancellation throws here and the catch below swallows it, so a superseded call
                // ends silently.
                await Task.Delay(delayMs, cts.Token);
                // Now is read after the delay, so moments that passed during the wait are skipped.
                var items = Build(snapshot, DateTime.Now, remTime, pro, alarm);
                await Run.WaitAsync(cts.Token);
                try
                {
                    // A newer call may have cancelled this one while it waited.
                    if (cts.IsCancellationRequested) return;
                    LastCount = Reminders.Current.ReplaceAll(items);
                }
                finally { Run.Release(); }
                MainThread.BeginInvokeOnMainThread(() => Applied?.Invoke());
            }
            catch { }
        });
    }

    /// <summary>
    /// Pure planner — no I/O (testable). Free users keep the primary lead per event;
    /// Pro keeps every selected lead. Covers the next two occurrences of each event.
    /// </summary>
    public static List<ReminderItem> Build(IReadOnlyList<CountEvent> events, DateTime now, int remTimeMinutes, bool pro,
        bool alarm)
    {
        var list = new List<ReminderItem>();
        foreach (var e in events)
        {
            if (e.Reminders is null || e.Reminders.Count == 0) continue;
            // Pro drops duplicate leads. Free users keep only the first entry as listed.
            var offsets = (pro ? e.Reminders.Distinct() : e.Reminders.Take(1)).ToList();

            int occIndex = 0;
            foreach (var occ in Countdown.Occurrences(e, now, 2))
            {
                // An all-day fire time is midnight plus RemTime. With 540, the 5 May occurrence
                // fires at 09:00 and its 1-day lead at 09:00 on 4 May.
                var fire = e.AllDay ? occ.Date.AddMinutes(remTimeMinutes) : occ;
                foreach (var off in offsets)
                {
                    if (off == 60 && e.AllDay) continue; // «1 hour before» has no meaning on an all-day date
                    var when = fire.AddMinutes(-off);
                    if (when <= now) continue; // the past cannot ring

                    var title = (e.Emoji + " " + e.Title).Trim();
                    var body = Body(e, occ, off);
                    // The id is the first 12 characters of the event id, the occurrence index and
                    // the offset, for example "abcdef123456-1-1440". The same inputs always give
                    // the same key.
                    var id = (e.Id.Length > 12 ? e.Id[..12] : e.Id) + "-" + occIndex + "-" + off;   // stable
                    list.Add(new ReminderItem(id, new DateTimeOffset(when), title, body, e.Id, alarm));
                }
                occIndex++;
            }
        }
        // Sorting before Take means the cap drops the furthest reminders, keeping the soonest 400.
        return list.OrderBy(i => i.When).Take(MaxItems).ToList();
    }

    public static string Body(CountEvent e, DateTime occ, int offsetMinutes)
    {
        var date = Fmt.DateOf(e, occ);
        var when = offsetMinutes switch
        {
            0 => e.AllDay ? L.T("REM_BODY_TODAY") : L.F("REM_BODY_NOW", Fmt.Time(occ)),
            60 => L.F("REM_BODY_HOUR", Fmt.Time(occ)),
            1440 => L.F("REM_BODY_TOMORROW", date),
            4320 => L.F("REM_BODY_3DAYS", date),
            10080 => L.F("REM_BODY_WEEK", date),
            _ => L.F("REM_BODY_GENERIC", date),
        };
        // Years counts from SinceYear to the occurrence year: 2021 to 2024 gives 3. Zero or
        // negative adds nothing.
        if (e.SinceYear is int since)
        {
            var years = occ.Year - since;
            if (years > 0) when += " · " + Fmt.Turns(e, years); // "3 yrs old", not a bare "3"
        }
        return when;
    }

    /// <summary>Display label for an offset (Settings picker rows).</summary>
    public static string OffsetLabel(int minutes, bool allDay) => minutes switch
    {
        0 => allDay ? L.T("REM_ON_DAY") : L.T("REM_AT_TIME"),
        60 => L.T("REM_1H"),
        1440 => L.T("REM_1D"),
        4320 => L.T("REM_3D"),
        10080 => L.T("REM_1W"),
        _ => L.P("REM_N_MIN", minutes),
    };
}

/// <summary>One notification to schedule. Key drives idempotent replacement.</summary>
public sealed record ReminderItem(string Key, DateTimeOffset When, string Title, string Body, string EventId,
    bool Alarm = false);
