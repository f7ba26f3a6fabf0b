using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace Until.Services;

/// <summary>Speaks cues through the platform text-to-speech voices. New
/// speech cuts the previous utterance; failures are silent. Uses an
/// installed voice for the UI language, falling back to English when
/// none is installed.</summary>
public static class SpeechService
{
    private static CancellationTokenSource _cts;
    private static IEnumerable<Locale> _locales;
    private static Locale _voice;
    private static string _resolvedFor = "";
    private static string _voiceLang = "en";

    /// <summary>Language of the voice that actually speaks (== L.Code, or
    /// "en" when the UI language has no installed voice).</summary>
    public static string PhraseLanguage => _voiceLang;

    public static async Task PrepareAsync()
    {
        // Resolved once per UI language; the installed locale list is fetched only once and reused
        // after a language change.
        if (_resolvedFor == L.Code && _locales is not null) return;
        try
        {
            _locales ??= await TextToSpeech.Default.GetLocalesAsync();
        }
        catch
        {
            // With no locales, no voice is picked and speech falls back to the device default
            // voice.
            _locales = Array.Empty<Locale>();
        }
        var want = L.Culture.TwoLetterISOLanguageName.ToLowerInvariant();
        // Exact culture name first ("pt-BR"), then any voice whose language starts with the
        // two-letter code ("pt").
        _voice = _locales.FirstOrDefault(l =>
                     string.Equals(l.Language, L.Culture.Name,
                         StringComparison.OrdinalIgnoreCase))
                 ?? _locales.FirstOrDefault(l =>
                     (l.Language ?? "").ToLowerInvariant().StartsWith(want));
        if (_voice is not null)
            _voiceLang = L.Code;
        else
        {
            // May still be null when no English voice exists; PhraseLanguage still reports "en".
            _voice = _locales.FirstOrDefault(l =>
                (l.Language ?? "").ToLowerInvariant().StartsWith("en"));
            _voiceLang = "en";
        }
        _resolvedFor = L.Code;
    }

    /// <summary>True when the device has any installed TTS voice at all —
    /// the "can it speak?" test.</summary>
    public static bool HasAnyVoice => _locales is not null && _locales.Any();

    public static void Speak(string text)
    {
        // Speech follows the sound mute setting and has no force override.
        if (SoundService.Muted || string.IsNullOrWhiteSpace(text)) return;
        _ = SpeakAsync(text);
    }

    private static async Task SpeakAsync(string text)
    {
        try
        {
            await PrepareAsync();
            // Cancelling the previous token cuts off the utterance still speaking before the new
            // one starts.
            _cts?.Cancel();
            var cts = new CancellationTokenSource();
            // Kept in a local so this call's own token is passed even if another call replaces
            // _cts meanwhile.
            _cts = cts;
            var opts = new SpeechOptions
            {
                Volume = (float)SoundService.Volume,
            };
            if (_voice is not null)
                opts.Locale = _voice; // else device default
            await TextToSpeech.Default.SpeakAsync(text, opts, cts.Token);
        }
        catch
        {
            // no TTS capability / cancelled
        }
    }

    public static void Stop()
    {
        try { _cts?.Cancel(); } catch { }
    }
}
