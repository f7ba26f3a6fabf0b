// Stand-in for the Plugin.Maui.Audio package, which NuGet does not serve here. There is no
// audio device on these machines: a player reads the WAV header for the sound's length, prints
// one line instead of sounding, and ends once that time has passed.
namespace Plugin.Maui.Audio;

public interface IAudioPlayer : IDisposable
{
    double Volume { get; set; }
    event EventHandler PlaybackEnded;
    void Play();
}

public interface IAudioManager
{
    IAudioPlayer CreatePlayer(Stream audioStream);
}

public sealed class AudioManager : IAudioManager
{
    public static IAudioManager Current { get; } = new AudioManager();

    public IAudioPlayer CreatePlayer(Stream audioStream) => new AudioPlayer(audioStream);
}

sealed class AudioPlayer : IAudioPlayer
{
    readonly Stream _stream;
    Timer? _timer;

    public AudioPlayer(Stream stream) => _stream = stream;

    public double Volume { get; set; } = 1;

    public event EventHandler? PlaybackEnded;

    public void Play()
    {
        var ms = WavMilliseconds(_stream);
        Console.WriteLine($"sound: {ms} ms at volume {Volume.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        _timer = new Timer(_ => PlaybackEnded?.Invoke(this, EventArgs.Empty), null, ms, Timeout.Infinite);
    }

    /// The length of a RIFF/WAVE stream: the data chunk's size over the format's bytes a second.
    static long WavMilliseconds(Stream s)
    {
        using var r = new BinaryReader(s, System.Text.Encoding.ASCII, leaveOpen: true);
        if (new string(r.ReadChars(4)) != "RIFF") return 0;
        r.ReadInt32();
        if (new string(r.ReadChars(4)) != "WAVE") return 0;
        long byteRate = 0;
        while (s.Position + 8 <= s.Length)
        {
            var id = new string(r.ReadChars(4));
            long size = r.ReadUInt32();
            if (id == "fmt ")
            {
                r.ReadInt16(); r.ReadInt16(); r.ReadInt32();
                byteRate = r.ReadInt32();
                s.Seek(size - 12, SeekOrigin.Current);
            }
            else if (id == "data")
                return byteRate > 0 ? size * 1000 / byteRate : 0;
            else
                s.Seek(size + (size & 1), SeekOrigin.Current);
        }
        return 0;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _stream.Dispose();
    }
}
