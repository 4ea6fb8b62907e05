/*
 * Builds a three-column grid of tappable tiles, one per entry of BusinessKinds.All, and tracks
 * which kind code is currently chosen. Every tile is kept in a map keyed by kind code. Tapping a
 * tile calls Select, which restyles every tile against the chosen code, stores it in Selected and
 * raises SelectionChanged. The constructor can preselect a code, but only after all tiles exist
 * and only if that code has a tile.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace LorsaBex.Hub.Pages.Businesses;

/// <summary>
/// Сетка 3 колонки плиток с иконками для выбора типа бизнеса;
/// выбранная плитка подсвечивается цветом типа. Использует BusinessKinds — единый источник иконок/цветов типов.
/// </summary>
public sealed class BusinessTypePicker : ContentView
{
    public string? Selected { get; private set; }

    public event Action<string>? SelectionChanged;

    /// <summary>
    /// Keyed by kind code; a later kind with the same code overwrites the earlier entry, and only
    /// the stored tile is restyled by Select.
    /// </summary>
    private readonly Dictionary<string, Border> tiles = new();

    public BusinessTypePicker(string? initial = null)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
            RowSpacing = 8,
        };

        for (var i = 0; i < BusinessKinds.All.Count; i++)
        {
            var kind = BusinessKinds.All[i];
            var tile = BuildTile(kind);
            tiles[kind.Code] = tile;
            // Tiles are placed row by row: index i goes to column i % 3, row i / 3, so the fifth
            // kind (i = 4) lands in column 1, row 1.
            grid.Add(tile, i % 3, i / 3);
        }

        Content = grid;

        // A null or unknown code is ignored, leaving Selected null. Because this runs inside the
        // constructor, handlers attached to SelectionChanged afterwards never see this initial
        // selection.
        if (initial is not null && tiles.ContainsKey(initial))
        {
            Select(initial);
        }
    }

    private Border BuildTile(BusinessKinds.Kind kind)
    {
        var tile = new Border
        {
            BackgroundColor = Colors.White,
            Stroke = Theme.Border,
            StrokeThickness = 1,
            Padding = new Thickness(4, 10),
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
        };

        var stack = new VerticalStackLayout { Spacing = 6 };
        stack.Children.Add(new IconChip(kind.Glyph, kind.Strong, kind.Soft, size: 40, iconSize: 20));
        stack.Children.Add(new Label
        {
            Text = kind.TitleRu,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.TextPrimary,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap,
        });
        tile.Content = stack;

        var tap = new TapGestureRecognizer();
        // The lambda captures this tile's kind, so each tile selects its own code.
        tap.Tapped += (_, _) => Select(kind.Code);
        tile.GestureRecognizers.Add(tap);

        return tile;
    }

    private void Select(string code)
    {
        Selected = code;
        // Every tile is restyled on each call, so no separate "previous selection" needs tracking.
        // The chosen tile gets the kind's soft fill and a 2px strong stroke, and all others get
        // white with the theme border.
        foreach (var (key, tile) in tiles)
        {
            var kind = BusinessKinds.For(key);
            var isSelected = key == code;
            tile.BackgroundColor = isSelected ? kind.Soft : Colors.White;
            tile.Stroke = isSelected ? kind.Strong : Theme.Border;
            tile.StrokeThickness = isSelected ? 2 : 1;
        }

        // Raised on every tap, including a repeat tap on the already selected tile.
        SelectionChanged?.Invoke(code);
    }
}
