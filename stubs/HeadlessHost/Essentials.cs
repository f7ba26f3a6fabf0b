// Stand-in for the platform's Essentials implementations, which these machines lack: plain
// working replacements, installed through the package's SetDefault or SetCurrent. Those setters
// are internal in the package, so they are reached by reflection.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace HeadlessHost;

public static class Essentials
{
    static bool _patched;

    public static void Install(HeadlessApp host, string dataDir)
    {
        Set(typeof(Preferences), "SetDefault", new JsonPreferences(Path.Combine(dataDir, "preferences.json")));
        Set(typeof(FileSystem), "SetCurrent", new HeadlessFileSystem(dataDir));
        Set(typeof(FilePicker), "SetDefault", new HeadlessFilePicker(host));
        Set(typeof(Clipboard), "SetDefault", host.Clipboard);
        Set(typeof(Launcher), "SetDefault", new HeadlessLauncher());
        Set(typeof(AppInfo), "SetCurrent", new HeadlessAppInfo());
        Set(typeof(DeviceInfo), "SetCurrent", new HeadlessDeviceInfo());
        Set(typeof(DeviceDisplay), "SetCurrent", new HeadlessDisplay());
        Set(typeof(TextToSpeech), "SetDefault", new HeadlessSpeech());
        PatchFiles();
    }

    static void Set(Type type, string setter, object implementation) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, new[] { implementation });

    /// The package's portable build throws where a platform reads a picked file or names its file
    /// types; these patches do that work plainly: a picked file is read from its path.
    static void PatchFiles()
    {
        if (_patched) return;
        _patched = true;
        var harmony = new Harmony("headless.files");
        harmony.Patch(typeof(FileBase).GetMethod(nameof(FileBase.OpenReadAsync)),
            prefix: new HarmonyMethod(typeof(Essentials), nameof(OpenRead)));
        foreach (var m in typeof(FilePickerFileType).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                     .Where(m => m.Name.StartsWith("Platform") && m.ReturnType == typeof(FilePickerFileType)))
            harmony.Patch(m, prefix: new HarmonyMethod(typeof(Essentials), nameof(FileType)));
    }

    static bool OpenRead(FileBase __instance, ref Task<Stream> __result)
    {
        __result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
        return false;
    }

    static bool FileType(ref FilePickerFileType __result)
    {
        __result = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            [DevicePlatform.WinUI] = Array.Empty<string>(),
        });
        return false;
    }
}

/// Preferences kept in a JSON file in the data folder, so settings survive a restart.
sealed class JsonPreferences : IPreferences
{
    readonly string _path;
    readonly object _gate = new();
    readonly JsonObject _values;

    public JsonPreferences(string path)
    {
        _path = path;
        try { _values = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject(); }
        catch { _values = new JsonObject(); }
    }

    static string Key(string key, string? sharedName) => string.IsNullOrEmpty(sharedName) ? key : sharedName + "/" + key;

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_gate) return _values.ContainsKey(Key(key, sharedName));
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_gate) { _values.Remove(Key(key, sharedName)); Save(); }
    }

    public void Clear(string? sharedName = null)
    {
        // Removes every key whatever sharedName is given, unlike MAUI's Preferences.Clear, which
        // clears only that shared container.
        lock (_gate) { _values.Clear(); Save(); }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_gate)
        {
            if (value is null) _values.Remove(Key(key, sharedName));
            else _values[Key(key, sharedName)] = JsonSerializer.SerializeToNode(value);
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_gate)
        {
            if (!_values.TryGetPropertyValue(Key(key, sharedName), out var node) || node is null) return defaultValue;
            try { return node.Deserialize<T>() ?? defaultValue; }
            catch { return defaultValue; }
        }
    }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, _values.ToJsonString());
    }
}

sealed class HeadlessFileSystem : IFileSystem
{
    public HeadlessFileSystem(string dataDir)
    {
        AppDataDirectory = dataDir;
        CacheDirectory = Path.Combine(dataDir, "cache");
    }

    public string CacheDirectory { get; }
    public string AppDataDirectory { get; }

    /// The app package's files are its Resources/Raw, copied beside the program.
    static string PackagePath(string filename) => Path.Combine(AppContext.BaseDirectory, filename);

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(PackagePath(filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));
}

/// Answers with the path given by `file PATH` before the click; with none the pick is cancelled.
sealed class HeadlessFilePicker : IFilePicker
{
    readonly HeadlessApp _host;

    public HeadlessFilePicker(HeadlessApp host) => _host = host;

    /// <summary>
    /// Options are ignored, so no file type filter or title applies, unlike the platform picker.
    /// </summary>
    public Task<FileResult?> PickAsync(PickOptions? options = null)
    {
        var path = _host.TakeFile();
        return Task.FromResult(path is null ? null : new FileResult(path));
    }

    public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null)
    {
        var one = await PickAsync(options);
        // Gives at most one file, where the platform picker can return several.
        return one is null ? Array.Empty<FileResult>() : new[] { one };
    }
}

/// The clipboard, kept in memory.
public sealed class HeadlessClipboard : IClipboard
{
    public string? Text { get; private set; }
    public bool HasText => !string.IsNullOrEmpty(Text);
    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        Text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(Text);
}

sealed class HeadlessLauncher : ILauncher
{
    /// <summary>
    /// Reports every URI as openable, and OpenAsync only prints and reports success, where the
    /// platform launcher asks the system.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        Console.WriteLine("open: " + uri);
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        Console.WriteLine("open: " + request.File?.FullPath);
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

/// Name and version of the app's assembly.
sealed class HeadlessAppInfo : IAppInfo
{
    static readonly AssemblyName App = typeof(Until.App).Assembly.GetName();

    public string PackageName => App.Name!;
    public string Name => App.Name!;
    public string VersionString => Version.ToString();
    public Version Version => App.Version ?? new Version(1, 0);
    public string BuildString => Version.Build.ToString(CultureInfo.InvariantCulture);
    public void ShowSettingsUI() => Console.WriteLine("open: settings");
    /// <summary>
    /// The theme is fixed at dark, where MAUI reports the system's theme setting.
    /// </summary>
    public AppTheme RequestedTheme => AppTheme.Dark;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

/// A desktop on the WinUI platform, the host this stands for.
sealed class HeadlessDeviceInfo : IDeviceInfo
{
    public string Model => "Headless";
    public string Manufacturer => "Headless";
    public string Name => Environment.MachineName;
    public string VersionString => Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

/// A 1920×1080 display at density 1.
sealed class HeadlessDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    /// <summary>
    /// Gives one fixed 1920 by 1080 display at 60 Hz. MainDisplayInfoChanged never fires and
    /// KeepScreenOn is only stored, where the platform reports the real displays and keeps the
    /// screen awake.
    /// </summary>
    public DisplayInfo MainDisplayInfo => new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60);
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

/// One English voice; speaking prints the text.
sealed class HeadlessSpeech : ITextToSpeech
{
    static readonly Locale English = (Locale)Activator.CreateInstance(typeof(Locale),
        BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { "en", "US", "English (United States)", "en-US" }, null)!;

    public Task<IEnumerable<Locale>> GetLocalesAsync() => Task.FromResult<IEnumerable<Locale>>(new[] { English });

    public Task SpeakAsync(string text, SpeechOptions? options = null, CancellationToken cancelToken = default)
    {
        // Prints and completes at once, ignoring options and the cancellation token, where the
        // platform speaks and completes when speech ends.
        Console.WriteLine("speak: " + text);
        return Task.CompletedTask;
    }
}
