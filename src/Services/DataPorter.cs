/*
 * Moves countdown events in and out of two text formats: a JSON backup that wraps the event list
 * in an object with an "events" array, and an iCalendar document. Export writes one VEVENT per
 * event through escaping and line folding, and maps the app's repeat kinds to RRULE strings.
 * Holiday events instead get their computed occurrences as DTSTART plus RDATE. Import unfolds
 * lines, keeps the first value of each property per VEVENT while skipping nested blocks, then
 * FromVevent builds an event and ApplyRule either maps a simple RRULE to a repeat kind or moves
 * the date to one concrete occurrence. Both importers stop at MaxImport and clip titles to 60 and
 * notes to 500 characters.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Until.Models;

namespace Until.Services;
public static class DataPorter
{
    /// <summary>
    /// Upper bound on the events either importer returns; the JSON path checks it before adding and
    /// the calendar path after each finished VEVENT.
    /// </summary>
    private const int MaxImport = 1000;
    /// <summary>
    /// Shared by JSON export and import: case-insensitive names let "title" and "Title" bind alike,
    /// null properties are left out of the output, and DateTime values go through
    /// WallClockDateTimeConverter.
    /// </summary>
    private static readonly JsonSerializerOptions BackupOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new WallClockDateTimeConverter() }
    };
    /// <summary>
    /// Treats null as empty and cuts to at most max UTF-16 units; if the last kept unit is a high
    /// surrogate it drops one more, so Clip("ab😀", 3) gives "ab" rather than "ab" plus half an
    /// emoji.
    /// </summary>
    public static string Clip(string s, int max)
    {
        s ??= "";
        if (s.Length <= max) return s;
        int cut = max;
        if (cut > 0 && char.IsHighSurrogate(s[cut - 1])) cut--;
        return s.Substring(0, cut);
    }
    /// <summary>
    /// events.ToList() enumerates the input once; the export stamp is local time with no offset,
    /// and format 2 tags the layout of this wrapper object.
    /// </summary>
    public static string ExportJson(IEnumerable<CountEvent> events) => new JsonObject
    {
        ["app"] = "Until",
        ["format"] = 2,
        ["exported"] = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
        ["events"] = JsonSerializer.SerializeToNode(events.ToList(), BackupOptions)
    }.ToJsonString(BackupOptions);
    /// <summary>
    /// Accepts either a bare JSON array or an object holding the array under "events" or "Events";
    /// text that fails to parse ends in the outer catch and returns the empty list.
    /// </summary>
    public static List<CountEvent> ImportJson(string text)
    {
        var list = new List<CountEvent>();
        try
        {
            var node = JsonNode.Parse(text);
            JsonArray? arr;
            if (node is JsonArray a)
                arr = a;
            else
                arr = node?["events"] as JsonArray ?? node?["Events"] as JsonArray;
            // The literal null, or an object without an array under either key, yields an empty
            // list.
            if (arr is null) return list;
            foreach (var n in arr)
            {
                // Checked before each entry, so at most MaxImport events come back even from a
                // longer array.
                if (list.Count >= MaxImport) break;
                try
                {
                    // Each element is deserialized inside its own try, so one malformed entry is
                    // skipped without losing the ones around it.
                    var e = n is null ? null : JsonSerializer.Deserialize<CountEvent>(n, BackupOptions);
                    if (e is null || string.IsNullOrWhiteSpace(e.Title)) continue;
                    e.Title = Clip(e.Title, 60);
                    e.Note = Clip(e.Note, 500);
                    // An image path that does not exist on this machine is dropped rather than
                    // kept as a dangling reference.
                    if (!string.IsNullOrEmpty(e.Image) && !File.Exists(e.Image)) e.Image = null;
                    list.Add(e);
                }
                catch { /* 跳过坏条目 */ }
            }
        }
        catch { }
        return list;
    }
    /// <summary>
    /// now only feeds the holiday occurrence calculation; DTSTAMP comes from the current UTC clock
    /// and is the same for every event in the file.
    /// </summary>
    public static string ExportIcs(IEnumerable<CountEvent> events, DateTime now)
    {
        var sb = new StringBuilder();
        // Every property line is folded first and then ended with CRLF, so folding never sees the
        // line terminator.
        void Line(string s) => sb.Append(Fold(s)).Append("\r\n");
        Line("BEGIN:VCALENDAR");
        Line("VERSION:2.0");
        Line("PRODID:-//Until//Countdown//EN");
        Line("CALSCALE:GREGORIAN");
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        foreach (var ev in events)
        {
            Line("BEGIN:VEVENT");
            // The Id plus "@until" is the UID shape FromVevent recognizes to match an existing
            // event on re-import.
            Line("UID:" + ev.Id + "@until");
            Line("DTSTAMP:" + stamp);
            DateTime s;
            var rdates = new List<DateTime>();
            // Holiday events use their first computed occurrence as the start and the rest as
            // RDATE values; if no occurrence comes back, the stored date is used.
            if (!string.IsNullOrEmpty(ev.Holiday))
            {
                var occ = Countdown.Occurrences(ev, now, 5).ToList();
                s = occ.Count > 0 ? occ[0] : ev.Date;
                rdates = occ.Skip(1).ToList();
            }
            else
                s = ev.AllDay ? ev.Date.Date : ev.Date;
            // All-day events use DATE values with an exclusive DTEND one day later; timed events
            // are written as floating local times, with no TZID or Z, lasting one hour.
            if (ev.AllDay)
            {
                Line("DTSTART;VALUE=DATE:" + s.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                Line("DTEND;VALUE=DATE:" + s.AddDays(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                if (rdates.Count > 0) Line("RDATE;VALUE=DATE:"
                    + string.Join(",", rdates.Select(d => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture))));
            }
            else
            {
                Line("DTSTART:" + s.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
                Line("DTEND:" + s.AddHours(1).ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
                if (rdates.Count > 0) Line("RDATE:"
                    + string.Join(",", rdates.Select(d => d.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture))));
            }
            // RRULE is written only for non-holiday events, because holidays already list explicit
            // RDATEs.
            if (string.IsNullOrEmpty(ev.Holiday))
            {
                var rule = ExportRule(ev.Repeat, s);
                if (rule != null) Line("RRULE:" + rule);
            }
            Line("SUMMARY:" + Escape(ev.Title));
            if (!string.IsNullOrWhiteSpace(ev.Note)) Line("DESCRIPTION:" + Escape(ev.Note));
            // The X-UNTIL-* lines carry app-only fields; on import their presence also decides
            // whether absent SINCE and HOLIDAY values clear a prior event's values.
            Line("X-UNTIL-EMOJI:" + Escape(ev.Emoji));
            Line("X-UNTIL-GRADIENT:" + ev.Gradient.ToString(CultureInfo.InvariantCulture));
            Line("X-UNTIL-CATEGORY:" + Categories.Of(ev.Category).Key);
            if (ev.SinceYear is int since)
                Line("X-UNTIL-SINCE:" + since.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(ev.Holiday))
                Line("X-UNTIL-HOLIDAY:" + ev.Holiday);
            Line("END:VEVENT");
        }
        Line("END:VCALENDAR");
        return sb.ToString();
    }
    /// <summary>应用自己的重复规则的 RRULE；仅在非节假日时导出。</summary>
    private static string? ExportRule(Repeat repeat, DateTime start)
    {
        switch (repeat)
        {
            case Repeat.Daily: return "FREQ=DAILY";
            case Repeat.Weekly: return "FREQ=WEEKLY";
            case Repeat.Monthly:
                // 起始日 31 → 每月最后一天；起始日 29/30 → 28..起始日中当月存在的最后一天。
                if (start.Day == 31) return "FREQ=MONTHLY;BYMONTHDAY=-1";
                // For start day 30, Range(28, 3) yields "28,29,30" and BYSETPOS=-1 picks the last
                // of those that exists, so February gets its 28th or 29th and other months the
                // 30th.
                if (start.Day >= 29)
                    return "FREQ=MONTHLY;BYMONTHDAY="
                        + string.Join(",", Enumerable.Range(28, start.Day - 27).Select(d => d.ToString(CultureInfo.InvariantCulture)))
                        + ";BYSETPOS=-1";
                return "FREQ=MONTHLY";
            // 2 月 29 日的年度事件用 BYMONTHDAY=-1，非闰年落在 2 月 28 日。
            case Repeat.Yearly:
                if (start.Month == 2 && start.Day == 29) return "FREQ=YEARLY;BYMONTH=2;BYMONTHDAY=-1";
                return "FREQ=YEARLY";
            default: return null; // None
        }
    }
    /// <summary>
    /// Same as the overload below, with the local clock as the reference time for deciding which
    /// occurrences have ended.
    /// </summary>
    public static List<CountEvent> ImportIcs(string text, IReadOnlyList<CountEvent> existing) =>
        ImportIcs(text, existing, DateTime.Now);
    /// <summary>
    /// A small state machine: cur is non-null only between BEGIN:VEVENT and END:VEVENT, nested
    /// tracks BEGIN/END depth inside the event, and gradient keeps rising across events so new ones
    /// take successive palette colors.
    /// </summary>
    public static List<CountEvent> ImportIcs(string text, IReadOnlyList<CountEvent> existing, DateTime now)
    {
        var list = new List<CountEvent>();
        var lines = Unfold(text);
        Dictionary<string, (string Params, string Value)>? cur = null;
        int gradient = 0, nested = 0;
        foreach (var raw in lines)
        {
            var line = raw.TrimEnd();
            // A new BEGIN:VEVENT discards any unfinished event and resets the nesting depth.
            if (line.Equals("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase)) { cur = new(StringComparer.OrdinalIgnoreCase); nested = 0; continue; }
            if (line.Equals("END:VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                if (cur != null)
                {
                    var ev = FromVevent(cur, ref gradient, existing, now);
                    // Drops the event if a different existing event already has the same title and
                    // date, or if this import already produced one with the same Id or the same
                    // title and date; an event whose Id matches an existing one passes, which lets
                    // a re-import update it.
                    if (ev is not null
                        && !existing.Any(x => x.Id != ev.Id && x.Title == ev.Title && x.Date == ev.Date)
                        && !list.Any(x => x.Id == ev.Id || (x.Title == ev.Title && x.Date == ev.Date)))
                        list.Add(ev);
                }
                cur = null;
                if (list.Count >= MaxImport) break;
                continue;
            }
            if (cur == null) continue;
            // A block inside the event, such as a VALARM, has properties of its own, not the event's.
            if (line.StartsWith("BEGIN:", StringComparison.OrdinalIgnoreCase)) { nested++; continue; }
            if (line.StartsWith("END:", StringComparison.OrdinalIgnoreCase)) { nested--; continue; }
            if (nested > 0) continue;
            // Splits at the first colon outside double quotes, so a quoted parameter value
            // containing a colon stays in the name part; a result of 0 (empty name) or -1 skips
            // the line.
            int colon = IndexOfValueColon(line);
            if (colon <= 0) continue;
            var key = line.Substring(0, colon);
            var value = line.Substring(colon + 1);
            int semi = key.IndexOf(';');
            var name = semi < 0 ? key : key.Substring(0, semi);
            var pars = semi < 0 ? "" : key.Substring(semi + 1);
            // Only the first value of each property name is kept, with names compared
            // case-insensitively by the dictionary's comparer.
            if (!cur.ContainsKey(name)) cur[name] = (pars, value);
        }
        return list;
    }
    /// <summary>
    /// Returns null without DTSTART, a non-blank SUMMARY or a parsable start. Otherwise it starts
    /// from a copy of the existing event with the recognized UID, or from a new event with default
    /// emoji, category Other and the next gradient index, then overlays the calendar fields.
    /// </summary>
    private static CountEvent? FromVevent(Dictionary<string, (string Params, string Value)> p, ref int gradient,
        IReadOnlyList<CountEvent> existing, DateTime now)
    {
        if (!p.TryGetValue("DTSTART", out var start)) return null;
        var title = p.TryGetValue("SUMMARY", out var s) ? Unescape(s.Value).Trim() : "";
        if (title.Length == 0) return null;
        if (!TryParseIcsDate(start.Params, start.Value, out var date, out var allDay)) return null;
        // UID 以 "@until" 结尾且前缀为 1–64 个字母数字时才沿用
        string? ourId = null;
        if (p.TryGetValue("UID", out var u))
        {
            var uid = u.Value.Trim();
            if (uid.EndsWith("@until", StringComparison.OrdinalIgnoreCase))
            {
                // Strips the six characters of "@until", so "a1b2@until" gives the stem "a1b2".
                var stem = uid[..^6];
                if (stem.Length is > 0 and <= 64 && stem.All(char.IsLetterOrDigit))
                    ourId = stem;
            }
        }
        var prior = ourId == null ? null : existing.FirstOrDefault(x => x.Id == ourId);
        // 已有同 UID 条目时在其副本上更新
        var e = prior?.Clone(false) ?? new CountEvent
        {
            Created = now,
            Emoji = "📅",
            Category = Until.Models.Category.Other,
            Gradient = gradient++ % Palette.Count
        };
        if (ourId != null) e.Id = ourId;
        // Any X-UNTIL-* property marks the file as written by this app, which turns an absent
        // SINCE or HOLIDAY line into a deliberate clear.
        bool meta = p.Keys.Any(k => k.StartsWith("X-UNTIL-", StringComparison.OrdinalIgnoreCase));
        e.Title = Clip(title, 60);
        e.Date = date;
        e.AllDay = allDay;
        e.Note = p.TryGetValue("DESCRIPTION", out var d) ? Clip(Unescape(d.Value), 500) : "";
        // Reset before ApplyRule, so an event with no RRULE, or with a rule that cannot be
        // expressed, ends up non-repeating even when a prior copy repeated.
        e.Repeat = Repeat.None;
        if (p.TryGetValue("RRULE", out var rr)) ApplyRule(e, rr.Value, now);
        if (p.TryGetValue("X-UNTIL-EMOJI", out var em))
        {
            var emoji = Unescape(em.Value).Trim();
            // Only emoji of 1 to 16 UTF-16 units replace the default or prior value.
            if (emoji is { Length: > 0 and <= 16 }) e.Emoji = emoji;
        }
        if (p.TryGetValue("X-UNTIL-GRADIENT", out var gr) && int.TryParse(gr.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var g))
            e.Gradient = Math.Clamp(g, 0, Palette.Count - 1);
        if (p.TryGetValue("X-UNTIL-CATEGORY", out var cat)
            && Categories.FromKey(cat.Value.Trim()) is { } info)
            e.Category = info.Value;
        if (p.TryGetValue("X-UNTIL-SINCE", out var si)
            && int.TryParse(si.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var yr)
            && yr is > 0 and < 9000)
            e.SinceYear = yr;
        else if (meta || prior is null)
            e.SinceYear = null; // 有元数据或为新条目时才清空，否则保留原值
        // 节假日同样只在有元数据或为新条目时清空
        if (p.TryGetValue("X-UNTIL-HOLIDAY", out var ho)
            && Holidays.All.Any(h => h.Key == ho.Value.Trim()))
            e.Holiday = ho.Value.Trim();
        else if (meta || prior is null)
            e.Holiday = null;
        // A recognized holiday forces yearly repeat whatever ApplyRule decided.
        if (!string.IsNullOrEmpty(e.Holiday)) e.Repeat = Repeat.Yearly;
        return e;
    }
    /// <summary>
    /// Sets e.Repeat only when the rule matches a plain app repeat. A COUNT/UNTIL series whose last
    /// occurrence has ended collapses to that date; multi-day weekly rules move to the next unended
    /// matching day; INTERVAL above 1 moves to the first unended occurrence. Any other rule leaves
    /// the date as parsed.
    /// </summary>
    private static void ApplyRule(CountEvent e, string rrule, DateTime now)
    {
        // 规则部件 key 大小写无关，值统一转大写。
        var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in rrule.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var k = p.IndexOf('=');
            // Parts without '=' or with an empty name are ignored; a repeated name keeps its last
            // value.
            if (k > 0) parts[p[..k].Trim()] = p[(k + 1)..].Trim().ToUpperInvariant();
        }
        var freq = parts.GetValueOrDefault("FREQ") switch
        {
            "DAILY" => Repeat.Daily,
            "WEEKLY" => Repeat.Weekly,
            "MONTHLY" => Repeat.Monthly,
            "YEARLY" => Repeat.Yearly,
            _ => Repeat.None
        };
        if (freq == Repeat.None) return;
        // INTERVAL falls back to 1 when absent, non-numeric or not positive.
        int interval = parts.TryGetValue("INTERVAL", out var iv) && int.TryParse(iv, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 1;
        var start = e.Date;
        // A single weekday code moves the start forward to that weekday: from a Thursday (4) with
        // BYDAY=MO (1), (1 - 4 + 7) % 7 = 4 days later is Monday. A list such as "MO,WE" is not in
        // WeekdayCodes, so want is -1 and nothing moves.
        if (freq == Repeat.Weekly && parts.TryGetValue("BYDAY", out var byday))
        {
            int want = Array.IndexOf(WeekdayCodes, byday); // 0=SU
            if (want >= 0) { start = start.AddDays((want - (int)start.DayOfWeek + 7) % 7); e.Date = start; }
        }
        // 当月末按起始日所在月份计算
        int lastDay = DateTime.DaysInMonth(start.Year, start.Month);
        // 月几号命中：单日与起始日相同 / -1 且起始日为月末 / BYSETPOS=-1 时的 28..起始日列表
        bool MonthDayFits(string v)
        {
            var list = v.Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (list.Length == 1 && list[0] == start.Day.ToString(CultureInfo.InvariantCulture)) return true;
            if (list.Length == 1 && list[0] == "-1") return start.Day == lastDay;
            if (parts.GetValueOrDefault("BYSETPOS") == "-1" && start.Day >= 28)
                return list.SequenceEqual(Enumerable.Range(28, start.Day - 27).Select(x => x.ToString(CultureInfo.InvariantCulture)));
            return false;
        }
        // k-th occurrence (0-based) of the plain FREQ and INTERVAL series from start, ignoring BY*
        // parts; DateTime.MaxValue serves as the sentinel when k is huge or the result leaves the
        // DateTime range.
        DateTime Nth(long k)
        {
            if (k > 10_000_000) return DateTime.MaxValue;
            try
            {
                long step = k * interval;
                return freq switch
                {
                    Repeat.Daily => start.AddDays(step),
                    Repeat.Weekly => start.AddDays(7L * step),
                    Repeat.Monthly => ClampedMonths(start, step),
                    _ => ClampedMonths(start, 12L * step)
                };
            }
            catch (ArgumentOutOfRangeException) { return DateTime.MaxValue; }
        }
        // All-day events end after their day; timed events end one hour after they start, matching
        // the one-hour DTEND written on export.
        bool Ended(DateTime occ) => e.AllDay ? occ.Date < now.Date : occ <= now.AddHours(-1);
        // orig stays true only while every BY* part restates what start already implies, such as
        // FREQ=WEEKLY;BYDAY=TH on a Thursday, so the rule equals a plain app repeat; any unknown
        // part makes it false.
        bool orig = true;
        foreach (var kv in parts)
        switch (kv.Key.ToUpperInvariant()) // 部件名大小写无关，见上
        {
            case "FREQ" or "WKST" or "INTERVAL" or "COUNT" or "UNTIL":
                continue;
            case "BYDAY": orig &= freq == Repeat.Weekly && kv.Value == WeekdayCodes[(int)start.DayOfWeek]; continue;
            case "BYMONTHDAY": orig &= freq is Repeat.Monthly or Repeat.Yearly && MonthDayFits(kv.Value); continue;
            case "BYMONTH": orig &= freq == Repeat.Yearly && kv.Value == start.Month.ToString(CultureInfo.InvariantCulture); continue;
            // BYSETPOS is accepted only as -1 together with BYMONTHDAY, the pairing ExportRule
            // writes for days 29 and 30.
            case "BYSETPOS": orig &= kv.Value == "-1" && parts.ContainsKey("BYMONTHDAY"); continue;
            default: orig = false; break;
        }
        // Repeat has no interval, so a plain repeat also needs INTERVAL 1.
        bool basic = orig && interval == 1;
        long? limit = parts.TryGetValue("COUNT", out var c) && long.TryParse(c, NumberStyles.Integer, CultureInfo.InvariantCulture, out var cn) && cn > 0 ? cn : null;
        // An 8-character UNTIL is parsed as a date, anything else as a date-time; an unparsable
        // value counts as no UNTIL.
        DateTime? until = parts.TryGetValue("UNTIL", out var u) && TryParseIcsDate(u.Length == 8 ? "VALUE=DATE" : "", u, out var ud, out _) ? ud : null;
        // 有 COUNT/UNTIL 且末次已结束时，把日期定在末次、不再重复
        if (limit is not null || until is not null)
        {
            // Without several BYDAY weekdays the last occurrence is Nth(COUNT - 1); without COUNT
            // it starts at MaxValue so that only UNTIL can lower it.
            var final = limit is long count ? Nth(count - 1) : DateTime.MaxValue;
            // A weekly rule with n BYDAY weekdays has n occurrences in every 7 days from the start,
            // so the last one is match (COUNT-1)%n + 1 from the first day of week (COUNT-1)/n. For
            // example, MO,WE,FR with COUNT=5 from a Monday ends on the second week's Wednesday.
            var weekdays = freq == Repeat.Weekly && interval == 1 && parts.TryGetValue("BYDAY", out var bd)
                ? bd.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => Array.IndexOf(WeekdayCodes, x)).Where(x => x >= 0).Distinct().ToList() : [];
            if (limit is not null && weekdays.Count > 1)
            {
                final = Nth((limit.Value - 1) / weekdays.Count);
                // Walks forward from the start of that week, counting down matching weekdays until
                // the r-th match after the first.
                for (long r = (limit.Value - 1) % weekdays.Count; final != DateTime.MaxValue; final = final.AddDays(1))
                    if (weekdays.Contains((int)final.DayOfWeek) && r-- == 0) break;
            }
            // lo advances while the next base occurrence still falls on or before UNTIL, for at
            // most 20000 steps; daily from the 1st with UNTIL on the 10th, both at midnight, stops
            // at lo = 9, the 10th.
            if (until is { } ut && ut < final)
            {
                long lo = 0;
                while (lo < 20000 && Nth(lo + 1) <= ut) lo++;
                final = Nth(lo);
                // With several BYDAY weekdays, the later matching days of that week up to UNTIL count too.
                for (var d = final.AddDays(1); weekdays.Count > 1 && d <= ut && d < Nth(lo + 1); d = d.AddDays(1))
                    if (weekdays.Contains((int)d.DayOfWeek)) final = d;
            }
            // Only a finished series collapses to its last date; an unfinished one falls through
            // to the mapping below.
            if (final != DateTime.MaxValue && Ended(final)) { e.Date = final; return; }
        }
        if (basic) { e.Repeat = freq; return; }
        // 每周多日：取最近一个未结束的匹配日，不设重复
        if (freq == Repeat.Weekly && interval == 1 && parts.TryGetValue("BYDAY", out var byd)
            && parts.Keys.All(k => k.ToUpperInvariant() is "FREQ" or "INTERVAL" or "BYDAY" or "COUNT" or "UNTIL" or "WKST"))
        {
            var codes = byd.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => Array.IndexOf(WeekdayCodes, x)).ToList();
            if (codes.Count > 0 && codes.All(x => x >= 0))
            {
                // 起点已过去时从今天算起
                var anchor = start > now ? start : now.Date.Add(start.TimeOfDay);
                for (int k = 0; k < 14; k++)
                {
                    var d = anchor.Date.AddDays(k).Add(start.TimeOfDay);
                    if (d >= start && codes.Contains((int)d.DayOfWeek) && !Ended(d)) { e.Date = d; return; }
                }
            }
            return;
        }
        // 间隔大于 1 的规则：跳到第一个未结束的发生，不设重复
        if (orig && interval > 1)
        {
            // Searches at most 20000 occurrences; a MaxValue result leaves the date unchanged.
            long lo = 0;
            while (lo < 20000 && Ended(Nth(lo))) lo++;
            var next = Nth(lo);
            if (next != DateTime.MaxValue) e.Date = next;
        }
        // 其余规则无法表示：保持原日期，不设重复
    }
    /// <summary>
    /// Adds months from the first of the month, then restores the day clamped to the target month's
    /// length, so the 31st plus one month lands on the 30th in a 30-day month. Milliseconds are
    /// dropped, and the guard throws the exception Nth catches while keeping the int cast in range.
    /// </summary>
    private static DateTime ClampedMonths(DateTime d, long months)
    {
        if (months > 108_000) throw new ArgumentOutOfRangeException(nameof(months)); // 月数过大视为越界
        var t = new DateTime(d.Year, d.Month, 1).AddMonths((int)months);
        return new DateTime(t.Year, t.Month, Math.Min(d.Day, DateTime.DaysInMonth(t.Year, t.Month)), d.Hour, d.Minute, d.Second);
    }
    /// <summary>
    /// Index order matches DayOfWeek, Sunday = 0, so (int)DayOfWeek indexes this array directly.
    /// </summary>
    private static readonly string[] WeekdayCodes = ["SU", "MO", "TU", "WE", "TH", "FR", "SA"];
    /// <summary>
    /// A value is all-day when the parameters say VALUE=DATE but not VALUE=DATE-TIME, or when the
    /// value is exactly 8 characters; only its first 8 characters are parsed as yyyyMMdd.
    /// </summary>
    private static bool TryParseIcsDate(string pars, string value, out DateTime date, out bool allDay)
    {
        value = value.Trim();
        allDay = pars.Contains("VALUE=DATE", StringComparison.OrdinalIgnoreCase)
            && !pars.Contains("VALUE=DATE-TIME", StringComparison.OrdinalIgnoreCase)
            || value.Length == 8;
        if (allDay)
            return DateTime.TryParseExact(value.Length >= 8 ? value[..8] : value, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        // A trailing Z means UTC, which is converted to local time; otherwise a TZID the system
        // can resolve converts from that zone, and an unknown id leaves the time as local wall
        // time because the exception is swallowed.
        bool utc = value.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
        if (!DateTime.TryParseExact(utc ? value[..^1] : value, ["yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm"],
            CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            return false;
        if (utc)
            date = DateTime.SpecifyKind(date, DateTimeKind.Utc).ToLocalTime();
        else
        {
            // 优先 TZID 参数做时区换算；不识别则按本地时间
            var tzid = pars.Split(';').Select(x => x.Split('=')).FirstOrDefault(x => x.Length == 2 && x[0].Equals("TZID", StringComparison.OrdinalIgnoreCase))?[1]?.Trim('"');
            if (!string.IsNullOrEmpty(tzid))
            {
                try
                {
                    var from = TimeZoneInfo.FindSystemTimeZoneById(tzid);
                    date = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), from, TimeZoneInfo.Local);
                }
                catch { }
            }
        }
        // 统一为去掉秒的本地墙钟时间（DateTimeKind.Unspecified）
        if (!allDay) date = DateTime.SpecifyKind(new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0), DateTimeKind.Unspecified);
        return true;
    }
    /// <summary>属性名/参数与值之间的分隔冒号：第一个不在引号内的冒号</summary>
    private static int IndexOfValueColon(string line)
    {
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            // Each quote toggles the state, so an unmatched quote hides every later colon and the
            // result is -1.
            if (c == '"') quoted = !quoted;
            else if (c == ':' && !quoted) return i;
        }
        return -1;
    }
    /// <summary>行折叠：续行以空格/制表符开头</summary>
    private static List<string> Unfold(string text)
    {
        var list = new List<string>();
        // Normalizes CRLF and lone CR to LF first; a continuation line loses exactly one leading
        // space or tab and joins the previous line, but one at the very start is kept as its own
        // line.
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t') && list.Count > 0)
                list[^1] += raw.Substring(1);
            else
                list.Add(raw);
        }
        return list;
    }
    /// <summary>
    /// Backslashes are doubled first so the escapes added afterwards are not doubled again;
    /// newlines become \n and stray CRs are removed.
    /// </summary>
    private static string Escape(string s) => (s ?? "")
        .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
        .Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "");
    /// <summary>
    /// A backslash followed by n or N becomes a newline, and any other escaped character is kept
    /// literally, so "\;" gives ";" and "\\" gives a single backslash; a trailing lone backslash is
    /// kept as is.
    /// </summary>
    private static string Unescape(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '\\' && i + 1 < s.Length)
            {
                char n = s[++i];
                sb.Append(n is 'n' or 'N' ? '\n' : n);
            }
            else sb.Append(c);
        }
        return sb.ToString();
    }
    /// <summary>行折叠（75 字节上限，续行首空格）：按文本元素切分，不劈开组合字符。≤75 字节的行原样返回</summary>
    private static string Fold(string line)
    {
        if (System.Text.Encoding.UTF8.GetByteCount(line) <= 75) return line;
        var sb = new StringBuilder();
        int bytes = 0;
        var it = StringInfo.GetTextElementEnumerator(line);
        bool firstPhysical = true;
        while (it.MoveNext())
        {
            string el = it.GetTextElement();
            int n = System.Text.Encoding.UTF8.GetByteCount(el);
            int limit = firstPhysical ? 75 : 74; // 续行第一字节是 " "，内容上限 74
            // An 80-byte ASCII line becomes 75 bytes, CRLF and a space, then the last 5 bytes; no
            // CRLF is added at the end because Line appends it.
            if (bytes + n > limit) { sb.Append("\r\n "); bytes = 0; firstPhysical = false; }
            sb.Append(el);
            bytes += n;
        }
        return sb.ToString();
    }
}
