using Until.Models;
using Until.Services;

namespace Until.Pages;

/// <summary>
/// Ряд плиток отсчёта (число и подпись единицы). Когда не хватает места - переносится на следующую строку.
/// </summary>
public sealed class TileRow : WrapLayout
{
    // Префикс AutomationId для чисел плиток.
    readonly string? _prefix;

    /// <summary>
    /// These hold the last applied sizes; new tiles built in Rebuild take them, and SetSizes
    /// compares against them.
    /// </summary>
    double _numSize, _capSize, _minWidth;

    // На градиенте плитки и подписи красятся под <see cref="Ink"/>; иначе - цвета обычного фона приложения.
    readonly bool _glass;

    /// <summary>
    /// Only read when _glass is set.
    /// </summary>
    Ink _ink = Ink.White;

    // Набор единиц текущих плиток; при его смене ряд перестраивается.
    string _signature = "";

    readonly List<(TileUnit Unit, Border Border, Label Num, Label Cap)> _tiles = new();

    public TileRow(string? prefix, double numSize, double capSize, double minTileWidth,
        bool glass = true, bool center = false, double gap = 10)
    {
        _prefix = prefix;
        _numSize = numSize; _capSize = capSize; _minWidth = minTileWidth;
        _glass = glass;
        Spacing = LineSpacing = gap;
        Center = center;
    }

    /// <summary>Имя единицы для AutomationId плитки.</summary>
    public static string UnitName(TileUnit u) => u switch
    {
        TileUnit.Years => "Years",
        TileUnit.Months => "Months",
        TileUnit.Weeks => "Weeks",
        TileUnit.Days => "Days",
        TileUnit.Hours => "Hours",
        TileUnit.Minutes => "Minutes",
        _ => "Seconds"
    };

    /// <summary>Цвет числа плитки: на стекле - из <see cref="Ink"/>, иначе из <c>Theme</c>.</summary>
    Color NumColor => _glass ? _ink.Text : Theme.Text;
    Color CapColor => _glass ? _ink.Muted : Theme.Muted;
    /// <summary>Фон плитки.</summary>
    Color TileColor => _glass ? _ink.Tile : Theme.Surface2;

    /// <summary>Задаёт <see cref="Ink"/> и перекрашивает существующие плитки.</summary>
    public void SetInk(Ink ink)
    {
        // This is a reference comparison, so an equal but distinct Ink instance still repaints
        // every tile.
        if (ReferenceEquals(ink, _ink)) return;
        _ink = ink;
        foreach (var t in _tiles)
        {
            t.Num.TextColor = NumColor;
            t.Cap.TextColor = CapColor;
            t.Border.BackgroundColor = TileColor;
        }
    }

    /// <summary>Задаёт размеры числа и подписи, минимальную ширину плитки и промежуток между плитками.
    /// Ничего не делает, если размер числа и ширина плитки почти не изменились.</summary>
    public void SetSizes(double numSize, double capSize, double minTileWidth, double gap)
    {
        // A change in only the caption size or the gap is ignored when number size and tile width
        // stay within half a point.
        if (Math.Abs(numSize - _numSize) < 0.5 && Math.Abs(minTileWidth - _minWidth) < 0.5) return;
        _numSize = numSize; _capSize = capSize; _minWidth = minTileWidth;
        foreach (var t in _tiles)
        {
            t.Num.FontSize = numSize;
            t.Cap.FontSize = capSize;
            t.Border.MinimumWidthRequest = minTileWidth;
            t.Border.Padding = Pad();
        }
        Spacing = LineSpacing = gap;
    }

