/*
 * Shows a modal revert picker for one adapter. The constructor reads the current state, history
 * and first-seen snapshot from the snapshot service and turns them into titled choices, which it
 * either lists or skips straight to the first of. Select is the single place that redraws the
 * current and restore panels and decides whether Revert is enabled. The list's selection change
 * and the background bindings load both call back into it. A successful apply sets Reverted and
 * RestoredText before closing with a true dialog result, so the caller reads them after ShowDialog
 * returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using NetWorks.Helpers;
using NetWorks.Models;
using NetWorks.Services;

namespace NetWorks.Views;

// The revert picker: one adapter, every saved state, the current state, and a
// plain-English account of what will change.
public partial class RevertSnapshotWindow : Window
{
    /// <summary>
    /// Pairs the text shown in the list, through DisplayMemberPath on Title, with the snapshot that
    /// choice restores.
    /// </summary>
    public sealed class Choice
    {
        public string Title { get; init; } = "";
        public AdapterSnapshot Snapshot { get; init; } = new();
    }

    private readonly NetworkAdapterInfo _adapter;
    private readonly AdapterSnapshotService _service;
    /// <summary>
    /// Null when the current state could not be read; Select then prints a placeholder instead of
    /// comparing.
    /// </summary>
    private readonly AdapterSnapshot? _current;
    /// <summary>
    /// The snapshot BtnRevert_Click applies; every Select call overwrites it, including with null.
    /// </summary>
    private AdapterSnapshot? _selected;
    private bool _applying;

    public bool Reverted { get; private set; }
    public string RestoredText { get; private set; } = "";

    public RevertSnapshotWindow(NetworkAdapterInfo adapter)
        : this(adapter, AdapterSnapshotService.Default) { }

    public RevertSnapshotWindow(NetworkAdapterInfo adapter, AdapterSnapshotService service)
    {
        InitializeComponent();

        _adapter = adapter;
        _service = service;
        TxtAdapter.Text = $"Adapter: {adapter.Name}";
        _current = service.ReadCurrent(adapter.Name);

        var history = service.History(adapter.Id, adapter.Name);

        var first = service.FirstSeen(adapter.Id, adapter.Name);

        var choices = history.Select(h => new Choice
        {
            Title = $"{h.TakenUtc.ToLocalTime():g}: {h.Describe()}  ({h.ReasonPhrase})",
            Snapshot = h
        }).ToList();

        // The first-seen snapshot is appended last, and only when no history entry has the same
        // configuration, so identical settings are not offered twice.
        if (first != null && !history.Any(h => h.SameConfigAs(first)))
        {
            choices.Add(new Choice
            {
                Title = $"First seen by NetWorks, {first.TakenUtc.ToLocalTime():g}: {first.Describe()}",
                Snapshot = first
            });
        }

        // Advanced mode gets the full history to choose from; everyone else goes
        // straight to the first entry, with the choices hidden behind it.
        if (AppMode.ShowRevertHistory && choices.Count > 1)
        {
            PanelHistory.Visibility = Visibility.Visible;
            ListHistory.ItemsSource = choices;
            // Setting the index raises ListHistory_SelectionChanged, which calls Select for the
            // first choice, so this branch needs no explicit Select.
            ListHistory.SelectedIndex = 0;
        }
        else
        {
            Select(choices.FirstOrDefault()?.Snapshot);
        }

        // Select(null) has already disabled the button and left the restore text empty; this adds
        // the explanation.
        if (choices.Count == 0)
        {
            TxtRestore.Text = "Nothing is saved yet for this adapter. NetWorks saves its settings before it changes them.";
            BtnRevert.IsEnabled = false;
        }

        // The live bindings are only read when something in the picker carries
        // bindings to compare against.
        if (_current != null && (history.Any(h => h.Bindings.Count > 0) || (first?.Bindings.Count ?? 0) > 0))
        {
            // Not awaited: the dialog opens at once, and when the bindings arrive Select redraws
            // with them.
            _ = LoadCurrentBindingsAsync();
        }
    }

    private async Task LoadCurrentBindingsAsync()
    {
        try
        {
            var live = await new NetworkAdapterService().GetAdapterBindingsAsync(_adapter.Name);
            // An empty result leaves the snapshot's existing bindings as they were.
            if (_current == null || live.Count == 0) return;

            _current.Bindings = AdapterSnapshotService.ToSnapshotBindings(live);
            // Re-selecting the same target redraws both panels so the new bindings take part in
            // the comparison.
            Select(_selected);
        }
        catch { /* binding state is context, not required: the picker still works */ }
    }

    private void ListHistory_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Select((ListHistory.SelectedItem as Choice)?.Snapshot);
    }

    private void Select(AdapterSnapshot? target)
    {
        _selected = target;

        if (_current == null)
        {
            TxtCurrent.Text = "(could not be read)";
        }
        else
        {
            // Passing false means the current panel never shows bold, while the target is still
            // used for comparison.
            FillLines(TxtCurrent, _current, target, (Brush)FindResource("BrushTextPrimary"), false);
        }

        if (target == null)
        {
            BtnRevert.IsEnabled = false;
            return;
        }

        // NothingToChange from this preview drives both the header wording and whether Revert can
        // be pressed.
        var preview = AdapterSnapshotService.Preview(_current, target);
        FillLines(TxtRestore, target, _current, (Brush)FindResource("BrushTextAccent"), emphasise: true);

        if (preview.NicChanges.Count > 0)
        {
            TxtRestore.Inlines.Add(new LineBreak());
            TxtRestore.Inlines.Add(new Run("NIC Properties: ") { Foreground = (Brush)FindResource("BrushTextSecondary") });
            TxtRestore.Inlines.Add(new Run(string.Join("; ", preview.NicChanges))
            {
                Foreground = (Brush)FindResource("BrushTextAccent"),
                FontWeight = FontWeights.Bold
            });
        }

        TxtRestore.Inlines.Add(new LineBreak());
        TxtRestore.Inlines.Add(new Run($"(saved {preview.TakenUtc.ToLocalTime():g}, {target.ReasonPhrase})")
        {
            Foreground = (Brush)FindResource("BrushTextSecondary"),
            FontWeight = FontWeights.Normal
        });

        TxtRestoreHeader.Text = preview.NothingToChange
            ? "Already the same as the saved settings:"
            : "Will be restored to:";

        BtnRevert.IsEnabled = !preview.NothingToChange && !_applying;
    }

    // One line per setting, label in the secondary brush, value emphasised (if
    // asked) when this state differs from the other one.
    private void FillLines(TextBlock tb, AdapterSnapshot s, AdapterSnapshot? other, Brush? valueBrush, bool emphasise)
    {
        tb.Inlines.Clear();
        tb.FontWeight = FontWeights.Normal;
        var label = (Brush)FindResource("BrushTextSecondary");
        var otherLines = other?.Lines();
        var first = true;

        foreach (var (labelText, value) in s.Lines())
        {
            if (!first) tb.Inlines.Add(new LineBreak());
            first = false;

            // A line counts as changed when the other snapshot has no line with both the same
            // label and value; for example ("Mode", "DHCP") against ("Mode", "Static") is bold.
            // With no other snapshot, nothing is marked.
            var changed = otherLines != null && !otherLines.Contains((labelText, value));
            // An empty label gives a value-only line with no "label: " prefix.
            if (labelText.Length > 0)
                tb.Inlines.Add(new Run(labelText + ": ") { Foreground = label });
            tb.Inlines.Add(new Run(value)
            {
                Foreground = valueBrush,
                FontWeight = emphasise && changed ? FontWeights.Bold : FontWeights.Normal
            });
        }
    }

    private async void BtnRevert_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null) return;

        // Disabled while applying so a second click cannot start another apply; it is re-enabled
        // only after a failure, because success returns early.
        BtnRevert.IsEnabled = false;
        _applying = true;
        var target = _selected;
        TxtResult.Visibility = Visibility.Visible;
        TxtResult.Foreground = (Brush)FindResource("BrushTextPrimary");
        TxtResult.Text = "Reverting...";

        try
        {
            var result = await _service.ApplyAsync(new NetworkAdapterService(), target);

            if (result.Success)
            {
                Reverted = true;
                RestoredText = target.Describe();
                // Setting DialogResult closes the modal window.
                DialogResult = true;
                return;
            }

            TxtResult.Foreground = Brushes.OrangeRed;
            // The error text is preferred, and the command output is used when the error is blank.
            TxtResult.Text = "Windows did not accept the change: " +
                             (string.IsNullOrWhiteSpace(result.Error) ? result.Output.Trim() : result.Error.Trim());
        }
        catch (Exception ex)
        {
            TxtResult.Foreground = Brushes.OrangeRed;
            TxtResult.Text = "The revert failed: " + ex.Message;
        }

        _applying = false;
        Select(_selected);
    }

    /// <summary>
    /// Reverted stays false, so the caller shows no notification.
    /// </summary>
    private void BtnCancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // WPF's DragMove throws unless the left button is down; this stands in for the title bar
        // removed by WindowStyle="None".
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
