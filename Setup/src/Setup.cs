using System;
using System.Windows.Forms;

static class Setup
{
    [STAThread]
    static void Main(string[] args)
    {
        // Before any file API: the long-path switches are read once and then cached.
        Files.ModernPaths();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Length > 1 && args[0] == "--preview")
        {
            using (var w = new Wizard()) w.Preview(args[1]);
            return;
        }
        Application.Run(new Wizard());
    }
}
