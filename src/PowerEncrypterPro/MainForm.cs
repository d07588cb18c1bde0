namespace PowerEncrypterPro;

using System.Diagnostics;
using PowerEncrypterPro.Core;
using PowerEncrypterPro.Licensing;

/// <summary>
/// The main window: selects files and folders, and encrypts, decrypts, verifies them or removes
/// verified redundant plaintext, behind the licence gate for encryption.
/// </summary>
internal sealed class MainForm : Form
{
    // The index of each mode is kept as UiPreferences.SelectedMode; the first two match OperationMode.
    private enum WorkMode
    {
        Encrypt,
        Decrypt,
        Verify,
        RedundantCopies
    }

    private readonly StartupLaunchRequest _request;
    private readonly UiPreferences _preferences;
    private readonly RecoveryJournal _journal;
    private readonly FileEncryptionService _files;
    private readonly OperationPlanner _planner = new();
    private readonly OperationRunner _runner;
    private readonly ProcessingPauseController _pause = new();
    private readonly EncryptedFileDiscovery _discovery = new();
    private readonly EncryptedFileVerificationService _verification;
    private readonly RedundantStorageManager _redundantStorage = new();
    private readonly IProductLicenseService _license;
    private readonly List<InputSelection> _selections = [];
    private ResourceWarningThresholds _thresholds;
    private ProductLicenseStatus? _licenseStatus;
    private IReadOnlyList<RedundantCopyResult> _redundant = [];
    private CancellationTokenSource? _cancellation;
    private bool _closeWhenStopped;

