/*
 * Runs a per-user installer window: the user picks a location and options, then InstallAsync
 * checks the payload zip (embedded, or beside Setup) against a SHA-256 value and extracts it into
 * a hidden staging folder next to the target. The staging folder is then renamed into place, with
 * any previous installation first moved to a backup that is moved back if that rename fails. After
 * the swap it writes Start menu and optional desktop shortcuts, optional Explorer context-menu and
 * Send To entries, and an uninstall registration under HKCU. The _cts field doubles as the busy
 * flag: the Cancel button, the closing handler and the agree checkbox all test it, and
 * InstallAsync clears it in its finally block. In silent mode the window stays invisible and the
 * install runs once when the form is shown, reporting through StoreSupport exit codes and logs.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace PixelMark.SetupHost;

internal sealed class InstallerForm : Form
{
    private readonly TextBox _path = new();
    private readonly ProgressBar _progress = new();
    private readonly Label _status = new();
    private readonly ZalbefenSetupUi.ZalbefenButton _install = new(primary: true);
    private readonly ZalbefenSetupUi.ZalbefenButton _browse = new(primary: false);
    private readonly CheckBox _desktopShortcut = new();
    private readonly CheckBox _explorer = new();
    private readonly CheckBox _launch = new();
    private readonly CheckBox _agree = new();
    /// <summary>
    /// Non-null only while InstallAsync runs, so its presence is what Cancel, FormClosing and the
    /// agree checkbox treat as "installing".
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set just before the form closes itself after an install, so FormClosing lets that close
    /// through instead of turning it into a cancellation.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Fallback payload zip, expected in the Setup executable's folder and named with
    /// Program.Version.
    /// </summary>
    private string PayloadPath => Path.Combine(AppContext.BaseDirectory, $"PixelMark-Payload-{Program.Version}.zip");
    /// <summary>
    /// Sidecar checksum file, read only when Program supplies no embedded SHA-256 value.
    /// </summary>
    private string HashPath => PayloadPath + ".sha256";
    private bool PayloadAvailable => EmbeddedPayload.Locate() != null || File.Exists(PayloadPath);
    /// <summary>
    /// Prefers the embedded payload whenever EmbeddedPayload.Locate finds one. The file fallback is
    /// opened for async reads with a 4 MiB buffer and read sharing. Each call returns a new stream
    /// that the caller must dispose.
    /// </summary>
    private Stream OpenPayloadStream() => EmbeddedPayload.Locate() != null
        ? EmbeddedPayload.Open()
        : new FileStream(PayloadPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4194304, true);
    /// <summary>
    /// The hidden silent-mode form is shown without taking focus from whatever window is active.
    /// </summary>
    protected override bool ShowWithoutActivation => StoreSupport.Silent;

    public InstallerForm()
    {
        // Layout is suspended while the fixed 96-DPI coordinates below are assigned; DPI
        // auto-scaling then adjusts them together when layout resumes.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "PixelMark Setup";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(620, 432);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.White;
        ForeColor = SystemColors.ControlText;
        // Reuses the Setup executable's own icon; any failure just leaves the default form icon.
        try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }

        var title = new Label { Text = "Install PixelMark " + Program.Version, Font = new Font("Segoe UI", 20F, FontStyle.Bold), AutoSize = true, Location = new Point(28, 22) };
        var subtitle = new Label { Text = "Photo and PDF watermarking • everything stays on this PC", AutoSize = false, Size = new Size(560, 44), Location = new Point(31, 70) };
        var pathLabel = new Label { Text = "Install location", Font = new Font("Segoe UI", 9F, FontStyle.Bold), AutoSize = true, Location = new Point(31, 120) };
        // Defaults to a per-user folder under LocalApplicationData\Programs. The box is read-only,
        // so the path changes only through Browse.
        _path.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PixelMark");
        _path.SetBounds(31, 143, 448, 28);
        _path.ReadOnly = true;
        _path.TabStop = false;
        _path.BackColor = Color.WhiteSmoke;
        _path.AccessibleName = "Install location";
        _browse.Text = "Browse…"; _browse.Size = new Size(100, 34); _browse.Location = new Point(489, 140);
        _browse.Click += (_, _) => Browse();

        _agree.Text = "I agree to the PixelMark licence terms";
        _agree.AutoSize = true;
        _agree.Location = new Point(32, 196);
        var licence = new LinkLabel { Text = "View licence", AutoSize = true, Location = new Point(340, 198) };
        var privacy = new LinkLabel { Text = "Privacy notice", AutoSize = true, Location = new Point(450, 198) };
        licence.LinkClicked += (_, _) => ShowLicence();
        privacy.LinkClicked += (_, _) => ShowPayloadText("PRIVACY.md", "PixelMark Privacy Notice");
        _desktopShortcut.Text = "Create a desktop shortcut";
        _desktopShortcut.Checked = true;
        _desktopShortcut.AutoSize = true;
        _desktopShortcut.Location = new Point(32, 230);
        _launch.Text = "Launch PixelMark after installation";
        _launch.Checked = true;
        _launch.AutoSize = true;
        _launch.Location = new Point(32, 262);
        _explorer.Text = "Add \"Watermark with PixelMark\" to the right-click menu and Send To";
        _explorer.Checked = true;
        _explorer.AutoSize = true;
        _explorer.Location = new Point(32, 294);

        // The payload check runs once at construction, so this message does not update if the zip
        // appears later.
        _status.Text = PayloadAvailable ? "Ready to install." : Path.GetFileName(PayloadPath) + " is missing. Keep it in the same folder as this Setup program.";
        _status.AutoSize = false;
        _status.AutoEllipsis = true;
        _status.SetBounds(32, 332, 556, 24);
        _progress.SetBounds(32, 360, 556, 10);

        var cancel = new ZalbefenSetupUi.ZalbefenButton(false) { Text = "Cancel", Size = new Size(100, 34), Location = new Point(378, 384) };
        // Before an install starts, Cancel closes the window; during an install it only signals
        // the token, and InstallAsync's OperationCanceledException handler reports the result.
        cancel.Click += (_, _) => { if (_cts == null) Close(); else _cts.Cancel(); };
        _install.Text = "Install"; _install.Size = new Size(110, 34); _install.Location = new Point(486, 384);
        _install.Enabled = false;
        _install.Click += async (_, _) => await InstallAsync();
        // Install is enabled only with agreement, no install running and a payload present.
        // SetBusy later applies the same rule without the _cts test.
        _agree.CheckedChanged += (_, _) => _install.Enabled = _agree.Checked && _cts == null && PayloadAvailable;

        Controls.AddRange(new Control[] { title, subtitle, pathLabel, _path, _browse, _agree, licence, privacy, _desktopShortcut, _launch, _explorer, _status, _progress, cancel, _install });
        CancelButton = cancel; AcceptButton = _install;
        ResumeLayout(false); PerformLayout();
        // Silent mode accepts the licence, never launches the app, and keeps the form invisible
        // and off-screen so the install runs without any visible UI.
        if (StoreSupport.Silent)
        {
            _agree.Checked = true; _launch.Checked = false;
            // A silent run recreates the desktop shortcut only when one already exists there.
            _desktopShortcut.Checked = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PixelMark.lnk"));
            ShowInTaskbar = false; FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual; Location = new Point(-32000, -32000);
            Opacity = 0;
            // Runs the install once the form is shown, then sets _allowClose so the close is not
            // treated as a cancel. The IsDisposed check covers the case where a successful install
            // has already closed the form.
            Shown += async (_, _) => { await InstallAsync(); _allowClose = true; if (!IsDisposed) Close(); };
        }
        // Closing while _cts is set is vetoed and turned into a cancel request; the form stays
        // open until InstallAsync unwinds.
        FormClosing += (_, e) => { if (_cts != null && !_allowClose) { e.Cancel = true; _status.Text = "Cancelling installation…"; _cts.Cancel(); } };
        FormClosed += (_, _) => { try { File.Delete(LicenceCopyPath); } catch { } };
    }

    private static string LicenceCopyPath => Path.Combine(Path.GetTempPath(), "PixelMark-LICENCE.txt");

    private void ShowLicence() => ShowPayloadText("LICENCE.md", "PixelMark Licence");

    /// <summary>
    /// Reads the named entry from the payload zip on every call, strips simple markdown, and shows
    /// it in a modal read-only dialog. A missing entry or unreadable payload produces an
    /// information box instead.
    /// </summary>
    private void ShowPayloadText(string fileName, string title)
    {
        string markdown;
        try
        {
            using var stream = OpenPayloadStream();
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var entry = archive.GetEntry(fileName) ?? throw new FileNotFoundException(fileName + " is not in the installer payload.");
            using var reader = new StreamReader(entry.Open());
            markdown = reader.ReadToEnd();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, title + " could not be opened.\n\n" + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Drops a BOM and normalises to LF so the multiline anchor matches each line, removes
        // heading markers, bold markers and backticks, then restores CRLF, which the multiline
        // TextBox needs to break lines. Example: "## Terms\n**Use**" becomes "Terms\r\nUse".
        markdown = Regex.Replace(markdown.TrimStart('\uFEFF').Replace("\r\n", "\n"), @"(?m)^#+\s*", "")
            .Replace("**", "").Replace("`", "").Replace("\n", "\r\n");
        using var dialog = new Form();
        dialog.SuspendLayout();
        dialog.AutoScaleDimensions = new SizeF(96F, 96F);
        dialog.AutoScaleMode = AutoScaleMode.Dpi;
        dialog.Text = title;
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.ClientSize = new Size(680, 500);
        dialog.MinimizeBox = false;
        dialog.ShowInTaskbar = false;
        dialog.Font = new Font("Segoe UI", 9.5F);
        dialog.Icon = Icon;
        var box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = markdown, BackColor = Color.White, WordWrap = true };
        var ok = new ZalbefenSetupUi.ZalbefenButton(true) { Text = "Close", Dock = DockStyle.Bottom, Height = 38, DialogResult = DialogResult.OK };
        dialog.Controls.Add(box); dialog.Controls.Add(ok); dialog.AcceptButton = ok; dialog.CancelButton = ok;
        // Moves the caret to the start and scrolls there, so the dialog opens at the top with no
        // text selected.
        dialog.Shown += (_, _) => { box.SelectionStart = 0; box.SelectionLength = 0; box.ScrollToCaret(); };
        dialog.ResumeLayout(false);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Flat-styles a plain Button; ZalbefenButton instances are returned untouched.
    /// </summary>
    private static void StyleButton(Button button, Color background, Color foreground)
    {
        if (button is ZalbefenSetupUi.ZalbefenButton) return;
        button.UseVisualStyleBackColor = false;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(100, 116, 139);
        button.BackColor = background;
        button.ForeColor = foreground;
        button.Font = new Font("Segoe UI Semibold", 9.5F);
        button.Cursor = Cursors.Hand;
    }

    private void Browse()
    {
        using var dialog = new FolderBrowserDialog { Description = "Choose where to install PixelMark", SelectedPath = _path.Text };
        // Appends the fixed product subfolder to the chosen folder, so picking D:\Apps yields a
        // dedicated subfolder inside D:\Apps rather than D:\Apps itself.
        if (dialog.ShowDialog(this) == DialogResult.OK) _path.Text = Path.Combine(dialog.SelectedPath, "PixelMark");
    }

    /// <summary>
    /// Verifies the payload, validates the destination and free space, extracts everything into
    /// staging, swaps staging into place, then writes shortcuts, menus and registration.
    /// Cancellation and failures are caught here and shown in the status label, or as exit codes in
    /// silent mode.
    /// </summary>
    private async Task InstallAsync()
    {
        var installDir = Path.GetFullPath(_path.Text.Trim());
        if (string.IsNullOrWhiteSpace(installDir)) return;
        // Option values are captured once, before the busy state begins, so the rest of the
        // install uses these copies.
        var desktopShortcut = _desktopShortcut.Checked;
        var explorerMenus = _explorer.Checked;
        var launchAfter = _launch.Checked;

        _cts = new CancellationTokenSource();
        SetBusy(true);
        try
        {
            _status.Text = "Checking installer payload…";
            using var payload = await OpenVerifiedPayloadAsync(_cts.Token);
            // Destination validation runs after payload verification, so a bad payload is reported
            // before any path problem.
            ValidateInstallDestination(installDir);
            using var archive = new ZipArchive(payload, ZipArchiveMode.Read, true);
            // Directory entries have an empty Name, so total is the summed uncompressed size of
            // file entries only.
            var entries = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToArray();
            var total = entries.Sum(e => e.Length);
            var drive = new DriveInfo(Path.GetPathRoot(installDir) ?? installDir);
            // Requires the payload size plus 512 MiB (512L << 20 = 536,870,912 bytes). Example: a
            // 300 MiB payload needs at least 812 MiB free on the target drive.
            if (drive.AvailableFreeSpace < total + (512L << 20))
                throw new IOException($"Not enough free disk space. Approximately {total / 1024d / 1024d / 1024d:0.0} GB plus working space is required.");
            // A drive root has no parent and is already rejected by validation; the parent is
            // created when it does not exist yet.
            var parent = Directory.GetParent(installDir)?.FullName ?? throw new InvalidDataException("Choose an installation folder below a valid parent directory.");
            Directory.CreateDirectory(parent);
            // Staging and backup live in the same parent as the target, so the Directory.Move
            // calls below are renames within one volume. The GUID suffix keeps them from colliding
            // with earlier runs.
            var staging = Path.Combine(parent, ".PixelMark.staging-" + Guid.NewGuid().ToString("N"));
            var backup = Path.Combine(parent, ".PixelMark.backup-" + Guid.NewGuid().ToString("N"));
            bool oldMoved = false, swapped = false;
            try
            {
                Directory.CreateDirectory(staging);
                Program.RestrictToCurrentUser(staging);
                long done = 0;
                // Iterates all entries, including directory entries, so empty folders in the zip
                // are recreated.
                foreach (var entry in archive.Entries)
                {
                    _cts.Token.ThrowIfCancellationRequested();
                    // Every entry path is resolved through SafeTargetPath, so no entry can write
                    // outside staging.
                    var target = SafeTargetPath(staging, entry.FullName);
                    if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    _status.Text = "Installing " + entry.FullName;
                    using (var input = entry.Open())
                    using (var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true))
                    {
                        var buffer = new byte[1 << 20];
                        int read;
                        while ((read = await input.ReadAsync(buffer, _cts.Token)) > 0)
                        {
                            await output.WriteAsync(buffer.AsMemory(0, read), _cts.Token);
                            done += read;
                            // Progress is bytes written over total bytes. Example: 150 MB done of
                            // 300 MB gives 50; a zero total keeps the bar at 0.
                            _progress.Value = total <= 0 ? 0 : (int)Math.Clamp(done * 100 / total, 0, 100);
                        }
                    }
                    // Keeps the zip's timestamps on the extracted files whenever the entry has
                    // one.
                    if (entry.LastWriteTime != default) File.SetLastWriteTime(target, entry.LastWriteTime.LocalDateTime);
                    // Pumps the message loop between files so the status text and progress bar
                    // repaint.
                    Application.DoEvents();
                }
                // The extracted tree must contain the main executable at its root, or nothing is
                // swapped in.
                if (!File.Exists(Path.Combine(staging, "PixelMark.exe"))) throw new InvalidDataException("The payload was extracted but PixelMark.exe is missing.");
                // An uninstaller copy of Setup, written by CopySetupWithoutPayload, goes into
                // staging so it moves into place with the app.
                EmbeddedPayload.CopySetupWithoutPayload(Path.Combine(staging, "PixelMark-Uninstall.exe"));
                _status.Text = "Checking that PixelMark is closed.";
                // If the running app is not closed, the install is treated as a cancellation;
                // silent mode then reports exit code 3.
                if (!Program.EnsureAppClosed(this, "finish installing")) throw new OperationCanceledException();

                // The old installation is moved aside first, then staging is renamed into its
                // place. oldMoved and swapped record how far this got, for the rollback in the
                // catch below.
                if (Directory.Exists(installDir)) { _status.Text = "Replacing the previous application version…"; Directory.Move(installDir, backup); oldMoved = true; }
                Directory.Move(staging, installDir);
                swapped = true;
                var appExe = Path.Combine(installDir, "PixelMark.exe");
                var uninstaller = Path.Combine(installDir, "PixelMark-Uninstall.exe");
                // After the swap the previous version is deleted right away; the finally block
                // repeats this as a best-effort retry.
                TryDeleteDirectory(backup);
                CreateShortcuts(appExe, desktopShortcut);
                // Existing menu entries are always removed first, so unchecking the option on a
                // reinstall clears entries from an earlier install.
                RemoveExplorerMenus();
                if (explorerMenus) AddExplorerMenus(appExe);
                WriteUninstallRegistration(installDir, uninstaller, total);
                _progress.Value = 100;
                _status.Text = "Installation complete.";
                // Exit code 0 is set only after all registration steps succeed.
                StoreSupport.ExitCode = 0;
                if (!StoreSupport.Silent)
                    MessageBox.Show(this, "PixelMark installed successfully.\n\nOpen PixelMark and enter your licence key to start." + (explorerMenus ? "\n\nYou can also right-click photos, PDFs or folders and choose \"Watermark with PixelMark\"." : ""), "Installation complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (launchAfter)
                    Process.Start(new ProcessStartInfo(appExe) { WorkingDirectory = installDir, UseShellExecute = true });
                // _allowClose lets this Close pass FormClosing, even though _cts is still set at
                // this point.
                _allowClose = true; Close();
            }
            catch
            {
                // Rolls back only when the old folder was moved aside, the swap never happened,
                // and the target path is still free.
                if (!swapped && oldMoved && !Directory.Exists(installDir) && Directory.Exists(backup)) Directory.Move(backup, installDir);
                throw;
            }
            finally { TryDeleteDirectory(staging); if (swapped) TryDeleteDirectory(backup); }
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Installation cancelled.";
            // Every cancellation gets this log line, including the EnsureAppClosed refusal.
            if (StoreSupport.Silent) { StoreSupport.ExitCode = 3; StoreSupport.Log("PixelMark", "PixelMark is open, so nothing was changed."); }
        }
        catch (Exception ex)
        {
            _status.Text = "Installation failed.";
            if (StoreSupport.Silent)
            {
                // StoreSupport.CodeFor maps the exception to the silent-mode exit code.
                StoreSupport.ExitCode = StoreSupport.CodeFor(ex);
                StoreSupport.Log("PixelMark", "Install failed: " + ex);
            }
            else MessageBox.Show(this, ex.Message, "Installation failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Clearing _cts ends the busy state, re-enabling Cancel-to-close and normal window
            // closing.
            _cts?.Dispose(); _cts = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Rejects drive roots, the Setup folder, and the profile, Desktop, Documents, Program Files
    /// and Windows folders themselves. An existing target must not be a reparse point, and if it is
    /// non-empty it must be the registered installation, because the swap moves it aside and
    /// deletes it.
    /// </summary>
    private static void ValidateInstallDestination(string installDir)
    {
        var target = NormalizePath(installDir);
        var root = NormalizePath(Path.GetPathRoot(target) ?? target);
        if (string.Equals(target, root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose a product subfolder, not a drive root.");
        if (string.Equals(target, NormalizePath(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The installer cannot install over the folder containing Setup.exe.");
        foreach (var reserved in new[] { Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.Windows) }.Where(x => !string.IsNullOrWhiteSpace(x)))
            if (string.Equals(target, NormalizePath(reserved), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Choose a dedicated application subfolder, not a system or personal folder.");
        if (!Directory.Exists(target)) return;
        // A reparse-point target is refused before its contents are examined.
        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("The install destination cannot be a reparse point or symbolic link.");
        if (!Directory.EnumerateFileSystemEntries(target).Any()) return;
        if (!IsRegisteredInstallation(target))
            throw new InvalidDataException("The selected folder is not an existing PixelMark installation. Choose an empty folder or the registered PixelMark folder so unrelated files are never removed.");
    }

    /// <summary>
    /// Matches the InstallLocation recorded by WriteUninstallRegistration against the target, and
    /// requires the main executable to still be present there.
    /// </summary>
    private static bool IsRegisteredInstallation(string installDir)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PixelMark");
        var registered = key?.GetValue("InstallLocation") as string;
        return !string.IsNullOrWhiteSpace(registered) &&
               string.Equals(NormalizePath(registered), NormalizePath(installDir), StringComparison.OrdinalIgnoreCase) &&
               File.Exists(Path.Combine(installDir, "PixelMark.exe"));
    }

    /// <summary>
    /// Trailing separators are trimmed so "C:\Apps\X\" and "C:\Apps\X" compare equal; a root such
    /// as "C:\" becomes "C:" on both sides of a comparison.
    /// </summary>
    internal static string NormalizePath(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private static void TryDeleteDirectory(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { } }

    /// <summary>
    /// Returns an open payload stream positioned at 0. It is hashed first when an expected SHA-256
    /// exists; with no embedded or sidecar value it is returned unchecked.
    /// </summary>
    private async Task<Stream> OpenVerifiedPayloadAsync(CancellationToken token)
    {
        if (!PayloadAvailable) throw new FileNotFoundException("Keep " + Path.GetFileName(PayloadPath) + " in the same folder as this Setup program.", PayloadPath);
        var expected = Program.EmbeddedPayloadSha256;
        if (string.IsNullOrWhiteSpace(expected) && File.Exists(HashPath))
        {
            var text = await File.ReadAllTextAsync(HashPath, token);
            // Takes the first whitespace-separated token, so "ab12…  payload.zip" yields just the
            // hex digest.
            expected = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        }
        var stream = OpenPayloadStream();
        try
        {
            if (!string.IsNullOrWhiteSpace(expected))
            {
                var hash = await SHA256.HashDataAsync(stream, token);
                byte[] expectedBytes;
                try { expectedBytes = Convert.FromHexString(expected.Trim()); }
                catch (FormatException) { throw new InvalidDataException("The installer payload checksum is unreadable. Download the product package again."); }
                // A SHA-256 digest is 32 bytes; FixedTimeEquals compares all bytes regardless of
                // where they differ.
                if (expectedBytes.Length != 32 || !CryptographicOperations.FixedTimeEquals(expectedBytes, hash))
                    throw new InvalidDataException("The installer payload does not match this Setup (SHA-256 check failed). Download the PixelMark package again.");
                // Hashing read the stream to the end, so it is rewound for ZipArchive, which
                // requires a seekable stream.
                stream.Position = 0;
            }
            return stream;
        }
        catch { await stream.DisposeAsync(); throw; }
    }

    /// <summary>
    /// Resolves an entry path under root and rejects anything outside it. The trailing separator
    /// matters: "..\x" resolves beside staging and throws, and a sibling such as "staging-abcd"
    /// cannot pass as "staging-abc".
    /// </summary>
    private static string SafeTargetPath(string root, string relative)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe path found in installer payload.");
        return target;
    }

    /// <summary>
    /// AutoCheck false freezes the checkboxes without greying them. The path box stays read-only in
    /// both states.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _install.Enabled = !busy && _agree.Checked && PayloadAvailable;
        _browse.Enabled = !busy;
        _path.ReadOnly = true;
        _desktopShortcut.AutoCheck = !busy;
        _explorer.AutoCheck = !busy;
        _launch.AutoCheck = !busy;
        _agree.AutoCheck = !busy;
    }

    private static string SendToShortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SendTo), "PixelMark.lnk");

    /// <summary>
    /// Context-menu keys for image files, PDF files and folders, all under HKCU.
    /// </summary>
    private static readonly string[] ExplorerMenuKeys =
    {
        @"Software\Classes\SystemFileAssociations\image\shell\PixelMark",
        @"Software\Classes\SystemFileAssociations\.pdf\shell\PixelMark",
        @"Software\Classes\Directory\shell\PixelMark",
    };

    private static void AddExplorerMenus(string appExe)
    {
        foreach (var keyPath in ExplorerMenuKeys)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath, true);
            // The key's default value is the menu text; folders get their own wording.
            key.SetValue("", keyPath.Contains(@"\Directory\") ? "Watermark folder with PixelMark" : "Watermark with PixelMark");
            key.SetValue("Icon", appExe);
            using var command = key.CreateSubKey("command", true);
            // Quotes both the executable and %1, so paths with spaces reach the app as one
            // argument.
            command.SetValue("", "\"" + appExe + "\" \"%1\"");
        }
        // A failed Send To shortcut is ignored and does not fail the install.
        try { CreateShortcut(SendToShortcut, appExe); } catch { }
    }

    internal static void RemoveExplorerMenus()
    {
        foreach (var keyPath in ExplorerMenuKeys)
        {
            // Each key tree is deleted independently; missing keys and errors are ignored.
            try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); } catch { }
        }
        try { if (File.Exists(SendToShortcut)) File.Delete(SendToShortcut); } catch { }
    }

    /// <summary>
    /// Old shortcuts are removed first, so an unchecked desktop option also removes an earlier
    /// desktop shortcut.
    /// </summary>
    private static void CreateShortcuts(string appExe, bool desktop)
    {
        RemoveShortcuts();
        var start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "PixelMark.lnk");
        CreateShortcut(start, appExe);
        if (desktop) CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PixelMark.lnk"), appExe);
    }

    internal static void RemoveShortcuts()
    {
        foreach (var path in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "PixelMark.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PixelMark.lnk") })
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Creates a .lnk through the WScript.Shell COM object via dynamic binding. ",0" selects the
    /// first icon in the executable.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string appExe)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        var type = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("Windows Script Host is unavailable; could not create shortcuts.");
        dynamic shell = Activator.CreateInstance(type)!, shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = appExe; shortcut.WorkingDirectory = Path.GetDirectoryName(appExe); shortcut.IconLocation = appExe + ",0"; shortcut.Description = "PixelMark photo and PDF watermarking";
        shortcut.Save();
        // Releases both COM objects explicitly; release failures are ignored.
        try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut); } catch { }
        try { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); } catch { }
    }

    /// <summary>
    /// Writes the per-user Apps &amp; Features entry. InstallLocation here is what
    /// IsRegisteredInstallation later checks before allowing an install over a non-empty folder.
    /// </summary>
    private static void WriteUninstallRegistration(string installDir, string uninstaller, long installedBytes)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\PixelMark", true);
        key.SetValue("DisplayName", "PixelMark"); key.SetValue("DisplayVersion", Program.Version); key.SetValue("Publisher", "Example Publisher");
        key.SetValue("URLInfoAbout", "https://www.vendor.example/Apps/pixelmark/"); key.SetValue("HelpLink", "https://www.vendor.example/"); key.SetValue("Contact", "support@vendor.example");
        key.SetValue("InstallLocation", installDir); key.SetValue("DisplayIcon", Path.Combine(installDir, "PixelMark.exe")); key.SetValue("UninstallString", "\"" + uninstaller + "\" --uninstall");
        // Removes any QuietUninstallString value, leaving only the interactive --uninstall command
        // registered.
        try { key.DeleteValue("QuietUninstallString", false); } catch { }
        key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord); key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
        // EstimatedSize is in kilobytes, clamped to int range. Example: 314,572,800 bytes gives
        // 307,200.
        key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, installedBytes / 1024), Microsoft.Win32.RegistryValueKind.DWord);
    }
}
