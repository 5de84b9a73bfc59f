using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

/// <summary>The install itself, on a worker thread, reporting where it is.
/// Cancellable while it unpacks.</summary>
class InstallJob
{
    public string Iso;
    public string Dest;
    public bool Tools;
    public bool English;
    /// <summary>
    /// Arguments are a fraction from 0 to 1, a phase title and a detail line. It is called from the
    /// worker thread and from tar's output event threads.
    /// </summary>
    public Action<double, string, string> Progress;
    public CancellationToken Cancel;
    public bool Updated;

    /// <summary>
    /// Kept so that Abort, which runs on another thread, can kill the running tar.
    /// </summary>
    private Process tar;

    // ------------------------------------------------------------- payload
    public static bool IsInstall(string dir)
    {
        // The launcher exe and the runtime folder together mark an existing install, which makes
        // the run an update.
        return File.Exists(Path.Combine(dir, "Jugar.exe"))
            && Directory.Exists(Path.Combine(dir, "VulkanRuntime"));
    }

    /// <summary>An archive embedded in the installer.</summary>
    private static Stream Resource(string name)
    {
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (s == null)
            throw new InvalidDataException(L.T("Al instalador le falta ", "The setup is missing ") +
                name + ".");
        return s;
    }

    /// <summary>
    /// entries is the expected file count in the archive and only scales progress. from and to
    /// bound this phase's slice of the bar.
    /// </summary>
    private void Unpack(string resource, int entries, string into,
        string temp, double from, double to, string phase)
    {
        string arch = Path.Combine(temp, resource);
        // The first 8% of this phase goes to writing the archive out.
        using (Stream src = Resource(resource))
        using (FileStream dst = new FileStream(arch, FileMode.Create))
        {
            byte[] buf = new byte[1 << 20];
            long total = src.Length, seen = 0;
            for (int n; (n = src.Read(buf, 0, buf.Length)) > 0;)
            {
                Cancel.ThrowIfCancellationRequested();
                dst.Write(buf, 0, n);
                seen += n;
                // Example: from 0.03, to 0.30, half the archive written gives 0.03 + 0.27 × 0.08 ×
                // 0.5 = 0.0408.
                Progress(from + (to - from) * 0.08 * seen / total, phase,
                    L.T("Preparando los archivos...", "Preparing the files..."));
            }
        }
        Directory.CreateDirectory(into);
        var p = new ProcessStartInfo(Deps.TarExe, "-xvf \"" + arch + "\" -C \"" + into + "\"");
        p.UseShellExecute = false; p.CreateNoWindow = true;
        // tar writes one verbose line per file to stderr; both pipes are read
        // asynchronously so neither can fill up and stall it.
        p.RedirectStandardError = true; p.RedirectStandardOutput = true;
        // File names come out of tar as UTF-8.
        p.StandardErrorEncoding = System.Text.Encoding.UTF8;
        Process t = tar = Process.Start(p);
        using (t)
        {
            int seen = 0;
            var errors = new System.Text.StringBuilder();
            t.OutputDataReceived += (s, e) => { };
            // "x <name>" lines are extracted files; anything else is kept for
            // the error message.
            t.ErrorDataReceived += (s, e) => {
                if (e.Data == null) return;
                if (e.Data.StartsWith("x "))
                {
                    // Progress is reported only every 32 files to limit UI updates.
                    if (++seen % 32 == 0)
                        Progress(from + (to - from) *
                            (0.08 + 0.92 * Math.Min(1.0, (double)seen / Math.Max(1, entries))),
                            phase, e.Data.Substring(2));
                }
                else lock (errors) errors.AppendLine(e.Data);
            };
            t.BeginErrorReadLine(); t.BeginOutputReadLine();
            // Polls every 200 ms so that a cancel kills tar promptly.
            while (!t.WaitForExit(200))
                if (Cancel.IsCancellationRequested)
                    try { t.Kill(); } catch { }
            // The wait with no timeout also lets the async output handlers finish before errors is
            // read.
            t.WaitForExit();
            // A kill caused by cancelling surfaces as cancellation, not as a tar failure.
            Cancel.ThrowIfCancellationRequested();
            if (t.ExitCode != 0)
                throw new IOException(L.T("No se pudieron descomprimir los archivos", "The files could not be unpacked") +
                    " (tar " + t.ExitCode + "):\n" + errors.ToString().Trim());
        }
        // The copied archive is deleted only on success. On failure, removing the temp folder
        // takes it away.
        tar = null; File.Delete(arch);
    }