    private readonly MenuStrip _menu = new();
    private readonly ComboBox _mode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320, AccessibleName = "Mode" };
    private readonly ListView _selectionList = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        HideSelection = false,
        Height = 130,
        AccessibleName = "Selected files and folders"
    };
    private readonly Button _addFiles = new() { Text = "Add &files…", AutoSize = true };
    private readonly Button _addFolder = new() { Text = "Add f&older…", AutoSize = true };
    private readonly Button _removeSelection = new() { Text = "&Remove", AutoSize = true };
    private readonly Button _clearSelection = new() { Text = "C&lear", AutoSize = true };
    private readonly CheckBox _includeSubfolders = new() { Text = "Include &subfolders", AutoSize = true };
    private readonly RadioButton _inPlace = new() { Text = "Output &beside the originals", AutoSize = true, Checked = true };
    private readonly RadioButton _toFolder = new() { Text = "Output &in folder:", AutoSize = true };
    private readonly TextBox _outputFolder = new() { Width = 360, AccessibleName = "Output folder" };
    private readonly Button _browseOutput = new() { Text = "Bro&wse…", AutoSize = true };
    private readonly RadioButton _keepOriginals = new() { Text = "&Keep originals", AutoSize = true, Checked = true };
    private readonly RadioButton _replaceOriginals = new() { Text = "Replace originals after &verification", AutoSize = true };
    private readonly TextBox _password = new() { UseSystemPasswordChar = true, Width = 260, AccessibleName = "Password" };
    private readonly TextBox _confirmPassword = new() { UseSystemPasswordChar = true, Width = 260, AccessibleName = "Confirm password" };
    private readonly Label _confirmLabel = new() { Text = "Confirm:", AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly Button _start = new() { Text = "S&tart", AutoSize = true };
    private readonly Button _pauseResume = new() { Text = "&Pause", AutoSize = true, Enabled = false };
    private readonly Button _cancel = new() { Text = "&Cancel", AutoSize = true, Enabled = false };
    private readonly Button _removeRedundant = new() { Text = "Remove identical &plaintext copies…", AutoSize = true, Enabled = false };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Fill, Maximum = 1000 };
    private readonly Label _status = new() { Dock = DockStyle.Fill, AutoSize = true, Text = "Ready." };
    private readonly ListView _results = new()
    {
        Dock = DockStyle.Fill,
        View = View.Details,
        FullRowSelect = true,
        AccessibleName = "Results"
    };
    private readonly Label _licenseState = new() { AutoSize = true, Anchor = AnchorStyles.Left };
    private readonly LinkLabel _offer = new() { AutoSize = true, Anchor = AnchorStyles.Left, Visible = false };

    public MainForm(StartupLaunchRequest request)
    {
        _request = request;
        _preferences = UiPreferenceStore.Load();
        _thresholds = new ResourceWarningThresholds(_preferences.WarningFileCount, _preferences.WarningLargestFileBytes, _preferences.WarningTotalInputBytes);
        // Stored thresholds that fail validation are replaced by the defaults, so bad preferences
        // never block startup.
        try { _thresholds.Validate(); }
        catch (ArgumentOutOfRangeException) { _thresholds = ResourceWarningThresholds.Default; }
        _journal = RecoveryJournal.CreateDefault();
        _files = new FileEncryptionService(recoveryJournal: _journal);
        _runner = new OperationRunner(_files);
        _verification = new EncryptedFileVerificationService(_files);
        _license = ProductionLicensing.Create(LoadLicenseOptions());

        Text = PowerEncrypterLicenseProduct.ProductName;
        Icon = ApplicationIconProvider.TryLoad();
        Font = new Font("Segoe UI", 10);
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new Size(900, 640);
        // Saved sizes below the minimum are raised to 900 x 640, matching MinimumSize.
        Size = new Size(Math.Max(_preferences.Width, 900), Math.Max(_preferences.Height, 640));
        StartPosition = FormStartPosition.CenterScreen;
        if (_preferences.Maximized) WindowState = FormWindowState.Maximized;

        BuildMenu();
        BuildLayout();
        _mode.Items.AddRange(["Encrypt", "Decrypt", "Verify encrypted files", "Find redundant plaintext copies"]);
        // The combo items are added in WorkMode order, so an index and a WorkMode convert
        // directly. A requested mode from the launch request wins over the saved preference. A
        // saved index that is not a defined WorkMode falls back to Encrypt.
        _mode.SelectedIndex = (int)(request.RequestedMode is { } requested
            ? (WorkMode)requested
            : Enum.IsDefined((WorkMode)_preferences.SelectedMode) ? (WorkMode)_preferences.SelectedMode : WorkMode.Encrypt);
        _includeSubfolders.Checked = _preferences.IncludeSubfolders;
        _selections.AddRange(request.Selections);
        RefreshSelection();
        UpdateControls();

        _mode.SelectedIndexChanged += (_, _) => UpdateControls();
        _toFolder.CheckedChanged += (_, _) => UpdateControls();
        _addFiles.Click += (_, _) => AddFiles();
        _addFolder.Click += (_, _) => AddFolder();
        _removeSelection.Click += (_, _) => RemoveSelection();
        _clearSelection.Click += (_, _) => { _selections.Clear(); RefreshSelection(); };
        _browseOutput.Click += (_, _) => BrowseOutput();
        _start.Click += async (_, _) => await StartAsync();
        _pauseResume.Click += (_, _) => TogglePause();
        _cancel.Click += (_, _) => _cancellation?.Cancel();
        _removeRedundant.Click += (_, _) => RemoveRedundantCopies();
        _offer.LinkClicked += (_, _) => OpenLink(PowerEncrypterPurchasePresentation.ProductPageUri);
    }

    /// <summary>
    /// SelectedIndex is -1 while nothing is selected; clamping to 0 reads that state as Encrypt
    /// instead of an undefined mode.
    /// </summary>
    private WorkMode SelectedMode => (WorkMode)Math.Max(0, _mode.SelectedIndex);

    /// <summary>
    /// A run is in progress exactly while a cancellation source exists. StartAsync creates it
    /// before work begins and clears it in its finally block, so controls and closing key off this
    /// one field.
    /// </summary>
    private bool IsRunning => _cancellation is not null;

    private static ProductionLicenseOptions LoadLicenseOptions()
    {
        try
        {
            // The licence options file is read from the application directory.
            return ProductionLicenseOptions.Load(Path.Combine(AppContext.BaseDirectory, ProductionLicenseOptions.FileName));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Without settings licensing is not configured, and the encryption gate stays closed.
            return new ProductionLicenseOptions();
        }
    }

    private void BuildMenu()
    {
        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.Add("E&xit", null, (_, _) => Close());
        var tools = new ToolStripMenuItem("&Tools");
        tools.DropDownItems.Add("Resource warning &thresholds…", null, (_, _) => EditThresholds());
        tools.DropDownItems.Add("&Review interrupted files…", null, (_, _) => ReviewRecovery());
        var license = new ToolStripMenuItem("&License");
        license.DropDownItems.Add("&License…", null, async (_, _) => await ShowLicenseDialogAsync());
        license.DropDownItems.Add("&Product page", null, (_, _) => OpenLink(PowerEncrypterPurchasePresentation.ProductPageUri));
        _menu.Items.AddRange([file, tools, license]);
        MainMenuStrip = _menu;
    }

    private void BuildLayout()
    {
        _selectionList.Columns.Add("Kind", 90);
        _selectionList.Columns.Add("Path", 720);
        _results.Columns.Add("Status", 130);
        _results.Columns.Add("Source", 360);
        _results.Columns.Add("Destination", 360);
        _results.Columns.Add("Details", 520);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 2, RowCount = 9 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Row 7 holds the results list and takes all space left over by the auto-sized rows.
        for (var row = 0; row < 9; row++)
            layout.RowStyles.Add(row == 7 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));

        layout.Controls.Add(Row(new Label { Text = "Mode:", AutoSize = true, Anchor = AnchorStyles.Left }, _mode), 0, 0);
        // This fetches the mode row just added at (0, 0) so it can span both columns.
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 0)!, 2);
        layout.Controls.Add(_selectionList, 0, 1);
        var selectionButtons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Fill };
        selectionButtons.Controls.AddRange([_addFiles, _addFolder, _removeSelection, _clearSelection]);
        layout.Controls.Add(selectionButtons, 1, 1);
        AddSpanning(layout, Row(_includeSubfolders, _inPlace, _toFolder, _outputFolder, _browseOutput), 2);
        AddSpanning(layout, Row(_keepOriginals, _replaceOriginals), 3);
        AddSpanning(layout, Row(new Label { Text = "Password:", AutoSize = true, Anchor = AnchorStyles.Left }, _password, _confirmLabel, _confirmPassword), 4);
        AddSpanning(layout, Row(_start, _pauseResume, _cancel, _removeRedundant), 5);
        AddSpanning(layout, _progress, 6);
        layout.Controls.Add(_results, 0, 7);
        layout.SetColumnSpan(_results, 2);
        var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 2 };
        bottom.Controls.Add(_status, 0, 0);
        bottom.Controls.Add(Row(_licenseState, _offer), 0, 1);
        AddSpanning(layout, bottom, 8);
        Controls.Add(layout);
        // The menu is added last so WinForms docks it at the top first and the filled layout takes
        // the remaining area.
        Controls.Add(_menu);
        AcceptButton = _start;
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
        row.Controls.AddRange(controls);
        return row;
    }

    private static void AddSpanning(TableLayoutPanel layout, Control control, int row)
    {
        layout.Controls.Add(control, 0, row);
        layout.SetColumnSpan(control, 2);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        await RefreshLicenseStatusAsync();
        // A refusal at startup only informs the user; the window stays open for decryption,
        // verification and recovery.
        if (!LicenseAccessPolicy.IsStartupAllowed(_request, _licenseStatus))
            ShowLicenseRefusal();
        // Interrupted-file review is offered after the licence check, so it is available even when
        // encryption is refused.
        if (_journal.Discover().Count > 0 && MessageBox.Show(this,
                "A previous run was interrupted and left files for review. Review them now?",
                "Interrupted files", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            ReviewRecovery();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (IsRunning)
        {
            // Closing is always refused while a run is active. If the user agrees, the run is
            // cancelled and StartAsync calls Close after its cleanup, when IsRunning is already
            // false.
            e.Cancel = true;
            if (MessageBox.Show(this, "An operation is running. Cancel it and close the window when it has stopped?",
                    "Operation running", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                _closeWhenStopped = true;
                _cancellation?.Cancel();
            }
            return;
        }
        // RestoreBounds holds the normal-state size while the window is maximized or minimized, so
        // the saved size is never the maximized one.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        UiPreferenceStore.Save(_preferences with
        {
            Width = bounds.Width,
            Height = bounds.Height,
            Maximized = WindowState == FormWindowState.Maximized,
            SelectedMode = (int)SelectedMode,
            IncludeSubfolders = _includeSubfolders.Checked,
            WarningFileCount = _thresholds.FileCount,
            WarningLargestFileBytes = _thresholds.LargestFileBytes,
            WarningTotalInputBytes = _thresholds.TotalInputBytes
        });
        base.OnFormClosing(e);
    }

    private void UpdateControls()
    {
        var running = IsRunning;
        var mode = SelectedMode;
        var transforms = mode is WorkMode.Encrypt or WorkMode.Decrypt;
        // The whole menu is disabled during a run, so licence actions, threshold edits and
        // recovery review can't start mid-operation.
        _menu.Enabled = !running;
        foreach (var control in new Control[] { _mode, _addFiles, _addFolder, _removeSelection, _clearSelection, _password, _start })
            control.Enabled = !running;
        // Include subfolders is enabled only in Encrypt mode.
        _includeSubfolders.Enabled = !running && mode == WorkMode.Encrypt;
        // Output location and retention options apply only to Encrypt and Decrypt.
        _inPlace.Enabled = _toFolder.Enabled = _keepOriginals.Enabled = _replaceOriginals.Enabled = !running && transforms;
        _outputFolder.Enabled = _browseOutput.Enabled = !running && transforms && _toFolder.Checked;
        // The confirmation box is shown only in Encrypt mode, because only encryption compares it
        // with the password.
        _confirmLabel.Visible = _confirmPassword.Visible = mode == WorkMode.Encrypt;
        _confirmPassword.Enabled = !running;
        _removeRedundant.Visible = mode == WorkMode.RedundantCopies;
        // Removal is enabled only when the last search found at least one Identical result.
        _removeRedundant.Enabled = !running && _redundant.Any(result => result.Status == RedundantCopyStatus.Identical);
        _pauseResume.Enabled = _cancel.Enabled = running;
        _pauseResume.Text = _pause.IsPaused ? "&Resume" : "&Pause";
    }

    private void RefreshSelection()
    {
        _selectionList.Items.Clear();
        foreach (var selection in _selections)
            _selectionList.Items.Add(new ListViewItem([selection.Kind.ToString(), selection.Path]) { Tag = selection });
    }

    private void AddFiles()
    {
        using var dialog = new OpenFileDialog { Multiselect = true, Title = "Add files" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _selections.AddRange(dialog.FileNames.Select(path => new InputSelection(path, SelectionKind.File)));
        RefreshSelection();
    }

    private void AddFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = "Add a folder" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _selections.Add(new InputSelection(dialog.SelectedPath, SelectionKind.Folder));
        RefreshSelection();
    }

    private void RemoveSelection()
    {
        // The selected rows are copied first. Each row's Tag is the InputSelection added in
        // RefreshSelection, and List.Remove drops one matching entry per selected row.
        foreach (var selection in _selectionList.SelectedItems.Cast<ListViewItem>().Select(item => (InputSelection)item.Tag!).ToArray())
            _selections.Remove(selection);
        RefreshSelection();
    }

    private void BrowseOutput()
    {
        using var dialog = new FolderBrowserDialog { Description = "Output folder", SelectedPath = _outputFolder.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK) _outputFolder.Text = dialog.SelectedPath;
    }

    private void TogglePause()
    {
        if (_pause.IsPaused) _pause.Resume();
        else _pause.Pause();
        _status.Text = _pause.IsPaused ? "Paused." : "Resuming…";
        UpdateControls();
    }

    private async Task StartAsync()
    {
        var mode = SelectedMode;
        // Only encryption is licence-gated; decrypt, verify and redundant-copy search run without
        // a licence.
        if (mode == WorkMode.Encrypt && !LicenseAccessPolicy.IsOperationAllowed(OperationMode.Encrypt, _licenseStatus))
        {
            ShowLicenseRefusal();
            return;
        }
        // Every mode needs a password, not only encryption.
        if (_password.Text.Length == 0)
        {
            Warn("Enter the password.");
            return;
        }
        if (mode == WorkMode.Encrypt && _password.Text != _confirmPassword.Text)
        {
            Warn("The password and its confirmation do not match.");
            return;
        }

        // The password is copied into an array so it can be zeroed in the finally block once the
        // run ends, whatever the outcome.
        var password = _password.Text.ToCharArray();
        // Creating the source makes IsRunning true, so UpdateControls disables the inputs before
        // any await lets the user click again.
        _cancellation = new CancellationTokenSource();
        _results.Items.Clear();
        _progress.Value = 0;
        UpdateControls();
        try
        {
            switch (mode)
            {
                case WorkMode.Encrypt or WorkMode.Decrypt:
                    // This cast relies on Encrypt and Decrypt having the same values in WorkMode
                    // and OperationMode.
                    await RunOperationAsync((OperationMode)mode, password, _cancellation.Token);
                    break;
                case WorkMode.Verify:
                    await VerifyAsync(password, _cancellation.Token);
                    break;
                // Only RedundantCopies reaches this branch.
                default:
                    await FindRedundantAsync(password, _cancellation.Token);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Cancelled.";
        }
        finally
        {
            Array.Clear(password);
            // Resuming here means the next run never starts paused and the button text goes back
            // to Pause.
            _pause.Resume();
            _cancellation.Dispose();
            _cancellation = null;
            UpdateControls();
        }
        // This runs after the finally block so IsRunning is false and OnFormClosing lets the close
        // through.
        if (_closeWhenStopped) Close();
    }

    private async Task RunOperationAsync(OperationMode mode, char[] password, CancellationToken cancellationToken)
    {
        _status.Text = "Planning…";
        var request = new OperationRequest(
            mode,
            _selections.ToArray(),
            _outputFolder.Text,
            _includeSubfolders.Checked,
            _inPlace.Checked,
            _replaceOriginals.Checked ? SourceRetention.ReplaceOriginals : SourceRetention.KeepOriginals,
            _thresholds);
        var plan = await _planner.BuildAsync(request, cancellationToken);
        // Skips are listed even when blocking issues stop the run, so the user sees every excluded
        // item.
        AddSkips(plan.Skips);
        if (plan.BlockingIssues.Count > 0)
        {
            _status.Text = "The operation can't start.";
            Warn("The operation can't start:\n\n" + string.Join("\n", plan.BlockingIssues));
            return;
        }
        // With no blocking issues, CanStart false means there is nothing left to process after
        // skips.
        if (!plan.CanStart)
        {
            _status.Text = "Nothing to process.";
            return;
        }
        if (!ConfirmPlan(plan)) { _status.Text = "Not started."; return; }

        // Progress is created on the UI thread, so its callback runs there even though the runner
        // reports from a pool thread.
        var progress = new Progress<OperationProgress>(value =>
        {
            SetProgress(value.OverallBytesProcessed, value.OverallBytes);
            _status.Text = $"{Path.GetFileName(value.CurrentFile)}: {RecoveryReviewForm.FormatBytes(value.CurrentFileBytes)} of {RecoveryReviewForm.FormatBytes(value.CurrentFileLength)} " +
                $"(file {Math.Min(value.CompletedFiles + 1, value.TotalFiles):N0} of {value.TotalFiles:N0}), elapsed {value.Elapsed:hh\\:mm\\:ss}" +
                (value.EstimatedRemaining is { } remaining ? $", about {remaining:hh\\:mm\\:ss} left" : string.Empty);
        });
        // The work runs off the UI thread. Task.Run gets no token, so the task always starts and
        // the runner itself observes cancellation.
        var summary = await Task.Run(() => _runner.RunAsync(plan, password, progress, cancellationToken, _pause), CancellationToken.None);
        foreach (var result in summary.Results)
            AddResult(result.Status.ToString(), result.SourcePath, result.DestinationPath, result.ErrorMessage ?? result.RetentionMessage);
        _status.Text = $"{summary.Successful:N0} succeeded, {summary.Failed:N0} failed, {summary.Cancelled:N0} cancelled, {summary.Skips.Count:N0} skipped. " +
            $"Originals: {summary.RemovedOriginals:N0} removed, {summary.RetainedOriginals:N0} retained.";
    }

    private bool ConfirmPlan(OperationPlan plan)
    {
        var text = $"{plan.Mode} {plan.Files.Count:N0} file(s): {RecoveryReviewForm.FormatBytes(plan.TotalSourceBytes)} in, about {RecoveryReviewForm.FormatBytes(plan.EstimatedOutputBytes)} out.\n" +
            $"{plan.ExistingDestinationCount:N0} destination(s) already exist and will be skipped; {plan.OtherSkipCount:N0} other item(s) are skipped.\n" +
            string.Concat(plan.Warnings.Select(warning => "\nWarning: " + warning.Message + "\n"));
        // The removal note appears only when originals are replaced.
        if (plan.Retention == SourceRetention.ReplaceOriginals)
            text += "\nEach original is removed after its output is verified. Removal is ordinary deletion and is not secure erasure.\n";
        // No is the default button, so pressing Enter does not start the run.
        return MessageBox.Show(this, text + "\nStart now?", "Confirm operation", MessageBoxButtons.YesNo,
            plan.Warnings.Count > 0 || plan.Retention == SourceRetention.ReplaceOriginals ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    private async Task<IReadOnlyList<string>?> DiscoverAsync(CancellationToken cancellationToken)
    {
        _status.Text = "Looking for .penc files…";
        var discovery = await _discovery.DiscoverAsync(_selections.ToArray(), cancellationToken);
        AddSkips(discovery.Skips);
        if (discovery.BlockingIssues.Count > 0)
        {
            _status.Text = "The files can't be checked.";
            Warn("The files can't be checked:\n\n" + string.Join("\n", discovery.BlockingIssues));
            return null;
        }
        if (discovery.Files.Count == 0)
        {
            _status.Text = $"No .penc files were found; {discovery.SkippedCount:N0} other item(s) skipped.";
            return null;
        }
        return discovery.Files;
    }

    private Progress<VerificationProgress> VerificationProgressReporter() => new(value =>
    {
        SetProgress(value.OverallBytes, value.TotalBytes);
        _status.Text = $"{Path.GetFileName(value.CurrentFile)}: {RecoveryReviewForm.FormatBytes(value.CurrentFileBytes)} of {RecoveryReviewForm.FormatBytes(value.CurrentFileLength)} " +
            $"({value.CompletedFiles:N0} of {value.TotalFiles:N0} done)";
    });

    private async Task VerifyAsync(char[] password, CancellationToken cancellationToken)
    {
        var files = await DiscoverAsync(cancellationToken);
        if (files is null) return;
        var progress = VerificationProgressReporter();
        // The first pass runs without resource approval (false). Files whose Argon2 settings need
        // approval come back as ResourceApprovalRequired.
        var results = await Task.Run(() => _verification.VerifyAsync(files, password, false, progress, cancellationToken, _pause), CancellationToken.None);
        var approval = results.Where(result => result.Status == EncryptedVerificationStatus.ResourceApprovalRequired).Select(result => result.Path).ToArray();
        if (approval.Length > 0 && MessageBox.Show(this,
                $"{approval.Length:N0} file(s) ask for Argon2 work above the normal approval threshold (256 MiB memory, 6 iterations, or 8 lanes). " +
                "Verifying them may take much memory and time. Verify them anyway?",
                "Resource approval", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
        {
            // Only the files that need approval are verified again, this time with approval
            // (true).
            var approved = await Task.Run(() => _verification.VerifyAsync(approval, password, true, progress, cancellationToken, _pause), CancellationToken.None);
            // The approved results replace the pending ones and are appended after the rest. If
            // the user declines, those files stay listed as ResourceApprovalRequired.
            results = results.Where(result => result.Status != EncryptedVerificationStatus.ResourceApprovalRequired).Concat(approved).ToArray();
        }
        foreach (var result in results)
            AddResult(result.Status.ToString(), result.Path, string.Empty, result.Message);
        _status.Text = $"{results.Count(result => result.Status == EncryptedVerificationStatus.Verified):N0} of {results.Count:N0} file(s) verified.";
    }

    private async Task FindRedundantAsync(char[] password, CancellationToken cancellationToken)
    {
        // Old results are cleared first, so a failed, empty or cancelled search can't leave stale
        // Identical entries that would enable removal.
        _redundant = [];
        var files = await DiscoverAsync(cancellationToken);
        if (files is null) return;
        var progress = VerificationProgressReporter();
        // If this throws on cancellation, _redundant stays empty and removal stays disabled.
        _redundant = await Task.Run(() => _verification.FindRedundantAsync(files, password, false, progress, cancellationToken, _pause), CancellationToken.None);
        foreach (var result in _redundant)
            AddResult(result.Status.ToString(), result.EncryptedPath, result.PlaintextPath, result.Message);
        _status.Text = $"{_redundant.Count(result => result.Status == RedundantCopyStatus.Identical):N0} plaintext file(s) have an identical verified .penc copy.";
    }

    private void RemoveRedundantCopies()
    {
        var identical = _redundant.Where(result => result.Status == RedundantCopyStatus.Identical).ToArray();
        // This guards against a click with no Identical results, even though the button is
        // normally disabled then.
        if (identical.Length == 0) return;
        if (MessageBox.Show(this,
                $"Remove {identical.Length:N0} plaintext file(s) whose .penc copy holds identical authenticated content? " +
                "The .penc files are kept. A file that changed since the comparison is retained. " +
                "Removal is ordinary deletion and is not secure erasure.",
                "Remove redundant plaintext", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        var outcomes = _redundantStorage.RemoveVerifiedPlaintext(identical);
        // The removal outcomes replace the comparison rows in the results list.
        _results.Items.Clear();
        foreach (var outcome in outcomes)
            AddResult(outcome.Removed ? "Removed" : "Retained", outcome.EncryptedPath, outcome.PlaintextPath, outcome.Message);
        _status.Text = $"{outcomes.Count(outcome => outcome.Removed):N0} plaintext file(s) removed, {outcomes.Count(outcome => !outcome.Removed):N0} retained.";
        // Results are cleared once used, so the same comparison can't drive a second removal;
        // UpdateControls then disables the button.
        _redundant = [];
        UpdateControls();
    }

    private void AddSkips(IEnumerable<OperationSkip> skips)
    {
        foreach (var skip in skips)
            AddResult("Skipped", skip.Path, string.Empty, skip.Reason);
    }

    private void AddResult(string status, string source, string destination, string? details) =>
        _results.Items.Add(new ListViewItem([status, source, destination, details ?? string.Empty]));

    /// <summary>
    /// This scales to the bar's 0–1000 range, using double arithmetic so large byte counts can't
    /// overflow a long product. For example, 250 of 1,000 bytes gives 250. A total of 0 or less
    /// shows 0, and the clamp caps a done count above the total at 1000.
    /// </summary>
    private void SetProgress(long done, long total) =>
        _progress.Value = total <= 0 ? 0 : (int)Math.Clamp(done * 1000.0 / total, 0, 1000);

    private void EditThresholds()
    {
        using var dialog = new ResourceThresholdDialog(_thresholds);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _thresholds = dialog.Thresholds;
        // Thresholds are saved at once, not only when the window closes.
        UiPreferenceStore.Save(_preferences with
        {
            WarningFileCount = _thresholds.FileCount,
            WarningLargestFileBytes = _thresholds.LargestFileBytes,
            WarningTotalInputBytes = _thresholds.TotalInputBytes
        });
    }

    private void ReviewRecovery()
    {
        using var form = new RecoveryReviewForm(_journal);
        form.ShowDialog(this);
    }

    private async Task<ProductLicenseStatus> RefreshLicenseStatusAsync()
    {
        var status = await _license.GetStatusAsync();
        _licenseStatus = status;
        ShowLicenseState();
        return status;
    }

    private void ShowLicenseState()
    {
        // With no status yet, the label reads just "License: ".
        _licenseState.Text = "License: " + _licenseStatus?.Message;
        // The offer link is shown only when a status exists and ShouldOffer accepts it.
        _offer.Visible = _licenseStatus is { } status && PowerEncrypterPurchasePresentation.ShouldOffer(status);
        _offer.Text = $"Buy {PowerEncrypterLicenseProduct.ProductName}: {PowerEncrypterPurchasePresentation.PriceDisplay}";
    }

    private void ShowLicenseRefusal()
    {
        var message = "Encryption needs a license for this device. Decryption, verification and recovery remain available.\n\n" +
            (_licenseStatus?.Message ?? "The license status could not be read.");
        if (_licenseStatus is { } status && PowerEncrypterPurchasePresentation.ShouldOffer(status))
        {
            if (MessageBox.Show(this, message + $"\n\n{PowerEncrypterLicenseProduct.ProductName} costs {PowerEncrypterPurchasePresentation.PriceDisplay}. Open the product page?",
                    "License required", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                OpenLink(PowerEncrypterPurchasePresentation.ProductPageUri);
            return;
        }
        MessageBox.Show(this, message, "License required", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task ShowLicenseDialogAsync()
    {
        var current = await RefreshLicenseStatusAsync();
        using var dialog = new LicenseDialog(current);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The menu is disabled while licence calls are awaited, because the form stays responsive
        // during them and the dialog could be reopened.
        _menu.Enabled = false;
        try
        {
            switch (dialog.SelectedAction)
            {
                case LicenseDialogAction.Status:
                    Inform((await RefreshLicenseStatusAsync()).Message);
                    break;
                case LicenseDialogAction.Activate:
                    ShowOperationResult(await _license.ActivateAsync(dialog.LicenseKey, dialog.CustomerEmail));
                    break;
                case LicenseDialogAction.Refresh:
                    ShowOperationResult(await _license.RefreshAsync());
                    break;
                case LicenseDialogAction.Deactivate:
                    if (MessageBox.Show(this, "Deactivate this device? Encrypting new files will need a license again. Decryption and recovery remain available.",
                            "Deactivate", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        break;
                    // The deactivation result becomes the current status directly, without a
                    // further refresh.
                    _licenseStatus = await _license.DeactivateAsync();
                    Inform(_licenseStatus.Message);
                    break;
                case LicenseDialogAction.DeviceInformation:
                    // This shows the status read before the dialog opened.
                    Inform($"Device ID: {current.DeviceId?.ToString() ?? "not yet assigned"}\n" +
                        $"Activation ID: {current.ActivationId?.ToString() ?? "none"}\n" +
                        $"Product: {current.ProductId} {current.MajorVersion}\nEnvironment: {current.Environment}");
                    break;
                case LicenseDialogAction.Support:
                    OpenLink(_license.SupportUri);
                    break;
            }
        }
        finally
        {
            // The menu is restored to match run state rather than simply re-enabled, since Start
            // may have been clicked during the await.
            _menu.Enabled = !IsRunning;
            ShowLicenseState();
        }
    }

    private void ShowOperationResult(ProductLicenseOperationResult result)
    {
        _licenseStatus = result.Status;
        Inform(result.Succeeded ? result.Status.Message : $"{result.Status.Message}\n\n({result.ErrorCode})");
    }

    private void OpenLink(Uri uri)
    {
        try
        {
            // UseShellExecute true makes the shell open the URI in the default browser; without
            // it, the URI would be started as an executable.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Warn($"The page {uri} could not be opened: {error.Message}");
        }
    }

    private void Inform(string message) =>
        MessageBox.Show(this, message, PowerEncrypterLicenseProduct.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);

    private void Warn(string message) =>
        MessageBox.Show(this, message, PowerEncrypterLicenseProduct.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
