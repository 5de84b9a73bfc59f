using System;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>The game folder on disk: what is the player's, the shortcuts
/// Windows should have, and removing folders.</summary>
static class Files
{
    // ---------------------------------------------------------------- layout
    /// <summary>What an update leaves alone because it belongs to the player:
    /// saves, logs, cheats, launcher settings, mod state and game settings.</summary>
    public static bool Preserved(string rel)
    {
        // Case and slash style are normalised, so tar's forward-slash names and Windows paths
        // compare equal.
        string r = rel.Replace('/', '\\').ToLowerInvariant();
        if (r.StartsWith(@"vulkanruntime\saves\") || r.StartsWith(@"vulkanruntime\logs\")) return true;
        if (r == @"vulkanruntime\cheats.pnach") return true;
        if (r.StartsWith(@"vulkanruntime\launcher-") && r.EndsWith(".txt")) return true;
        // Only each mod's mod.toml is kept. The other files in a mod folder are replaced on
        // update.
        if (r.StartsWith(@"vulkanruntime\mods\") && r.EndsWith(@"\mod.toml")) return true;
        if (r == @"vulkanruntime\runtime\ac4_settings.ini") return true;
        return false;
    }

    /// <summary>A .lnk with the given target, made through WScript.Shell; with
    /// runAsAdmin the shortcut is marked to run as administrator.</summary>
    public static void CreateShortcut(string path, string target, string workDir,
        string description, bool runAsAdmin)
    {
        object shell = null, link = null;
        try
        {
            // Late-bound: no COM interop reference needed.
            Type t = Type.GetTypeFromProgID("WScript.Shell", true);
            shell = Activator.CreateInstance(t);
            link = t.InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type lt = link.GetType();
            lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty,
                null, link, new object[] { target });
            lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty,
                null, link, new object[] { workDir });
            // Explicit: icon 0, the embedded one.
            lt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty,
                null, link, new object[] { target + ",0" });
            lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty,
                null, link, new object[] { description });
            lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, link, null);
        }
        finally
        {
            // The COM objects are released even when a setter throws, so they are not held until
            // finalization.
            if (link != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
            if (shell != null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
        if (runAsAdmin)
        {
            // A Shell Link header starts with its size, 0x4C. Byte 21 holds
            // bit 0x2000 of the link flags: RunAsUser (Run as administrator).
            byte[] bytes = File.ReadAllBytes(path);
            // The file is patched only if it is long enough and its header size matches. Otherwise
            // the shortcut stays without the flag.
            if (bytes.Length > 24 && BitConverter.ToUInt32(bytes, 0) == 0x4C)
            {
                // Byte 21 is the second byte of the flags DWORD that starts at byte 20, so 0x20
                // there is flag bit 0x2000.
                bytes[21] |= 0x20;
                File.WriteAllBytes(path, bytes);
            }
        }
    }

    // ---------------------------------------------------------------- removal
    /// <summary>Make a directory and everything under it go away, including
    /// paths past 260 characters.</summary>
    public static void DeleteLong(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            string full = Path.GetFullPath(dir);
            // The \\?\ prefix lifts the 260-character limit for these calls.
            string longPath = full.StartsWith(@"\\?\") ? full : @"\\?\" + full;
            foreach (string f in Directory.GetFiles(longPath, "*", SearchOption.AllDirectories))
            {
                // Read-only files would make Directory.Delete fail.
                try { File.SetAttributes(f, FileAttributes.Normal); }
                catch { }
            }
            Directory.Delete(longPath, true);
        }
        catch { }
        // Whatever is left: rd on the extended-length path.
        if (Directory.Exists(dir))
            try {
                var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "cmd.exe", "/c rd /s /q \"\\\\?\\" + Path.GetFullPath(dir) + "\"")
                    { CreateNoWindow = true, UseShellExecute = false });
                // Waits at most 60 seconds and swallows errors, so the folder can still exist
                // after this returns.
                using (p) p.WaitForExit(60000);
            }
            catch { }
    }

    /// <summary>Paths past 260 characters for the .NET file APIs.</summary>
    public static void ModernPaths()
    {
        try
        {
            // AppContext switches are cached once read, so these take effect only if they are set
            // before the file APIs first use them.
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
        }
        catch { }
    }

    public static long FolderSizeKb(string dir)
    {
        try {
            // An unreadable folder gives 0 instead of an error.
            return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories)
                .Sum(f => f.Length) / 1024;
        } catch { return 0; }
    }

    /// <summary>The language the game will run in: a flag the launcher reads,
    /// and the Spanish mod switched on or off to match.</summary>
    public static void SetGameLanguage(string gameDir, bool english)
    {
        string vr = Path.Combine(gameDir, "VulkanRuntime");
        // Written as UTF-8 without a BOM, so the file holds just "en" or "es".
        File.WriteAllText(Path.Combine(vr, "launcher-language.txt"),
            english ? "en" : "es", new UTF8Encoding(false));

        string toml = Path.Combine(vr, @"mods\espanol\mod.toml");
        // If there is no Spanish mod, only the language flag is written.
        if (File.Exists(toml)) SetModEnabled(toml, !english);
    }

    /// <summary>Switches a mod on or off in its mod.toml, keeping its other lines.</summary>
    public static void SetModEnabled(string toml, bool enabled)
    {
        var lines = File.ReadAllLines(toml).ToList();
        // The first line that starts with "enabled" and contains "=" is replaced. If there is
        // none, the setting is added at the top.
        int at = lines.FindIndex(l => l.TrimStart().StartsWith("enabled", StringComparison.OrdinalIgnoreCase)
            && l.Contains("="));
        string want = "enabled = " + (enabled ? "true" : "false");
        if (at >= 0) lines[at] = want; else lines.Insert(0, want);
        File.WriteAllLines(toml, lines, new UTF8Encoding(false));
    }
}
