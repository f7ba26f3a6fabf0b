using Microsoft.Maui.Storage;
namespace Until.Services;

/// <summary>The store backend, chosen once; see IStoreService.</summary>
public static class Store
{
    public static IStoreService Service { get; } = new WebStoreService();
}

/// <summary>
/// Atomic JSON files under the app data directory.
/// </summary>
public static class JsonStore
{
    /// <summary>
    /// Shared by every place that reads or writes a store file.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        Converters = { new WallClockDateTimeConverter() }
    };

    static readonly object Gate = new();

    /// <summary>
    /// The path a store file lives at, for the few callers that need the raw
    /// bytes. Everything else goes through Load and Save, which exist so the
    /// rename dance and the bak fallback can not be forgotten at a call site.
    /// </summary>
    public static string PathOf(string name) => System.IO.Path.Combine(FileSystem.AppDataDirectory, name);

    /// <summary>
    /// Reads the store, falling back to the previous good copy that Save keeps.
    /// </summary>
    public static T? Load<T>(string name) where T : class
    {
        // Reads share the lock with Save, so a read never sees a half-finished replace.
        lock (Gate)
            foreach (var path in new[] { PathOf(name), PathOf(name) + ".bak" })
                try
                {
                    if (!System.IO.File.Exists(path)) continue;
                    var text = System.IO.File.ReadAllText(path);
                    // An empty file is skipped so the .bak copy is tried next.
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    var v = System.Text.Json.JsonSerializer.Deserialize<T>(text, Options);
                    if (v != null) return v;
                }
                catch { }
        return null;
    }

    /// <summary>
    /// Atomic replace; returns false on a transient failure (callers that
    /// hold the only-good-copy keep their own pending flag and retry, the way
    /// EventStore does).
    /// </summary>
    public static bool Save<T>(string name, T value)
    {
        lock (Gate)
        {
            try
            {
                System.IO.Directory.CreateDirectory(FileSystem.AppDataDirectory);
                var path = PathOf(name);
                var tmp = path + ".tmp";
                var bak = path + ".bak";
                // Writing the full content to a temp file first means the live file is never left
                // half-written.
                System.IO.File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(value, Options));
                if (System.IO.File.Exists(path))
                {
                    // Replace moves the old file to .bak in the same step, which Load falls back
                    // to.
                    try { System.IO.File.Replace(tmp, path, bak, true); }
                    catch
                    {
                        // Fallback when File.Replace fails.
                        System.IO.File.Copy(path, bak, true);
                        // The backup is copied before the new content overwrites the file, so a
                        // good older copy exists if this step fails.
                        System.IO.File.Copy(tmp, path, true);
                        System.IO.File.Delete(tmp);
                    }
                }
                else System.IO.File.Move(tmp, path);
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Writes a UTF-8 file into the exports folder, which is created here on
    /// demand, and returns its path.
    /// </summary>
    public static string WriteExport(string fileName, string content)
    {
        var dir = System.IO.Path.Combine(FileSystem.AppDataDirectory, "exports");
        System.IO.Directory.CreateDirectory(dir);
        var path = System.IO.Path.Combine(dir, fileName);
        System.IO.File.WriteAllText(path, content);
        return path;
    }
}
