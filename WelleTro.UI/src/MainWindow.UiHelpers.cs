/*
 * Supplies MainWindow's UI building blocks and selection lookups. Menu factories wrap actions in
 * click handlers, and the dynamic overload refills a submenu from BuildRecentItems each time it
 * opens. Selection helpers read the _sources and _timeline grids and match timeline rows back to
 * _session.Project items by id, ignoring case. The remaining helpers create styled controls such
 * as buttons, tabs, labels, cards and DataGrid columns, shorten text, and produce source ids not
 * yet used in the project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelleTro.UI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds at most 12 entries from the recent list's existing entries. Each click first awaits
    /// ConfirmDiscardDirtyAsync and opens the project only when that returns true.
    /// </summary>
    private IEnumerable<object> BuildRecentItems()
    {
        var items = new List<object>();
        foreach (var entry in _recent.ExistingEntries.Take(12))
        {
            // Copies the path into a local so each lambda keeps its own entry's path.
            var captured = entry.Path;
            items.Add(Item(entry.DisplayName, async () =>
            {
                if (await ConfirmDiscardDirtyAsync())
                {
                    await OpenProjectPathAsync(captured, true);
                }
            }));
        }

        // A disabled placeholder stands in when no entries exist, so the submenu still shows
        // something.
        if (items.Count == 0)
        {
            items.Add(new MenuItem { Header = "(No recent projects)", IsEnabled = false });
        }

        return items;
    }
    private SourceRow? SelectedSource() => _sources.SelectedItem as SourceRow;
    private TimelineRow? SelectedTimeline() => _timeline.SelectedItem as TimelineRow;
    /// <summary>
    /// Returns null when no row is selected, no project is loaded, or no timeline item has the
    /// row's Id.
    /// </summary>
    private FcTimelineItem? SelectedTimelineItem()
    {
        var row = SelectedTimeline();
        return row is null || _session.Project is not { } project ? null :
            project.Timeline.FirstOrDefault(x => string.Equals(x.Id, row.Id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Collects the Ids of every selected TimelineRow into a case-insensitive set and returns the
    /// matching items in project timeline order, not selection order. Returns an empty list when no
    /// project is loaded.
    /// </summary>
    private List<FcTimelineItem> SelectedTimelineItems()
    {
        if (_session.Project is null) return [];
        var rows = _timeline.SelectedItems?.OfType<TimelineRow>() ?? Enumerable.Empty<TimelineRow>();
        var ids = rows.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _session.Project.Timeline.Where(x => ids.Contains(x.Id)).ToList();
    }

    /// <summary>
    /// Null becomes empty and line breaks become spaces before trimming. A result longer than max
    /// keeps max - 1 characters plus "…": 70 characters with max 60 give 59 + "…". Math.Max keeps
    /// at least one character when max is 1 or less.
    /// </summary>
    private static string ShortText(string value, int max = 60)
    {
        var text = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        return text.Length <= max ? text : text[..Math.Max(1, max - 1)] + "…";
    }

    /// <summary>
    /// Without a project, the sanitized id is returned unchecked.
    /// </summary>
    private string UniqueSourceId(string requested)
    {
        var baseId = UiProjectHelpers.SafeId(requested, "source");
        if (_session.Project is null) return baseId;
        // Ids are compared case-insensitively. If "clip" and "clip_2" are taken, the loop returns
        // "clip_3".
        if (!_session.Project.Sources.Any(x => string.Equals(x.Id, baseId, StringComparison.OrdinalIgnoreCase))) return baseId;
        for (var i = 2; i < 10000; i++)
        {
            var candidate = $"{baseId}_{i}";
            if (!_session.Project.Sources.Any(x => string.Equals(x.Id, candidate, StringComparison.OrdinalIgnoreCase))) return candidate;
        }

        // Once _2 to _9999 are all taken, six hex characters from a new GUID are appended instead.
        return baseId + "_" + Guid.NewGuid().ToString("N")[..6];
    }

    /// <summary>
    /// Keeps the text on one line with an ellipsis. It re-evaluates the tooltip on resize and on
    /// Text changes, so the tooltip appears only while the text is cut off.
    /// </summary>
    private static void EnableOverflowToolTip(TextBlock textBlock)
    {
        textBlock.TextWrapping = TextWrapping.NoWrap;
        textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        textBlock.SizeChanged += (_, _) => RefreshOverflowToolTip(textBlock);
        textBlock.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBlock.TextProperty)
            {
                RefreshOverflowToolTip(textBlock);
            }
        };
        RefreshOverflowToolTip(textBlock);
    }

    private static void RefreshOverflowToolTip(TextBlock textBlock)
    {
        var text = textBlock.Text ?? "";
        var overflow = false;
        if (!string.IsNullOrWhiteSpace(text))
        {
            // A line that has collapsed or overflowed means trimming hid part of the text.
            // Whitespace-only text never gets a tooltip.
            foreach (var line in textBlock.TextLayout.TextLines)
            {
                if (line.HasCollapsed || line.HasOverflowed)
                {
                    overflow = true;
                    break;
                }
            }
        }

        if (overflow)
        {
            // The tooltip shows the full untrimmed text.
            ToolTip.SetTip(textBlock, text);
        }
        else
        {
            textBlock.ClearValue(ToolTip.TipProperty);
        }
    }

    private static Button UiButton(string text, bool primary = false)
    {
        // Primary buttons get a minimum width of 115 and the "accent" class.
        var button = new Button { Content = text, Padding = new Thickness(12, 6), MinHeight = 34, MinWidth = primary ? 115 : 0 };
        if (primary) button.Classes.Add("accent");
        return button;
    }
    private static TabItem EditorTab(string header, Control content) => new() { Header = header, Content = content, Padding = new Thickness(14, 8), FontSize = 14 };

    private static TextBlock SectionLabel(string text) => new()
    {
        Text = text,
        FontSize = 11,
        FontWeight = FontWeight.SemiBold,
        Opacity = .65,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(3, 0, 1, 0)
    };

    private static DataGridTextColumn TextColumn(string header, string path, double star)
        => new() { Header = header, Binding = new Binding(path), Width = new DataGridLength(star, DataGridLengthUnitType.Star) };

    private static DataGridTemplateColumn QualityColumn(double star)
        => new()
        {
            Header = "Quality",
            Width = new DataGridLength(star, DataGridLengthUnitType.Star),
            CellTemplate = new FuncDataTemplate<TimelineRow>((row, _) =>
            {
                // Text, foreground and background are bound to the row, so each row's quality
                // badge carries its own colors.
                var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold, Padding = new Thickness(4, 1) };
                text.Bind(TextBlock.TextProperty, new Binding(nameof(TimelineRow.Quality)));
                text.Bind(TextBlock.ForegroundProperty, new Binding(nameof(TimelineRow.QualityForeground)));
                var border = new Border { CornerRadius = new CornerRadius(4), Child = text };
                border.Bind(Border.BackgroundProperty, new Binding(nameof(TimelineRow.QualityBackground)));
                return border;
            })
        };

    private static Border Card(string title, Control content)
    {
        var panel = new StackPanel { Spacing = 7 };
        // The title sits above the content in a white, rounded card with a minimum height of 112.
        panel.Children.Add(new TextBlock { Text = title, FontSize = 11, FontWeight = FontWeight.Bold, Opacity = .58 });
        panel.Children.Add(content);
        return new Border
        {
            Padding = new Thickness(15),
            BorderThickness = new Thickness(1),
            BorderBrush = SubtleBorderBrush(),
            Background = Brushes.White,
            CornerRadius = new CornerRadius(9),
            Child = panel,
            MinHeight = 112
        };
    }

    /// <summary>
    /// Both brushes are gray with low alpha (55 and 18 of 255), and a new brush is created on each
    /// call.
    /// </summary>
    private static IBrush SubtleBorderBrush() => new SolidColorBrush(Color.FromArgb(55, 128, 128, 128));
    private static IBrush SubtleSurfaceBrush() => new SolidColorBrush(Color.FromArgb(18, 128, 128, 128));
    /// <summary>
    /// The grid must already define the given row and column.
    /// </summary>
    private static void AddCard(Grid grid, int col, int row, string title, Control content)
    {
        var card = Card(title, content);
        Grid.SetColumn(card, col);
        Grid.SetRow(card, row);
        grid.Children.Add(card);
    }

    private static Separator Sep() => new();
    private static MenuItem Menu(string header, params object[] items)
    {
        var menu = new MenuItem { Header = header };
        foreach (var item in items) menu.Items.Add(item);
        return menu;
    }
    private static MenuItem Item(string header, Func<Task> action)
    {
        var item = new MenuItem { Header = header };
        // The handler is async, so the click returns before the task finishes.
        item.Click += async (_, _) => await action();
        return item;
    }

    private static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// The action argument is never attached. Children are built from dynamicItems at once, so the
    /// item has a submenu to open, and rebuilt each time the submenu opens, so recent entries stay
    /// current.
    /// </summary>
    private static MenuItem Item(string header, Action action, Func<IEnumerable<object>> dynamicItems)
    {
        var item = new MenuItem { Header = header };
        foreach (var child in dynamicItems()) item.Items.Add(child);
        item.SubmenuOpened += (_, _) =>
        {
            // Clearing first keeps the rebuilt children from stacking on top of the previous set.
            item.Items.Clear();
            foreach (var child in dynamicItems())
            {
                item.Items.Add(child);
            }
        };
        return item;
    }
}
