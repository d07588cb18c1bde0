/*
 * Starts the Windows Forms application and supplies its recovery dialog, threshold dialog and UI
 * preference storage. Main sets DPI handling and application configuration, then runs the main
 * form with the parsed command-line arguments. The recovery form reads candidates only through a
 * RecoveryJournal, changes files only through it after confirmation, and re-reads it after every
 * action. The threshold dialog edits limits in GiB but returns them in bytes. Preferences are
 * saved as JSON in the user's local application data folder, and any load failure falls back to
 * defaults.
 */
namespace PowerEncrypterPro;
using PowerEncrypterPro.Core;

internal static class Program
{
    [STAThread] private static void Main(string[] args)
    {
        // Windows Forms only applies the DPI mode if it is set before the first window is created,
        // so this must come before MainForm is constructed.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(StartupArgumentParser.Parse(args)));
    }
}

/// <summary>
/// Lists leftovers reported by the journal and lets the user delete temporary files or drop stale
/// records. The list is never edited in place: every action ends with RefreshItems, which re-reads
/// the journal.
/// </summary>
internal sealed class RecoveryReviewForm : Form
{
    private readonly RecoveryJournal _journal;
    /// <summary>
    /// Multi-select lets one click act on several records. With HideSelection off, the selection
    /// stays visible while focus is on a button.
    /// </summary>
    private readonly ListView _items = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        MultiSelect = true,
        AccessibleName = "Interrupted operation files"
    };
    private readonly Label _summary = new()
    {
        Dock = DockStyle.Fill,
        AutoSize = true
    };
    private readonly Button _remove = new() { Text = "&Remove selected temporary files", AutoSize = true };
    private readonly Button _forget = new() { Text = "&Forget selected stale records", AutoSize = true };
    /// <summary>
    /// Because this is also the CancelButton, both it and Escape close the form without touching
    /// any file.
    /// </summary>
    private readonly Button _retain = new() { Text = "&Retain files and close", AutoSize = true, DialogResult = DialogResult.Cancel };

    public RecoveryReviewForm(RecoveryJournal journal)
    {
        _journal = journal;
        Text = "Interrupted-file recovery";
        Icon = ApplicationIconProvider.TryLoad();
        Font = new Font("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new Size(760, 420);
        Size = new Size(980, 560);
        StartPosition = FormStartPosition.CenterParent;
        _items.Columns.Add("Status", 190);
        _items.Columns.Add("Size", 100);
        _items.Columns.Add("Temporary file", 580);
        _items.Columns.Add("Explanation", 700);
        var guidance = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            Text = "A previous interruption may have left application-owned temporary files. Decryption temporary files may contain incomplete plaintext. Nothing is deleted automatically; removal is ordinary deletion and is not secure erasure. Completed destinations and original files are never removed here."
        };
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = true
        };
        // With right-to-left flow the first control added sits at the right edge, so Retain is
        // rightmost and Remove is leftmost.
        actions.Controls.AddRange(new Control[] { _retain, _forget, _remove });
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 4 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Only the list row takes percentage height, so resizing the form grows the list while the
        // text and button rows keep their natural size.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(guidance, 0, 0);
        layout.Controls.Add(_summary, 0, 1);
        layout.Controls.Add(_items, 0, 2);
        layout.Controls.Add(actions, 0, 3);
        Controls.Add(layout);
        CancelButton = _retain;
        _remove.Click += (_, _) => RemoveSelected();
        _forget.Click += (_, _) => ForgetSelected();
        _items.SelectedIndexChanged += (_, _) => UpdateButtons();
        // The list is filled during construction, so the summary and button states are correct
        // when the form first appears.
        RefreshItems();
    }

    private void RefreshItems()
    {
        // Each item's Tag carries its candidate, and Selected() casts tags back. Every item added
        // here must therefore have one.
        _items.Items.Clear();
        foreach (var candidate in _journal.Discover())
        {
            var item = new ListViewItem(StatusText(candidate.Status)) { Tag = candidate };
            // A null length shows a dash, for example when the temporary file no longer exists.
            item.SubItems.Add(candidate.TemporaryLength is { } length ? FormatBytes(length) : "—");
            // A record with no temporary path shows its manifest path, so every row still names a
            // file.
            item.SubItems.Add(candidate.TemporaryPath ?? candidate.ManifestPath);
            item.SubItems.Add(candidate.Explanation);
            if (candidate.Status is RecoveryCandidateStatus.DecryptionTemporary or RecoveryCandidateStatus.UnsafeOrModified)
                item.ForeColor = Color.DarkRed;
            _items.Items.Add(item);
        }
        _summary.Text = _items.Items.Count == 0
            ? "No interrupted-operation recovery records were found."
            : $"{_items.Items.Count:N0} recovery record(s) require review.";
        // Clearing the items drops the selection, so the buttons are recomputed and normally
        // disabled after a refresh.
        UpdateButtons();
    }

    private void RemoveSelected()
    {
        // Selected rows that cannot be removed are silently skipped. If none qualify, nothing is
        // asked or done.
        var selected = Selected().Where(candidate => candidate.CanRemoveTemporary).ToArray();
        if (selected.Length == 0) return;
        // For example, three removable rows, one of them a decryption temporary, give "Remove 3 …
        // 1 may contain incomplete plaintext."
        var possiblePlaintext = selected.Count(candidate => candidate.Status == RecoveryCandidateStatus.DecryptionTemporary);
        var prompt = $"Remove {selected.Length:N0} selected application-owned temporary file(s)?\n\n" +
            (possiblePlaintext == 0 ? string.Empty : $"{possiblePlaintext:N0} may contain incomplete plaintext. ") +
            "This is ordinary deletion, cannot be undone here, and does not securely erase storage.";
        // The second button (No) is the default, so pressing Enter does not delete anything.
        if (MessageBox.Show(this, prompt, "Confirm temporary-file removal", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        // A failed removal reports its own message box and the loop continues with the rest.
        // Exceptions other than IO or access errors are not caught here.
        foreach (var candidate in selected)
            try { _journal.RemoveTemporary(candidate); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(this, "The file was retained because it could not be removed safely:\n" + error.Message,
                    "Recovery cleanup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        // The list is refreshed even after failures, so deleted rows disappear and retained ones
        // remain.
        RefreshItems();
    }

    private void ForgetSelected()
    {
        // As with removal, only rows that allow forgetting are acted on, and the rest of the
        // selection is ignored.
        var selected = Selected().Where(candidate => candidate.CanForgetRecord).ToArray();
        if (selected.Length == 0) return;
        if (MessageBox.Show(this, $"Forget {selected.Length:N0} stale recovery record(s)? No destination or original file will be changed.",
                "Forget stale records", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        foreach (var candidate in selected)
            try { _journal.ForgetMissingRecord(candidate); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(this, error.Message, "Recovery cleanup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        RefreshItems();
    }

    private IEnumerable<RecoveryCandidate> Selected() =>
        _items.SelectedItems.Cast<ListViewItem>().Select(item => (RecoveryCandidate)item.Tag!);

    /// <summary>
    /// A mixed selection enables a button if at least one selected candidate qualifies. The action
    /// methods then filter out the others.
    /// </summary>
    private void UpdateButtons()
    {
        var selected = Selected().ToArray();
        _remove.Enabled = selected.Any(candidate => candidate.CanRemoveTemporary);
        _forget.Enabled = selected.Any(candidate => candidate.CanForgetRecord);
    }

    /// <summary>
    /// The default arm covers UnsafeOrModified and any other status value.
    /// </summary>
    private static string StatusText(RecoveryCandidateStatus status) => status switch
    {
        RecoveryCandidateStatus.DecryptionTemporary => "Partial plaintext (sensitive)",
        RecoveryCandidateStatus.EncryptionTemporary => "Incomplete encrypted output",
        RecoveryCandidateStatus.TemporaryMissing => "Temporary file missing",
        RecoveryCandidateStatus.DestinationRecorded => "Destination preserved",
        RecoveryCandidateStatus.CorruptMetadata => "Metadata corrupt",
        _ => "Unsafe or modified"
    };

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the TB suffix is reached, after clamping
    /// negatives to 0. For example, 1,572,864 becomes 1536 then 1.5, giving "1.5 MB". 1024 gives "1
    /// KB" because 0.## drops trailing zeros. Values beyond a TB stay in TB.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        var value = (double)Math.Max(0, bytes);
        var index = 0;
        while (value >= 1024 && index < suffixes.Length - 1) { value /= 1024; index++; }
        return $"{value:0.##} {suffixes[index]}";
    }
}

/// <summary>
/// Edits three warning limits, shown in GiB and exposed through Thresholds in bytes.
/// </summary>
internal sealed class ResourceThresholdDialog : Form
{
    private readonly NumericUpDown _fileCount = new() { Minimum = 1, Maximum = 100_000, ThousandsSeparator = true, Dock = DockStyle.Fill };
    /// <summary>
    /// With a minimum of 1, limits below 1 GiB cannot be expressed. A stored 512 MiB loads as 0.5
    /// and is clamped up to 1.
    /// </summary>
    private readonly NumericUpDown _largestGiB = new() { Minimum = 1, Maximum = 16_384, DecimalPlaces = 1, Increment = 1, Dock = DockStyle.Fill };
    private readonly NumericUpDown _totalGiB = new() { Minimum = 1, Maximum = 1_000_000, DecimalPlaces = 1, Increment = 10, Dock = DockStyle.Fill };

    /// <summary>
    /// Built from the current control values on every read, regardless of which button closed the
    /// dialog.
    /// </summary>
    public ResourceWarningThresholds Thresholds => new(
        (int)_fileCount.Value,
        GiBToBytes(_largestGiB.Value),
        GiBToBytes(_totalGiB.Value));

    public ResourceThresholdDialog(ResourceWarningThresholds current)
    {
        Text = "Resource warning thresholds";
        Icon = ApplicationIconProvider.TryLoad();
        Font = new Font("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(560, 245);
        // NumericUpDown.Value throws outside Minimum..Maximum, so stored values are clamped first.
        // For example, a count of 200,000 shows as 100,000.
        _fileCount.Value = Math.Clamp(current.FileCount, (int)_fileCount.Minimum, (int)_fileCount.Maximum);
        _largestGiB.Value = Math.Clamp(BytesToGiB(current.LargestFileBytes), _largestGiB.Minimum, _largestGiB.Maximum);
        _totalGiB.Value = Math.Clamp(BytesToGiB(current.TotalInputBytes), _totalGiB.Minimum, _totalGiB.Maximum);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 2, RowCount = 5 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        layout.Controls.Add(new Label { Text = "Warn when eligible files exceed", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
        layout.Controls.Add(_fileCount, 1, 0);
        layout.Controls.Add(new Label { Text = "Warn when one file exceeds (GiB)", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        layout.Controls.Add(_largestGiB, 1, 1);
        layout.Controls.Add(new Label { Text = "Warn when total input exceeds (GiB)", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
        layout.Controls.Add(_totalGiB, 1, 2);
        var note = new Label
        {
            Text = "Warnings require confirmation but do not prevent processing. These non-sensitive preferences are saved locally.",
            AutoSize = true,
            MaximumSize = new Size(510, 0)
        };
        layout.Controls.Add(note, 0, 3);
        layout.SetColumnSpan(note, 2);
        // The first button added sits rightmost, so OK appears to the right of Cancel.
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        layout.Controls.Add(buttons, 0, 4);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// Dividing by a decimal keeps the fraction: 1,610,612,736 bytes gives 1.5 GiB.
    /// </summary>
    private static decimal BytesToGiB(long bytes) => bytes / 1_073_741_824m;
    /// <summary>
    /// The cast truncates partial bytes. For example, 1.1 GiB is 1,181,116,006.4, which stores as
    /// 1,181,116,006.
    /// </summary>
    private static long GiBToBytes(decimal gib) => (long)(gib * 1024m * 1024m * 1024m);
}

/// <summary>
/// System.Text.Json sets only the properties present in the file, so these initializers fill in
/// anything missing. The defaults are 1100×780 and warnings at 1000 files, 10 GiB per file and 50
/// GiB in total.
/// </summary>
internal sealed record UiPreferences
{
    public int Width { get; init; } = 1100;
    public int Height { get; init; } = 780;
    public bool Maximized { get; init; }
    public int SelectedMode { get; init; }
    public bool IncludeSubfolders { get; init; } = true;
    public int WarningFileCount { get; init; } = 1000;
    public long WarningLargestFileBytes { get; init; } = 10L * 1024 * 1024 * 1024;
    public long WarningTotalInputBytes { get; init; } = 50L * 1024 * 1024 * 1024;
}

internal static class UiPreferenceStore
{
    /// <summary>
    /// Stored per user under local application data, so each Windows account keeps its own
    /// settings.
    /// </summary>
    private static readonly string PreferencePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Bralavo", "PowerEncrypterPro", "ui-preferences.json");

    public static UiPreferences Load()
    {
        try
        {
            // A missing file gives defaults, and so does a file holding the JSON literal null,
            // which deserializes to null.
            return !File.Exists(PreferencePath)
                ? new UiPreferences()
                : System.Text.Json.JsonSerializer.Deserialize<UiPreferences>(File.ReadAllText(PreferencePath)) ?? new UiPreferences();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Unreadable or malformed preferences are replaced by defaults. The bad file stays on
            // disk until the next save overwrites it.
            return new UiPreferences();
        }
    }

    public static void Save(UiPreferences preferences)
    {
        try
        {
            // Creates the folder on first save, since neither write nor move creates missing
            // directories.
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
            // Writing to a sibling .tmp file first means an interrupted write leaves the previous
            // preferences intact. A leftover .tmp is simply overwritten on the next save.
            var temporaryPath = PreferencePath + ".tmp";
            File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(preferences,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            // Overwrite replaces the existing preferences in a single move rather than deleting
            // and recreating them.
            File.Move(temporaryPath, PreferencePath, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Preference persistence must never block encryption or decryption.
        }
    }
}
