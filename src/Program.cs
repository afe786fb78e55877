using System.Diagnostics;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;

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
        StoreSupport.Silent = args.Contains("--silent");
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallerForm());
        return StoreSupport.ExitCode;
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
