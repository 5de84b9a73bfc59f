using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

/// <summary>Everything the installer checks up front.</summary>
static class Deps
{
    // ---------------------------------------------------------------- system
    /// <summary>64-bit Windows 10 or later.</summary>
    public static bool Windows64
    {
        get
        {
            // Both conditions are required, so 32-bit Windows 10 and 64-bit Windows 8 both fail.
            return Environment.Is64BitOperatingSystem
                && Environment.OSVersion.Version.Major >= 10;
        }
    }

    /// <summary>The installed .NET Framework 4.x release number, 0 when it can't
    /// be read.</summary>
    public static int NetRelease
    {
        get
        {
            try
            {
                // The value must be stored as a DWORD and come back as an int. A missing key,
                // another value type or an access error all give 0.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                           @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    if (key != null && key.GetValue("Release") is int)
                        return (int)key.GetValue("Release");
            }
            catch { }
            return 0;
        }
    }

    public static bool VulkanLoader
    {
        get
        {
            // Only the presence of the loader DLL in System32 is checked, not its version.
            return File.Exists(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.System), "vulkan-1.dll"));
        }
    }

    /// <summary>Display name of every display adapter in the machine, read from
    /// the registry.</summary>
    public static System.Collections.Generic.List<string> Gpus()
    {
        // The display adapter device class key. Its four-digit subkeys each hold one adapter
        // driver instance.
        const string KEY = @"SYSTEM\CurrentControlSet\Control\Class\" +
            "{4d36e968-e325-11ce-bfc1-08002be10318}";
        var names = new System.Collections.Generic.List<string>();
        try
        {
            using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(KEY))
            {
                // A missing class key gives an empty list, not an error.
                if (cls == null) return names;
                foreach (string sub in cls.GetSubKeyNames())
                    // Four digits: an adapter. Anything else - Properties - is not.
                    if (sub.Length == 4 && char.IsDigit(sub[0]))
                    {
                        try
                        {
                            using (RegistryKey k = cls.OpenSubKey(sub))
                            {
                                object v = k == null ? null : k.GetValue("DriverDesc");
                                // Duplicate names are dropped, so two identical cards are listed
                                // once.
                                if (v != null && !names.Contains(v.ToString()))
                                    names.Add(v.ToString());
                            }
                        }
                        catch { }
                    }
            }
        }
        catch { }
        // Microsoft's own software renderer is not a real GPU.
        return names.Where(g => !g.StartsWith("Microsoft Basic",
            StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Where to point someone whose graphics driver is gone or too old.</summary>
    public static string DriverPage(System.Collections.Generic.IEnumerable<string> gpus)
    {
        // The first adapter that matches a vendor decides the page. An empty list, or one with no
        // known vendor, falls through to the general page.
        foreach (string g in gpus)
        {
            string up = g.ToUpperInvariant();
            if (up.Contains("NVIDIA")) return "https://www.nvidia.com/Download/index.aspx";
            if (up.Contains("AMD") || up.Contains("RADEON")) return "https://www.amd.com/support";
            if (up.Contains("INTEL")) return "https://www.intel.com/content/www/us/en/download-center/home.html";
        }
        return "https://www.vulkan.org/";
    }

    /// <summary>The tar.exe Windows ships in System32, which unpacks the bundled
    /// archives.</summary>
    public static string TarExe
    {
        get { return Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.System), "tar.exe"); }
    }

    /// <summary>A package name from the folder name in MSYS2's local package
    /// database.</summary>
    private static string PackageName(string dir)
    {
        // <name>-<epoch-or-version>-<release>: the release is the last
        // dash-group, and the name is everything before the second to last.
        int last = dir.LastIndexOf('-');
        // With no dash, or only a leading one, the whole folder name is returned.
        if (last <= 0) return dir;
        // Example: "mingw-w64-ucrt-x86_64-gcc-13.2.0-3" gives "mingw-w64-ucrt-x86_64-gcc". A name
        // with a single dash comes back whole.
        int second = dir.LastIndexOf('-', last - 1);
        return second > 0 ? dir.Substring(0, second) : dir;
    }

    /// <summary>The ucrt64 packages missing from the toolchain already on disk.</summary>
    public static System.Collections.Generic.List<string> MissingPackages()
    {
        var have = new System.Collections.Generic.HashSet<string>();
        // If the package database folder is missing, every needed package counts as missing.
        string db = Path.Combine(Product.MsysDir, @"var\lib\pacman\local");
        if (Directory.Exists(db))
            foreach (string dir in Directory.GetDirectories(db))
                have.Add(PackageName(Path.GetFileName(dir)));
        string[] need = { "gcc", "cmake", "ninja", "pkgconf", "sdl3",
            "shaderc", "vulkan-headers", "vulkan-loader", "python",
            "python-pillow" };
        return need.Select(p => "mingw-w64-ucrt-x86_64-" + p)
            .Where(p => !have.Contains(p)).ToList();
    }

    public static bool ToolsReady
    {
        get {
            // The package list and the cmake binary on disk must both be present for the tools to
            // count as ready.
            return MissingPackages().Count == 0
                && File.Exists(Path.Combine(Product.MsysDir,
                    @"ucrt64\bin\cmake.exe"));
        }
    }

    /// <summary>Free space on the drive a path lands on, in bytes - -1 when the
    /// volume can't be asked.</summary>
    public static long FreeBytes(string path)
    {
        // GetFullPath makes a relative path resolve to a real root before the drive is asked.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace; }
        catch { return -1; }
    }
}
