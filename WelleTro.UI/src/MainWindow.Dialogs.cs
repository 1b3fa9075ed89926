/*
 * Builds a dialog for adding or editing one source choice, prefilling its fields from an existing
 * alternative when one is given. Cancel closes the window with null. Save parses and checks every
 * field and closes with a SourceChoiceEditResult only when all of them pass; otherwise the window
 * stays open with no message.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;

namespace WelleTro.UI
{
    /// <summary>
    /// Result of the edit dialog. A null Duration, Speed or Score means that field was left blank.
    /// </summary>
    internal sealed record SourceChoiceEditResult(int Rank, string SourceId, double SourceStart, double? Duration, double? Speed, string Label, string Reason, double? Score);

    internal sealed record TimelineChoicesResult(List<FcSourceAlternative> Alternatives, FcSourceAlternative? PromoteAlternative);

    internal sealed class SourceChoiceEditWindow : Window
    {
        private readonly ComboBox _source; private readonly TextBox _rank; private readonly TextBox _start; private readonly TextBox _duration; private readonly TextBox _speed; private readonly TextBox _label; private readonly TextBox _reason; private readonly TextBox _score;

        public SourceChoiceEditWindow(IEnumerable<FcSource> sources, FcSourceAlternative? value = null)
        {
            Title = value == null ? "Add Source Choice" : "Edit Source Choice"; Width = 620; Height = 540; MinWidth = 520; MinHeight = 460;
            // Blank source ids are dropped and duplicates are removed case-insensitively. When an
            // edited value's id is no longer among the sources, it is inserted first so it can
            // still be selected.
            var ids = sources.Select(x => x.Id).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            if (value != null && !ids.Contains(value.SourceId, System.StringComparer.OrdinalIgnoreCase)) ids.Insert(0, value.SourceId);
            _source = new ComboBox { ItemsSource = ids, SelectedItem = value?.SourceId ?? ids.FirstOrDefault(), MinWidth = 260 };
            // A new choice defaults to rank 2 and start 0. Numbers are shown with up to three
            // decimals, so a start of 1.23456 appears as 1.235 and is saved rounded if the field
            // is left unchanged.
            _rank = DialogUi.Text((value?.Rank ?? 2).ToString()); _start = DialogUi.Text((value?.SourceStart ?? 0).ToString("0.###"));
            _duration = DialogUi.Text(value?.Duration?.ToString("0.###") ?? ""); _speed = DialogUi.Text(value?.Speed?.ToString("0.###") ?? "");
            _label = DialogUi.Text(value?.Label); _reason = DialogUi.Text(value?.Reason, multiline: true); _score = DialogUi.Text(value?.Score?.ToString("0.###") ?? "");
            var help = new TextBlock { Text = "Duration and speed may be left blank to inherit the segment's current values.", Opacity = 0.68, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            var form = DialogUi.FormGrid(("Rank", _rank), ("Source", _source), ("Source start (seconds)", _start), ("Duration (optional)", _duration), ("Speed (optional)", _speed), ("Label", _label), ("Reason", _reason), ("Score (optional)", _score));
            var root = new StackPanel { Spacing = 10 }; root.Children.Add(help); root.Children.Add(form);
            var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Spacing = 8 };
            actions.Children.Add(DialogUi.Button("Cancel", () => Close(null))); actions.Children.Add(DialogUi.Button("Save", Save, true));
            var grid = new Grid { Margin = new Avalonia.Thickness(18), RowDefinitions = new RowDefinitions("*,Auto"), RowSpacing = 12 }; grid.Children.Add(new ScrollViewer { Content = root }); Grid.SetRow(actions, 1); grid.Children.Add(actions); Content = grid;
        }

        private void Save()
        {
            // Each failed check returns before Close, so the dialog simply stays open. The rank
            // must be a whole number of at least 1.
            if (!int.TryParse(_rank.Text, out var rank) || rank < 1) return;
            // With no selection the id comes out empty, and the length check blocks saving.
            var sourceId = System.Convert.ToString(_source.SelectedItem)?.Trim() ?? ""; if (sourceId.Length == 0) return;
            if (!double.TryParse(_start.Text, out var start) || start < 0) return;
            // A blank optional field becomes null. When duration or speed is given it must be
            // positive, so "0" or "-1" blocks saving, while score accepts any number, including
            // negatives.
            double? duration = null; if (!string.IsNullOrWhiteSpace(_duration.Text)) { if (!double.TryParse(_duration.Text, out var v) || v <= 0) return; duration = v; }
            double? speed = null; if (!string.IsNullOrWhiteSpace(_speed.Text)) { if (!double.TryParse(_speed.Text, out var v) || v <= 0) return; speed = v; }
            double? score = null; if (!string.IsNullOrWhiteSpace(_score.Text)) { if (!double.TryParse(_score.Text, out var v)) return; score = v; }
            Close(new SourceChoiceEditResult(rank, sourceId, start, duration, speed, TextOrNull(_label.Text), TextOrNull(_reason.Text), score));
        }

        /// <summary>
        /// Label and reason are trimmed, and whitespace-only text becomes null.
        /// </summary>
        internal static string? TextOrNull(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    }
}
