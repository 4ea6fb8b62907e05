/*
 * Builds .NET MAUI views in code so pages share one look: cards, gradient headers, input fields,
 * buttons, list rows, metric grids and titled sections. The helpers build on each other. Section,
 * MetricGrid and HeaderCard wrap their content in Card, and TitleWithIcon reuses Title.
 * PrimaryButton and SoftButton both pass through WithPressFeedback, and GhostCloseButton restyles
 * an IconButton. The class keeps no state, and colors, radii and the shadow come from Theme. Some
 * helpers change views the caller passes in: InputField restyles its entry, and GradientHeader and
 * InputField re-align their trailing view.
 */
namespace LorsaBex.Hub
{
    public static class UI
    {
        /// <summary>
        /// Base container for HeaderCard, MetricGrid and Section: a white, borderless box with 16
        /// padding, 20 corner radius and the shadow from Theme.CardShadow().
        /// </summary>
        public static Border Card(View content)
            => new Border
            {
                BackgroundColor = Colors.White,
                StrokeThickness = 0,
                Padding = 16,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
                Shadow = Theme.CardShadow(),
                Content = content
            };

        /// <summary>
        /// The top row holds the title stack and an optional trailing view. The optional
        /// bottomContent is stacked under that row, 14 apart.
        /// </summary>
        public static Border GradientHeader(string title, string subtitle, View? trailing = null, View? bottomContent = null)
        {
            var middle = new VerticalStackLayout { Spacing = 3, VerticalOptions = LayoutOptions.Center };
            middle.Children.Add(new Label { Text = title, FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Colors.White, LineBreakMode = LineBreakMode.TailTruncation });
            // Null, empty or whitespace-only subtitles add no label, so the title stands alone.
            if (!string.IsNullOrWhiteSpace(subtitle))
                middle.Children.Add(new Label { Text = subtitle, FontSize = 13, TextColor = Colors.White.WithAlpha(0.7f), LineBreakMode = LineBreakMode.TailTruncation });

            // The Star column takes the width left after the Auto column, so a long title
            // truncates at the tail instead of pushing the trailing view out. With no trailing
            // view, the Auto column has nothing to size to.
            var topRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 10 };
            topRow.Add(middle, 0, 0);
            if (trailing is not null)
            {
                // This sets a property on the caller's view, centering it against the one- or
                // two-line title stack.
                trailing.VerticalOptions = LayoutOptions.Center;
                topRow.Add(trailing, 1, 0);
            }

            // The padding is left 20, top 18, right 20, bottom 22; the extra bottom space sits
            // above the rounded corners.
            var content = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(20, 18, 20, 22), Children = { topRow } };
            if (bottomContent is not null) content.Children.Add(bottomContent);

