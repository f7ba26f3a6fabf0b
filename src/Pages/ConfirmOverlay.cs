/*
 * A reusable confirmation dialog: Ask sets the title, message and confirm-button text, stores the
 * callback and shows the sheet. Confirm takes the stored callback, closes, then runs it through
 * Ui.Safe, while cancel or any other Close discards it.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using System.Text.Json;

namespace Until.Pages;

public sealed class ConfirmOverlay : Overlay
{
    private readonly Label _title, _message;
    private readonly Button _yes, _no;
    /// <summary>
    /// Pending action from the latest Ask, cleared on every Close so a later dismissal cannot run a
    /// stale callback.
    /// </summary>
    private Action? _onYes;

    public ConfirmOverlay(MainPage host) : base(host, 460)
    {
        var stack = new VerticalStackLayout
        {
            Spacing = 12, Padding = new Thickness(24, 22, 24, 20),
            Children =
            {
                (_title   = new Label { AutomationId = "Cf_Title",   FontSize = 19, FontAttributes = FontAttributes.Bold,
                                        TextColor = Theme.Text, LineBreakMode = LineBreakMode.WordWrap }),
                (_message = new Label { AutomationId = "Cf_Message", FontSize = 14,
                                        TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap }),
                new HorizontalStackLayout
                {
                    Spacing = 10, HorizontalOptions = LayoutOptions.End, Margin = new Thickness(0, 10, 0, 0),
                    Children =
                    {
                        (_no  = Ui.Ghost ("Cf_No",  L.T("ACT_CANCEL"), Close)),
                        (_yes = Ui.Danger("Cf_Yes", L.T("ACT_DELETE"), Confirm)),
                    },
                },
            },
        };
        var scroll = new ScrollView { Content = stack };
        Sheet.Content = scroll;
        FitToContent(scroll, stack, 0);
    }

    /// <summary>
    /// Initial focus goes to the cancel button rather than the destructive one.
    /// </summary>
    public override View? InitialFocus => _no;

    public void Ask(string title, string message, string yesText, Action onYes)
    {
        _title.Text = title; _message.Text = message; _yes.Text = yesText; _onYes = onYes;
        ShowSheet(); Fit();
    }

    private void Confirm()
    {
        // The callback is copied first because the overridden Close nulls the field, and Close is
        // called before the callback runs.
        var callback = _onYes; _onYes = null;
        Close();
        if (callback != null) Ui.Safe(callback);
    }

    public override void Close() { _onYes = null; base.Close(); }
}
