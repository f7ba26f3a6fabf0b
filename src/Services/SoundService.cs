/*
 * Loads sound files from the app package into an in-memory byte cache and plays them without
 * waiting for the result. Play checks the saved mute flag unless forced, then PlayAsync fetches
 * bytes through the cache and creates a player on the main thread at the saved volume. Cache and
 * Playing share the lock Gate. Each player stays in Playing until its playback ends, when it is
 * removed and disposed.
 */
using Plugin.Maui.Audio;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace Until.Services;

/// <summary>Plays short sound one-shots from the app package. The file
/// bytes are cached in memory on first load; a missing file, or any
/// failure while playing, is simply silent.</summary>
public static class SoundService
{
    private static readonly Dictionary<string, byte[]> Cache = new();
    private static readonly HashSet<IAudioPlayer> Playing = new();
    private static readonly object Gate = new();

    public static double Volume
    {
        get => Preferences.Default.Get("sound_volume", 0.8);
        // Out-of-range values are clamped before saving, so 1.5 is stored as 1 and -0.2 as 0.
        set => Preferences.Default.Set("sound_volume",
            Math.Clamp(value, 0d, 1d));
    }

    public static bool Muted
    {
        get => Preferences.Default.Get("sound_muted", false);
        set => Preferences.Default.Set("sound_muted", value);
    }

    public static async Task PreloadAsync(IEnumerable<string> files)
    {
        foreach (var file in files)
            await LoadAsync(file);
    }

    private static async Task<byte[]> LoadAsync(string file)
    {
        lock (Gate)
        {
            // The lock is released before the file read because C# forbids await inside a lock.
            if (Cache.TryGetValue(file, out var hit)) return hit;
        }
        try
        {
            await using var s = await FileSystem.OpenAppPackageFileAsync(file);
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            var bytes = ms.ToArray();
            lock (Gate) Cache[file] = bytes;
            return bytes;
        }
        catch
        {
            // Failures are not cached, so a missing file is retried on every call.
            return null;
        }
    }

    public static void Play(string file, bool force = false)
    {
        if (Muted && !force) return;
        _ = PlayAsync(file);
    }

    private static async Task PlayAsync(string file)
    {
        byte[] bytes;
        try
        {
            bytes = await LoadAsync(file);
            if (bytes is null) return;
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                var player = AudioManager.Current.CreatePlayer(
                    new MemoryStream(bytes));
                player.Volume = Volume;
                lock (Gate) Playing.Add(player);
                player.PlaybackEnded += (_, _) =>
                {
                    // Removal and disposal happen only when playback ends; Playing holds the
                    // player until then.
                    lock (Gate) Playing.Remove(player);
                    try { player.Dispose(); } catch { }
                };
                player.Play();
            });
        }
        catch
        {
        }
    }
}
