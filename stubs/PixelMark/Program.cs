// Stand-in for the PixelMark application that Setup installs: a window listing the paths it was
// started with (the Explorer menu and Send To pass the clicked items).
using System.Windows.Forms;

internal static class Program
{
    [System.STAThread]
    private static void Main(string[] args)
    {
        var paths = new ListBox { Dock = DockStyle.Fill };
        paths.Items.AddRange(args);
        Application.Run(new Form { Text = "PixelMark (stand-in)", Controls = { paths } });
    }
}
