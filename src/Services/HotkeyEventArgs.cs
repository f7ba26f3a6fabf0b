namespace Until.Services;

/// <summary>A key chord reported by the platform bridge.</summary>
public sealed class HotkeyEventArgs : EventArgs
{
    /// <summary>
    /// All values are fixed at construction. Only Handled changes afterwards, so later code can see
    /// whether the chord was consumed.
    /// </summary>
    public HotkeyEventArgs(string key, bool ctrl, bool shift, bool alt, bool inTextBox)
    {
        Key = key;
        Ctrl = ctrl;
        Shift = shift;
        Alt = alt;
        InTextBox = inTextBox;
    }

    public string Key { get; }
    public bool Ctrl { get; }
    public bool Shift { get; }
    public bool Alt { get; }
    /// <summary>Whether a text box had focus when the chord was pressed.</summary>
    public bool InTextBox { get; }
    /// <summary>Set by a handler that consumed the chord.</summary>
    public bool Handled { get; set; }
}