    /// <summary>Make a directory and everything under it go away, length limit
    /// or not.</summary>
    private static void DeleteTree(string dir)
    {
        Files.DeleteLong(dir);
    }

    // ---------------------------------------------------------- update runtime
    private static void MoveTree(string from, string to, bool update)
    {
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // from must have no trailing separator, or the first character of rel would be lost.
            string rel = f.Substring(from.Length + 1);
            string dest = Path.Combine(to, rel);
            // Preserved state survives an update: what the player set up, or
            // saved, is not something a download gets to decide for them.
            if (update && Files.Preserved(rel) && File.Exists(dest)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // The attribute is cleared so a read-only old file can be replaced.
            if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); }
            File.Move(f, dest);
        }
    }

    public void Run()
    {
        // Trimmed so that GetDirectoryName gives the parent and paths built on Dest stay
        // consistent.
        Dest = Path.GetFullPath(Dest).TrimEnd('\\');
        bool update = IsInstall(Dest);
        Updated = update;
        // A non-empty folder without an install is refused, so the game is never mixed into
        // unrelated files.
        if (!update && Directory.Exists(Dest) && Directory.EnumerateFileSystemEntries(Dest).Any())
            throw new IOException(L.T("La carpeta no está vacía y no tiene una instalación del juego.", "The folder is not empty and has no installation of the game."));

        // tar.exe ships with Windows 10+ (System32); checking up front turns a
        // raw Win32 exception out of Process.Start into a sentence.
        if (!File.Exists(Deps.TarExe))
            throw new IOException(L.T("Falta ", "Missing ") + Deps.TarExe + L.T(" (incluido en Windows 10 1803 y posteriores).", " (included in Windows 10 1803 and later)."));

        Progress(0.01, L.T("Comprobando tu ISO", "Checking your ISO"), "Ace Combat 04 USA (SLUS-20152)");
        // The disc is read and the image built before anything is written, so a bad ISO fails with
        // nothing changed.
        byte[] elf = InstallerCore.DiscElf(Iso);
        byte[] image = InstallerCore.BuildImage(elf);
        Cancel.ThrowIfCancellationRequested();

        string temp = Path.Combine(Path.GetTempPath(),
            "zenvovia-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            bool needTools = !Deps.ToolsReady;
            // Where the game's share of the progress bar ends and the
            // toolchain's begins.
            double splitAt = needTools ? 0.30 : 0.92;
            string root = Path.GetDirectoryName(Dest);
            Directory.CreateDirectory(root);
            // A new install unpacks straight into the destination, which a failed or cancelled
            // unpack takes away again; an update unpacks beside it and is then moved over.
            string into = update ? Path.Combine(root, ".zenvovia-update-" + Guid.NewGuid().ToString("N")) : Dest;
            try
            {
                Unpack("game.tar.xz", 402, into, temp, 0.03, splitAt,
                    L.T("Instalando el juego", "Installing the game"));
                if (update)
                {
                    Progress(splitAt, L.T("Actualizando la instalación", "Updating the installation"),
                        L.T("Se conservan tus partidas, ajustes y mods", "Your saves, settings and mods are kept"));
                    // Force the next run's data build.
                    string stamp = Path.Combine(Dest, @"VulkanRuntime\runtime\ac4_build.stamp");
                    if (File.Exists(stamp)) File.Delete(stamp);
                    // Files move only after the unpack has fully finished, so a cancelled update
                    // leaves the existing install untouched.
                    MoveTree(into, Dest, update);
                }
            }
            catch { if (!update) DeleteTree(into); throw; }
            finally { if (update) DeleteTree(into); }
            Directory.CreateDirectory(Path.Combine(Dest, "gamedata"));
            string ps2 = Path.Combine(Dest, @"gamedata\ps2_image.bin");
            // FileMode.Create replaces any image left from an earlier install.
            using (FileStream o = new FileStream(ps2, FileMode.Create))
            using (GZipStream z = new GZipStream(o, CompressionLevel.Optimal))
                z.Write(image, 0, image.Length);
            // An old loose image must not shadow the new one.
            string loose = Path.Combine(Dest, @"VulkanRuntime\runtime\ps2_image.bin");
            if (File.Exists(loose)) File.Delete(loose);
            // A source-tree install keeps the disc under its catalogue name.
            string src = Path.Combine(Dest, @"VulkanRuntime\source");
            if (File.Exists(Path.Combine(src, "CMakeLists.txt")))
                File.WriteAllBytes(Path.Combine(src, "SLUS_201.52"), elf);
            Directory.CreateDirectory(Path.Combine(Dest, @"VulkanRuntime\saves"));
            Directory.CreateDirectory(Path.Combine(Dest, @"VulkanRuntime\logs"));
            File.WriteAllText(Path.Combine(Dest, @"VulkanRuntime\launcher-iso.txt"),
                Path.GetFullPath(Iso), new System.Text.UTF8Encoding(false));
            Files.SetGameLanguage(Dest, English);

            if (needTools)
                Unpack("toolchain.tar.xz", 18482,
                    Path.GetDirectoryName(Product.MsysDir), temp, 0.30, 0.96,
                    L.T("Instalando las herramientas de compilación", "Installing the build tools"));
        }
        finally { DeleteTree(temp); }

        Progress(0.97, L.T("Creando accesos directos", "Creating shortcuts"), Product.LinkName);
        string jugarExe = Path.Combine(Dest, "Jugar.exe");
        string setupExe = Path.Combine(Dest, "Configurar AC4.exe");
        string uninstExe = Path.Combine(Dest, "Desinstalar.exe");
        string friendly = L.T("Jugar ", "Play ") + Product.Game;

        // The two Play shortcuts run as administrator. The settings and uninstall shortcuts do
        // not.
        Files.CreateShortcut(Product.DesktopLink, jugarExe, Dest, friendly, true);
        Directory.CreateDirectory(Product.StartMenuDir);
        Files.CreateShortcut(Path.Combine(Product.StartMenuDir, Product.LinkName + ".lnk"),
            jugarExe, Dest, friendly, true);
        Files.CreateShortcut(Path.Combine(Product.StartMenuDir, L.T("Configurar AC4.lnk", "AC4 Settings.lnk")),
            setupExe, Dest, L.T("Gráficos, controles, mods y cheats", "Graphics, controls, mods and cheats"), false);
        if (File.Exists(uninstExe))
            Files.CreateShortcut(Path.Combine(Product.StartMenuDir, L.T("Desinstalar.lnk", "Uninstall.lnk")),
                uninstExe, Dest, L.T("Desinstalar ", "Uninstall ") + Product.Game,
                false);

        // Windows' own "Installed apps" entry.
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Product.UninstallKey))
        {
            // Written under the current user's hive.
            k.SetValue("DisplayName", "Ace Combat 04: Shattered Skies (Zenvovia)");
            k.SetValue("DisplayVersion", "1.0");
            k.SetValue("Publisher", Product.Project);
            k.SetValue("InstallLocation", Dest);
            k.SetValue("DisplayIcon", jugarExe + ",0");
            // Quoted so that an install path with spaces still runs.
            k.SetValue("UninstallString", "\"" + uninstExe + "\"");
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // Windows reads EstimatedSize as KB in a DWORD.
            k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, Files.FolderSizeKb(Dest)),
                RegistryValueKind.DWord);
        }

        Progress(1.0, update ? L.T("Actualización terminada", "Update finished") : L.T("Instalación terminada", "Installation finished"), "");
    }

    // ---------------------------------------------------------------- abort
    public void Abort()
    {
        // Copied to a local first, because Unpack can set the field to null between the check and
        // Kill.
        Process p = tar;
        if (p != null) try { p.Kill(); } catch { }
    }
}
