/*
 * Builds a scrolling sheet with a gradient header, an optional reason notice, a feature checklist,
 * a price line, a web purchase button, a hidden restore button, a licence-key entry and a status
 * line. Open stores the reason key and calls Refresh, which sets each text, visibility and enabled
 * state from ProManager.IsPro and _busy and then refits the sheet. Subscribe and Restore are async
 * and guarded by _busy, which disables their buttons while awaiting. Afterwards they refresh only
 * if the sheet is still open. Activate runs synchronously and, on success, closes the sheet after
 * a short delay.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Until.Models;
using Until.Services;

namespace Until.Pages;

/// The Pro upgrade pitch / manage page: a strong pitch when free, restore/re-download when already Pro.
public sealed class ProSheet : Overlay
{
    /// <summary>
    /// Each key supplies both a label's text and its automation id, so the first key's label gets
    /// the id Pro_F1, the second Pro_F2, and so on.
    /// </summary>
    public static readonly string[] FeatureKeys =
    {
        "PRO_F1","PRO_F2","PRO_F3","PRO_F4","PRO_F5","PRO_F6","PRO_F7"
    };

    private readonly Label _title, _tagline, _reason, _price, _status;
    private readonly Button _subscribe, _restore, _close, _activate;
    private readonly Entry _keyEntry;
    private readonly Label _keyLabel;
    private readonly Border _reasonBox;
    /// <summary>
    /// _reasonKey is the localisation key explaining why the sheet opened, and null hides the
    /// notice. _busy is true while a purchase or restore is being awaited.
    /// </summary>
    private string? _reasonKey;
    private bool _busy;

    public ProSheet(MainPage host) : base(host, 520)
    {
        var root = new VerticalStackLayout { Spacing = 0 };

        // Gradient header, with a close button pinned to its corner.
        var head = new Grid { Padding = new Thickness(24, 24, 24, 20) };
        head.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
            GradientStops = new GradientStopCollection
            {
                new GradientStop(Color.FromArgb("#3B3F9E"), 0),
                new GradientStop(Color.FromArgb("#1E2140"), 1)
            }
        };
        var brand = new VerticalStackLayout { Spacing = 6 };
        var titleRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 10, Margin = new Thickness(0, 0, 36, 0),
        };
        var crown = Ui.Glyph(Theme.GStarFill, 22, Theme.ProGold);
        crown.VerticalOptions = LayoutOptions.Start; crown.Margin = new Thickness(0, 3, 0, 0);
        titleRow.Add(crown, 0, 0);
        _title = new Label
        {
            AutomationId = "Pro_Title", FontSize = 22, FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation,
        };
        titleRow.Add(_title, 1, 0);
        brand.Add(titleRow);
        _tagline = new Label { FontSize = 14, TextColor = Theme.OnGradientMuted, LineBreakMode = LineBreakMode.TailTruncation };
        brand.Add(_tagline);
        head.Add(brand);
        _close = Ui.Icon("Pro_Close", Theme.GClose, L.T("ACT_CLOSE") + " (Esc)", Close, glass: true);
        _close.HorizontalOptions = LayoutOptions.End; _close.VerticalOptions = LayoutOptions.Start;
        // Negative margins pull the button into the header's padding, toward its corner.
        _close.Margin = new Thickness(0, -10, -10, 0);
        head.Add(_close);
        root.Add(head);

        // Body.
        var body = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(24, 18, 24, 22) };
        _reason = new Label { FontSize = 14, TextColor = Theme.Text, LineBreakMode = LineBreakMode.TailTruncation, AutomationId = "Pro_Reason" };
        _reasonBox = new Border { Style = Theme.S("NoticeBorder"), Content = _reason };
        body.Add(_reasonBox);

        var feats = new VerticalStackLayout { Spacing = 10 };
        for (int i = 0; i < FeatureKeys.Length; i++)
        {
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 12,
            };
            row.Add(Ui.Glyph(Theme.GCheck, 14, Theme.Success), 0, 0);
            row.Add(new Label
            {
                AutomationId = "Pro_F" + (i + 1),
                Text = L.T(FeatureKeys[i]), FontSize = 14, TextColor = Theme.Text, LineBreakMode = LineBreakMode.TailTruncation
            }, 1, 0);
            feats.Add(row);
        }
        body.Add(feats);

        _price = new Label { AutomationId = "Pro_Price", FontSize = 13, TextColor = Theme.Muted, Margin = new Thickness(0, 4, 0, 0) };
        body.Add(_price);
        _subscribe = Ui.Primary("Pro_Subscribe", L.T("PRO_SUBSCRIBE"), Subscribe);
        // The label set by Ui.Primary is replaced straight away, so the visible text is
        // PRO_BUY_WEB.
        _subscribe.Text = L.T("PRO_BUY_WEB"); // Pro is purchased once, at the website.
        _subscribe.HorizontalOptions = LayoutOptions.Fill; _subscribe.MinimumHeightRequest = 44;
        body.Add(_subscribe);
        _restore = Ui.Secondary("Pro_Restore", L.T("PRO_RESTORE"), Restore);
        _restore.HorizontalOptions = LayoutOptions.Fill;
        // Refresh changes only the enabled state of this button and never its visibility.
        _restore.IsVisible = false;
        body.Add(_restore);

        _keyLabel = new Label { Text = L.T("PRO_KEY_TITLE"), FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.TailTruncation, Margin = new Thickness(0, 6, 0, 0) };
        body.Add(_keyLabel);
        _keyEntry = new Entry { AutomationId = "Pro_Key", Placeholder = "BPL1-…", IsSpellCheckEnabled = false,
                                IsTextPredictionEnabled = false, ReturnType = ReturnType.Go };
        // Pressing return in the entry runs the same Activate as the button.
        _keyEntry.Completed += (_, _) => Activate();
        body.Add(_keyEntry);
        _activate = Ui.Secondary("Pro_Activate", L.T("PRO_KEY_ACTIVATE"), Activate);
        _activate.HorizontalOptions = LayoutOptions.Fill;
        body.Add(_activate);

        _status = new Label { AutomationId = "Pro_Status", FontSize = 13, TextColor = Theme.Muted, IsVisible = false, HorizontalTextAlignment = TextAlignment.Center };
        body.Add(_status);
        root.Add(body);

        var scroll = new ScrollView { Content = root };
        Sheet.Content = scroll;
        // The ScrollView lets tall content scroll, while FitToContent sizes the sheet to the stack
        // inside it.
        FitToContent(scroll, root);
    }

    public override View InitialFocus => _close;

    public void Open(string? reasonKey)
    {
        // The status is hidden on each open, so a result from an earlier visit does not linger.
        _reasonKey = reasonKey;
        _status.IsVisible = false;
        Refresh();
        ShowSheet();
    }

    public void Refresh()
    {
        bool pro = ProManager.IsPro;
        _title.Text = pro ? L.T("PRO_ACTIVE_TITLE") : L.T("PRO_TITLE");
        _tagline.Text = pro ? L.T("PRO_ACTIVE_TEXT") : L.T("PRO_TAGLINE");
        // The notice shows only for free users who came with a reason. Its text is still updated
        // whenever a key is set.
        _reasonBox.IsVisible = !pro && _reasonKey is not null;
        if (_reasonKey is not null) _reason.Text = L.T(_reasonKey);
        _price.Text = L.F("PRO_WEB_PRICE_FMT", WebLicense.Price);
        // The key label, entry, activate button, price and buy button all appear only when not
        // Pro.
        _keyLabel.IsVisible = _keyEntry.IsVisible = _activate.IsVisible = !pro;
        _price.IsVisible = !pro;
        _subscribe.IsVisible = !pro; _subscribe.IsEnabled = !_busy;
        _restore.IsEnabled = !_busy;
        // Fit runs last because the visibility changes above alter the sheet's height.
        Fit();
    }

    private async void Subscribe()
    {
        if (_busy) return;
        // Refresh runs before the await so both buttons are disabled for the whole purchase.
        _busy = true; Refresh();
        try
        {
            var (ok, error) = await ProManager.PurchaseAsync();
            // On success a toast shows for 2600 ms and the sheet closes. On failure the returned
            // error text is shown.
            if (ok) { Host.Toast(L.T("PRO_WELCOME"), 2600); Close(); }
            else { _status.Text = error; _status.IsVisible = true; }
        }
        catch { _status.Text = L.T("PRO_NOT_COMPLETED"); _status.IsVisible = true; }
        finally { _busy = false; if (IsOpen) Refresh(); }
    }

    private void Activate()
    {
        bool ok = ProManager.ActivateKey(_keyEntry.Text);
        _status.Text = ok ? L.T("PRO_RESTORED") : L.T("PRO_KEY_BAD");
        _status.IsVisible = true;
        // Refresh after activation switches the sheet to its Pro layout when the key was accepted.
        Refresh();
        // The 1.2 s delay leaves the success message readable, and the IsOpen check skips the
        // close if the user already dismissed the sheet.
        if (ok) Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(1.2), () => { if (IsOpen) Close(); });
    }

    private async void Restore()
    {
        if (_busy) return;
        _busy = true; Refresh();
        try
        {
            bool ok = await ProManager.RestoreAsync();
            _status.Text = ok ? L.T("PRO_RESTORED") : L.T("PRO_RESTORE_NONE");
            // Fit runs because showing the status changes the height. The finally block then
            // refreshes again to re-enable the buttons.
            _status.IsVisible = true; Fit();
        }
        catch { _status.Text = L.T("PRO_RESTORE_NONE"); _status.IsVisible = true; }
        finally { _busy = false; if (IsOpen) Refresh(); }
    }
}