    /// <summary>Подбирает размеры плиток под ширину ряда.</summary>
    /// <param name="inner">Внутренняя ширина ряда.</param>
    /// <param name="count">Число плиток.</param>
    /// <param name="maxNum">Наибольший размер шрифта числа.</param>
    /// <param name="maxTile">Наибольшая ширина плитки.</param>
    public void FitTo(double inner, int count, double maxNum = 44, double maxTile = 96)
    {
        // A zero or negative width leaves the current sizes untouched.
        if (inner <= 0) return;       // до первого измерения размеры не меняем
        // A count of zero is treated as one tile so the division below stays defined.
        count = Math.Max(1, count);
        // Если плитки в одну строку уже 66pt, раскладываем их в две строки.
        var perRow = count;
        // For example, inner 400 with 7 tiles gives (400 - 60) / 7 ≈ 48.6, which is below 66, so
        // the tiles are split across rows.
        var cellW = (inner - 10.0 * (perRow - 1)) / perRow;
        // With one or two tiles the row never splits, however narrow each cell becomes.
        if (cellW < 66 && count > 2)
        {
            // Rounding up puts the extra tile on the first line; 7 tiles give 4 per row, so (400 -
            // 30) / 4 - 0.5 = 92. The half-point margin stops the last tile from wrapping to a
            // third line.
            perRow = (count + 1) / 2;
            cellW = (inner - 10.0 * (perRow - 1)) / perRow - 0.5;
        }
        var tileW = Math.Min(cellW, maxTile);
        // From the example, 92 / 2.1 ≈ 43.8 is kept because it lies between 18 and 44; a number
        // below 26 switches the caption to 11.
        var numSize = Math.Clamp(tileW / 2.1, 18, maxNum);
        SetSizes(numSize, numSize < 26 ? 11 : 12, tileW, 10);
    }

    /// <summary>Внутренние поля плитки по размеру числа.</summary>
    Thickness Pad() => new(Math.Max(10, _numSize * 0.28), Math.Max(6, _numSize * 0.16));

    /// <summary>Обновляет плитки. При смене набора единиц ряд перестраивается,
    /// затем меняются только изменившиеся тексты.</summary>
    public void Update(IReadOnlyList<TileValue> tiles)
    {
        // The signature depends on the units and their order but not on the values, so a change in
        // values alone never rebuilds the tiles.
        var signature = string.Join(",", tiles.Select(t => (int)t.Unit));
        if (signature != _signature)
        {
            _signature = signature;
            // Rebuild creates the labels without text; the loop below fills them in the same call.
            Rebuild(tiles);
        }
        // Bounding by both counts keeps the loop safe if the lists ever differ in length.
        for (int i = 0; i < tiles.Count && i < _tiles.Count; i++)
        {
            var num = Fmt.TileNumber(tiles[i]);
            // Text is assigned only when it changed, which avoids a layout pass for each unchanged
            // tile on every tick.
            if (_tiles[i].Num.Text != num) _tiles[i].Num.Text = num;
            var cap = Fmt.Caption(tiles[i].Unit, tiles[i].Value);
            if (_tiles[i].Cap.Text != cap) _tiles[i].Cap.Text = cap;
        }
    }

    void Rebuild(IReadOnlyList<TileValue> tiles)
    {
        // Children and _tiles are cleared together so that the indexes in Update keep matching the
        // visible tiles.
        Children.Clear();
        _tiles.Clear();
        foreach (var tile in tiles)
        {
            var num = new Label
            {
                AutomationId = _prefix + UnitName(tile.Unit),
                FontFamily = Theme.NumFont,
                FontSize = _numSize,
                FontAttributes = FontAttributes.Bold,
                TextColor = NumColor,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            var cap = new Label
            {
                FontSize = _capSize,
                TextColor = CapColor,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.NoWrap
            };
            var stack = new VerticalStackLayout
            {
                Spacing = 0,
                Children = { num, cap }
            };
            var border = new Border
            {
                Style = Theme.S("TileBorder"),
                BackgroundColor = TileColor,
                MinimumWidthRequest = _minWidth,
                Padding = Pad(),
                Content = stack
            };
            Children.Add(border);
            _tiles.Add((tile.Unit, border, num, cap));
        }
    }
}
