using System.Diagnostics;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace PixelMark.SetupHost;

internal static class Program
{
    /// <summary>The assembly version's three parts, e.g. "1.0.0".</summary>
    public static string Version => typeof(Program).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// The payload hash built in with dotnet build -p:PayloadSha256=&lt;hex&gt;; empty when none
    /// was given, so the side file is read.
    /// </summary>
    public static string EmbeddedPayloadSha256 =>
        typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "PayloadSha256")?.Value ?? "";

    [STAThread]
    public static int Main(string[] args)
    {
        // Enumerable.Contains, not the span overload C# 14 prefers, so PixelMark-Uninstall.exe, a
        // copy of Setup.exe alone in the install folder, runs without System.Memory.dll.
        StoreSupport.Silent = Enumerable.Contains(args, "--silent");
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (Enumerable.Contains(args, "--uninstall")) return Uninstall(args);
        Application.Run(new InstallerForm());
        return StoreSupport.ExitCode;
    }

    /// <summary>
    /// Removes the registered install, as its UninstallString runs PixelMark-Uninstall.exe: 0 removed,
    /// 1 not installed, 3 declined or PixelMark open.
    /// </summary>
    private static int Uninstall(string[] args)
    {
        const string uninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PixelMark";
        string? installDir;
        using (var key = Registry.CurrentUser.OpenSubKey(uninstallKey)) installDir = key?.GetValue("InstallLocation") as string;
        // A folder without PixelMark.exe is never removed, so unrelated files stay.
        if (string.IsNullOrWhiteSpace(installDir) || !File.Exists(Path.Combine(installDir, "PixelMark.exe")))
        {
            if (!StoreSupport.Silent) MessageBox.Show("PixelMark is not installed.", "PixelMark Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
        // Windows can't delete a running exe, so the uninstaller in the install folder hands over
        // to a copy of itself in the temp folder.
        var self = Application.ExecutablePath;
        if (self.StartsWith(InstallerForm.NormalizePath(installDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            var copy = Path.Combine(Path.GetTempPath(), "PixelMark-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(self, copy);
            Process.Start(new ProcessStartInfo(copy, string.Join(" ", args)) { UseShellExecute = false });
            return 0;
        }
        if (!StoreSupport.Silent && MessageBox.Show("Remove PixelMark from this PC?", "PixelMark Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 3;
        if (!EnsureAppClosed(null, "uninstall")) return 3;
        InstallerForm.RemoveShortcuts();
        InstallerForm.RemoveExplorerMenus();
        Directory.Delete(installDir, true);
        Registry.CurrentUser.DeleteSubKeyTree(uninstallKey, false);
        if (!StoreSupport.Silent) MessageBox.Show("PixelMark was removed from this PC.", "PixelMark Setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }

    /// <summary>
    /// Replaces the folder's ACL with one inheritable full-control rule for the current user.
    /// NTFS ACLs exist only on Windows, so elsewhere the folder is left as it is.
    /// </summary>
    public static void RestrictToCurrentUser(string dir)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        Directory.SetAccessControl(dir, security);
    }

    /// <summary>
    /// True when no PixelMark process runs; while one does, silent mode gives up at once and
    /// otherwise the user may close it and retry.
    /// </summary>
    public static bool EnsureAppClosed(IWin32Window? owner, string action)
    {
        while (Process.GetProcessesByName("PixelMark").Length > 0)
        {
            if (StoreSupport.Silent || MessageBox.Show(owner, $"PixelMark is open. Close it, then choose Retry to {action}.", "PixelMark Setup", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                return false;
        }
        return true;
    }
}
