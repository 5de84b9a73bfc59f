using System;
using System.IO;

/// <summary>What the installer is told about itself: where to install, and where
/// to put the shortcuts.</summary>
static class Product
{
    // ---------------------------------------------------------------- identity
    public const string Project    = "Zenvovia";
    public const string Game       = "Ace Combat 04: Shattered Skies";
    public const string LinkName   = "Ace Combat 04 Shattered Skies";
    public const string Key        = "Zenvovia";
    public const bool   ToolsRequired = true;

    // ---------------------------------------------------------------- paths
    /// <summary>MSYS2 lives at C:\msys64 unless AC4_MSYS names another folder.</summary>
    public static string MsysDir
    {
        get
        {
            string env = Environment.GetEnvironmentVariable("AC4_MSYS");
            // A trailing backslash is cut so that Path.GetDirectoryName gives the parent folder,
            // which is where the toolchain archive unpacks.
            if (!string.IsNullOrEmpty(env)) return env.TrimEnd('\\');
            return @"C:\msys64";
        }
    }

    public static bool Test
    {
        // Test mode is on only when the value is exactly "1". Any other value, or no variable at
        // all, means a real install.
        get { return Environment.GetEnvironmentVariable("AC4_SETUP_TEST") == "1"; }
    }

    /// <summary>Where the test run puts its shortcuts, so that it never writes
    /// into a real Desktop or Start Menu.</summary>
    private static string TestDir
    {
        get { return Path.Combine(Path.GetTempPath(), "ac4-setup-test"); }
    }

    /// <summary>The Uninstall key Windows lists the game under.</summary>
    public static string UninstallKey
    {
        // A test run writes its own key with "-test" appended, so it never overwrites the real
        // uninstall entry.
        get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Key +
                     (Test ? "-test" : ""); }
    }

    public static string StartMenuDir
    {
        get {
            // In test mode the Start Menu folder sits under the temporary test folder instead of
            // the user's Programs folder.
            string programs = Test ? Path.Combine(TestDir, "Programs")
                : Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            return Path.Combine(programs, LinkName);
        }
    }

    /// <summary>The Desktop shortcut's path; GetFolderPath asks Windows where the
    /// Desktop folder really is.</summary>
    public static string DesktopLink
    {
        get {
            string desktop = Test ? Path.Combine(TestDir, "Desktop")
                : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // The folder is created on every read, so the shortcut can be saved even before the
            // test Desktop folder exists.
            Directory.CreateDirectory(desktop);
            return Path.Combine(desktop, LinkName + ".lnk");
        }
    }
}
