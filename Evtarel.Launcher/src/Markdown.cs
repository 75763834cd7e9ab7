/*
 * Builds a news or patch card as a WPF element tree from one news item and renders a small
 * line-based subset of markdown into it. Card stacks a badge and date row, an upper-cased title,
 * one element per non-blank markdown line, and a closing hairline. Para turns a single line into
 * styled runs and is used for bullets and plain paragraphs. Brushes and fonts come from
 * application resources by key, so a running Application with those keys is needed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Evtarel.Launcher;

/// What's New is rendered, not displayed as raw text.
/// It supports the subset the patch changelogs actually use: headings, bullets,
/// bold; inline code backticks are dropped. Not a general markdown engine, on purpose.
internal static class Markdown
{
    /// <summary>
    /// Looks up the key in the current application's resources and casts it, so it needs
    /// Application.Current to be set.
    /// </summary>
    static Brush R(string key)       => (Brush)Application.Current.Resources[key];
    static FontFamily F(string key)  => (FontFamily)Application.Current.Resources[key];

    public static UIElement Card(Patch.NewsItem item, bool first)
    {
        // The first card gets a 12px top gap instead of 24, so the list does not open with a large
        // space.
        var card = new StackPanel { Margin = new Thickness(0, first ? 12 : 24, 0, 0) };

        var head = new StackPanel { Orientation = Orientation.Horizontal };
        bool isPatch = item.Kind == "patch";
        head.Children.Add(new Border {
            Background = isPatch ? R("Accent") : R("Positive"),
            Padding = new Thickness(6, 1, 6, 1),
            Child = new TextBlock { Text = isPatch ? "PATCH" : "NEWS",
                                    FontFamily = F("Disp"), FontSize = 12, Foreground = R("Ink") },
        });
        head.Children.Add(new TextBlock {
            Text = $"{item.Date}   {item.Version}", FontFamily = F("Num"),
            FontWeight = FontWeights.Bold, FontSize = 14, Foreground = R("Muted"),
            Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        card.Children.Add(head);

        card.Children.Add(new TextBlock {
            Text = item.Title.ToUpperInvariant(),
            FontFamily = F("Disp"), FontSize = 22, Foreground = R("Text"),
            Margin = new Thickness(0, 6, 0, 2), TextWrapping = TextWrapping.Wrap,
        });

        // A null body is treated as empty, so the card shows only its header, title and divider.
        foreach (string raw in (item.Markdown ?? "").Split('\n'))
        {
            // Splitting on '\n' leaves '\r' on CRLF text, and TrimEnd removes it along with
            // trailing spaces.
            string line = raw.TrimEnd();
            if (line.Length == 0) continue;

            // Any line starting with '#' becomes a heading, whatever its level; "## Fixes" turns
            // into "FIXES", and bold markers are not parsed here.
            if (line.StartsWith('#'))
            {
                card.Children.Add(new TextBlock {
                    Text = line.TrimStart('#', ' ').ToUpperInvariant(),
                    FontFamily = F("Disp"), FontSize = 14, Foreground = R("Accent"),
                    Margin = new Thickness(0, 12, 0, 4), TextWrapping = TextWrapping.Wrap,
                });
                continue;
            }
            // The marker must be followed by a space, so "-x" falls through to a plain paragraph;
            // line[2..] cannot fail because the line has at least two characters.
            if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                // A square, not a round, bullet.
                var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                // A fixed 16px column holds the square, and the second column takes the remaining
                // width for the wrapped text.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                g.ColumnDefinitions.Add(new ColumnDefinition());
                g.Children.Add(new Border { Width = 5, Height = 5, Background = R("Accent"),
                    VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(1, 8, 0, 0) });
                var para = Para(line[2..]);
                Grid.SetColumn(para, 1);
                g.Children.Add(para);
                card.Children.Add(g);
                continue;
            }

            var p = Para(line);
            p.Margin = new Thickness(0, 3, 0, 3);
            card.Children.Add(p);
        }

        // A one-pixel divider closes every card.
        card.Children.Add(new Rectangle { Height = 1, Fill = R("HairlineSoft"),
                                          Margin = new Thickness(0, 20, 0, 0) });
        return card;
    }

    static TextBlock Para(string text)
    {
        // Split on **bold** runs, in document order; backticks are dropped.
        var tb = new TextBlock {
            TextWrapping = TextWrapping.Wrap, Foreground = R("Muted"),
            FontSize = 14, LineHeight = 20,
        };
        // The capture group keeps the bold runs in the output; "a **b** c" splits into "a ",
        // "**b**" and " c".
        var parts = System.Text.RegularExpressions.Regex.Split(text, @"(\*\*[^*]+\*\*)");
        foreach (var part in parts)
        {
            // Requiring more than four characters stops "****" from producing an empty bold run.
            if (part.StartsWith("**") && part.EndsWith("**") && part.Length > 4)
                tb.Inlines.Add(new Run(part[2..^2]) { Foreground = R("Text") });
            else if (part.Length > 0)
                tb.Inlines.Add(new Run(part.Replace("`", "")));
        }
        return tb;
    }
}