            // Rounded bottom corners only.
            return new Border
            {
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(0, 0, 24, 24) },
                Background = HeaderGradient(),
                Content = content
            };
        }

        /// <summary>
        /// The gradient runs diagonally in relative coordinates, from top-left (0,0) to
        /// bottom-right (1,1), blending Theme.Primary into Theme.GradientEnd. Each call returns a
        /// new brush.
        /// </summary>
        public static LinearGradientBrush HeaderGradient()
        {
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 1)
            };
            brush.GradientStops.Add(new GradientStop(Theme.Primary, 0f));
            brush.GradientStops.Add(new GradientStop(Theme.GradientEnd, 1f));
            return brush;
        }

        /// <summary>Large title with a muted subtitle, wrapped in a card.</summary>
        public static View HeaderCard(string title, string subtitle)
        {
            // It uses the same 26 bold title size as GradientHeader but with dark text on a white
            // card. Unlike GradientHeader, the subtitle label is always added, even when the text
            // is empty.
            var stack = new VerticalStackLayout { Spacing = 4 };
            stack.Children.Add(new Label { Text = title, FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary });
            stack.Children.Add(Muted(subtitle));
            return Card(stack);
        }

        /// <summary>
        /// Shared section-title style, used directly by Section without an icon and inside
        /// TitleWithIcon.
        /// </summary>
        public static Label Title(string text) => new()
        {
            Text = text,
            TextColor = Theme.TextPrimary,
            FontSize = 20,
            FontAttributes = FontAttributes.Bold
        };

        /// <summary>Section title with a colored icon chip to its left.</summary>
        public static View TitleWithIcon(string glyph, Color accentStrong, Color accentSoft, string text)
        {
            // The chip sits in the Auto column and the title fills the Star column.
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 10,
            };
            row.Add(new IconChip(glyph, accentStrong, accentSoft, 34, 18), 0, 0);
            var label = Title(text);
            // Centered so the title lines up with the chip's middle rather than the top of the
            // row.
            label.VerticalOptions = LayoutOptions.Center;
            row.Add(label, 1, 0);
            return row;
        }

        /// <summary>
        /// Wraps by words instead of truncating, so long text makes the label taller. Used for
        /// HeaderCard subtitles, MetricGrid labels and the empty-section message.
        /// </summary>
        public static Label Muted(string text) => new()
        {
            Text = text,
            TextColor = Theme.TextSecondary,
            FontSize = 13,
            LineBreakMode = LineBreakMode.WordWrap
        };

        /// <summary>Plain entry without its own border/padding — for wrapping in
        /// <see cref="InputField"/>.</summary>
        public static Entry Entry(string placeholder, string text, bool isPassword = false) => new()
        {
            Placeholder = placeholder,
            Text = text,
            IsPassword = isPassword,
            BackgroundColor = Colors.White,
            TextColor = Theme.TextPrimary,
            PlaceholderColor = Theme.TextPlaceholder,
            HeightRequest = 48
        };

        /// <summary>Input with a leading icon and an optional trailing view, in a rounded field.</summary>
        public static Border InputField(string glyph, Entry entry, View? trailing = null)
        {
            // These changes stay on the caller's entry: the white background and 48 height from
            // Entry become transparent and 52, so the Theme.Field fill shows through.
            entry.BackgroundColor = Colors.Transparent;
            entry.HeightRequest = 52;
            entry.VerticalOptions = LayoutOptions.Center;

            // Without a trailing view the grid has just the icon and entry columns, so no empty
            // third column is left.
            var grid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 10
            };
            grid.Add(new Icon(glyph, 22, Theme.TextPlaceholder), 0, 0);
            grid.Add(entry, 1, 0);
            if (trailing is not null)
            {
                // Adds a third Auto column first, so the trailing view gets its own slot at column
                // index 2.
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                trailing.VerticalOptions = LayoutOptions.Center;
                grid.Add(trailing, 2, 0);
            }

            // Horizontal padding only (14); the field's height comes from the 52-high entry.
            return new Border
            {
                BackgroundColor = Theme.Field,
                StrokeThickness = 0,
                Padding = new Thickness(14, 0),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
                Content = grid
            };
        }

        /// <summary>Pill-shaped search input with a leading magnifier icon.</summary>
        public static Border SearchBar(string placeholder, out Entry entry)
        {
            // It builds its own entry rather than using Entry or InputField. The entry is handed
            // back through the out parameter so the caller can read its text or attach handlers.
            entry = new Entry
            {
                Placeholder = placeholder,
                BackgroundColor = Colors.Transparent,
                TextColor = Theme.TextPrimary,
                PlaceholderColor = Theme.TextPlaceholder,
                HeightRequest = 48,
                VerticalOptions = LayoutOptions.Center
            };

            var grid = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) },
                ColumnSpacing = 8
            };
            grid.Add(new Icon(Icons.Search, 22, Theme.TextPlaceholder), 0, 0);
            grid.Add(entry, 1, 0);

            // Theme.RadiusFull as the corner radius gives the pill shape; the horizontal padding
            // is 16.
            return new Border
            {
                BackgroundColor = Theme.Field,
                StrokeThickness = 0,
                Padding = new Thickness(16, 0),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = Theme.RadiusFull },
                Content = grid
            };
        }

        /// <summary>
        /// A filled button: 54 high, primary background, white bold 17 text. SoftButton is the
        /// smaller, tinted variant.
        /// </summary>
        public static Button PrimaryButton(string text)
        {
            var button = new Button
            {
                Text = text,
                BackgroundColor = Theme.Primary,
                TextColor = Colors.White,
                CornerRadius = 16,
                HeightRequest = 54,
                FontSize = 17,
                FontAttributes = FontAttributes.Bold,
            };
            return WithPressFeedback(button);
        }

        public static Button SoftButton(string text)
        {
            var button = new Button
            {
                Text = text,
                BackgroundColor = Theme.PrimarySoft,
                TextColor = Theme.Primary,
                CornerRadius = 14,
                HeightRequest = 48,
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
            };
            return WithPressFeedback(button);
        }

        /// <summary>Brief press-down/release scale.</summary>
        static Button WithPressFeedback(Button button)
        {
            // On press the button scales to 98% over 70 ms, and on release back to 100% over 110
            // ms. The empty catch blocks swallow any exception from the animation, since an async
            // event handler has no caller to receive it.
            button.Pressed += async (_, _) => { try { await button.ScaleTo(0.98, 70, Easing.CubicOut); } catch { } };
            button.Released += async (_, _) => { try { await button.ScaleTo(1, 110, Easing.CubicOut); } catch { } };
            return button;
        }

        /// <summary>An icon-only square button (Material Icons glyph) for
        /// secondary actions.</summary>
        public static Button IconButton(string glyph, Color? icon = null, Color? background = null,
            double size = 48, double iconSize = 22)
        {
            // The glyph is drawn as text in the "MaterialIcons" font. The minimum sizes equal the
            // requested size, so layout cannot squeeze it out of square. Padding 0 keeps the glyph
            // from being clipped in small sizes. Colors default to Theme.Primary on
            // Theme.PrimarySoft.
            return new Button
            {
                Text = glyph,
                FontFamily = "MaterialIcons",
                FontSize = iconSize,
                FontAttributes = FontAttributes.None,
                TextColor = icon ?? Theme.Primary,
                BackgroundColor = background ?? Theme.PrimarySoft,
                CornerRadius = 14,
                HeightRequest = size,
                WidthRequest = size,
                MinimumHeightRequest = size,
                MinimumWidthRequest = size,
                Padding = 0
            };
        }

        public static Button GhostCloseButton()
        {
            // Starts as a transparent 36×36 icon button, then turns the glyph Theme.Danger. A
            // corner radius of 18, half of 36, makes it a circle.
            var b = IconButton(Icons.Close, background: Colors.Transparent, size: 36, iconSize: 18);
            b.TextColor = Theme.Danger;
            b.CornerRadius = 18;
            return b;
        }

        /// <summary>
        /// The accent is parsed with Color.FromArgb, so it must be a hex color string such as
        /// "#FF5722"; it colors the dot at the row's left.
        /// </summary>
        public static View CreateRow(string title, string subtitle, string accent)
        {
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 10
            };

            // A 10×10 box with corner radius 5 renders as a round dot, centered against the two
            // text lines.
            row.Add(new Border
            {
                BackgroundColor = Color.FromArgb(accent),
                HeightRequest = 10,
                WidthRequest = 10,
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 5 },
                VerticalOptions = LayoutOptions.Center
            }, 0, 0);

            row.Add(new VerticalStackLayout
            {
                Spacing = 3,
                Children =
                {
                    new Label
                    {
                        Text = title,
                        TextColor = Theme.TextPrimary,
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 14
                    },
                    new Label
                    {
                        Text = subtitle,
                        TextColor = Theme.TextSecondary,
                        FontSize = 12,
                        LineBreakMode = LineBreakMode.WordWrap
                    }
                }
            }, 1, 0);

            return new Border
            {
                BackgroundColor = Colors.White,
                StrokeThickness = 0,
                Padding = 12,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
                Content = row
            };
        }

        /// <summary>
        /// Two equal columns. The metric at index i goes to column i % 2 and row i / 2, and a new
        /// Auto row is added at each even index. Example: with three metrics, index 0 adds row 0 at
        /// column 0, index 1 fills column 1, and index 2 adds row 1 at column 0, leaving row 1,
        /// column 1 empty. With no metrics, the grid has no rows.
        /// </summary>
        public static Grid MetricGrid(params (string Label, string Value)[] metrics)
        {
            var grid = new Grid
            {
                ColumnSpacing = 8,
                RowSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                }
            };

            for (var index = 0; index < metrics.Length; index++)
            {
                if (index % 2 == 0)
                    grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

                // Grid.Add takes the column before the row, hence index % 2 and then index / 2.
                grid.Add(
                    Card(new VerticalStackLayout
                    {
                        Spacing = 4,
                        Children =
                        {
                            Muted(metrics[index].Label),
                            new Label
                            {
                                Text = metrics[index].Value,
                                TextColor = Theme.Primary,
                                FontSize = 21,
                                FontAttributes = FontAttributes.Bold
                            }
                        }
                    }),
                    index % 2,
                    index / 2);
            }

            return grid;
        }

        /// <summary>
        /// Overload without an icon; it passes null so the plain Title is used.
        /// </summary>
        public static View Section(string title, IEnumerable<View> rows)
            => Section(title, rows, null);

        /// <summary>
        /// A non-null icon tuple picks TitleWithIcon over Title. The rows are copied with ToList,
        /// so a lazy sequence is enumerated only once for both the count check and the adding.
        /// </summary>
        public static View Section(string title, IEnumerable<View> rows, (string Glyph, Color Strong, Color Soft)? icon)
        {
            var stack = new VerticalStackLayout { Spacing = 4 };
            stack.Children.Add(icon is null ? Title(title) : TitleWithIcon(icon.Value.Glyph, icon.Value.Strong, icon.Value.Soft, title));
            var list = rows.ToList();
            // With no rows, the section shows a muted placeholder message with extra margin
            // instead of being left with just its title.
            if (list.Count == 0)
            {
                var empty = Muted("Нет данных.");
                empty.Margin = new Thickness(0, 8, 0, 4);
                stack.Children.Add(empty);
            }
            else
                foreach (var row in list)
                    stack.Children.Add(row);

            return Card(stack);
        }
    }
}
