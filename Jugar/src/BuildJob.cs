/*
 * Runs a game build as an ordered list of weighted steps, each reporting its own 0..1 progress,
 * which Run scales into one overall fraction for the Progress callback. Depending on what is
 * missing, the list covers some of these: fetching and updating the MSYS2 toolchain, installing
 * packages, generating code with Python tools, configuring and compiling with CMake and Ninja,
 * installing the executable and its DLLs, and hidden game runs that produce extra data. Every
 * external tool runs through Exec, which logs its output, tracks the live process for Abort, and
 * turns a cancel into OperationCanceledException. Some steps pass state forward through fields:
 * the installer path, the PGO choice, and the parallel job count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// Runs the real conversion pipeline, with progress reporting:
// download, prepare, generate, compile, install.
class BuildJob
{
    /// <summary>
    /// Run receives a callback that takes this step's own fraction; Run clamps it to 0..1 and maps
    /// it into the step's share of the total.
    /// </summary>
    struct Step { public string Name; public double Weight; public Action<Action<double>> Run; }

    /// <summary>
    /// Raised with the overall fraction, the step name and a detail string; a step's start passes
    /// an empty detail, and updates within a step pass null.
    /// </summary>
    public Action<double, string, string> Progress; // fraction, phase, detail
    /// <summary>
    /// Called from whichever thread logs, including process output handler threads.
    /// </summary>
    public Action<string> Line; // one line of the technical log (may be null)
    /// <summary>
    /// Volatile because Abort sets it from another thread while the build thread reads it between
    /// steps and after each process exits.
    /// </summary>
    public volatile bool Cancel;
    public string LogPath;
    StreamWriter log;
    /// <summary>
    /// Guards current, so Abort never reads a process that Exec is setting or clearing at the same
    /// moment.
    /// </summary>
    readonly object procLock = new object();
    Process current;
    /// <summary>
    /// Set by DownloadMsys and read by ExtractMsys, so the download step has to run first in the
    /// same job.
    /// </summary>
    string sfxPath;

    void Log(string s)
    {
        // Output handlers for stdout and stderr can call this at the same time, so writes to the
        // file are serialized on the writer.
        if (log != null) lock (log) log.WriteLine(s);
        if (Line != null) Line(s);
    }

    /// <summary>
    /// Sets the flag first, so a step that is between processes stops at the next check, then kills
    /// the running process if there is one.
    /// </summary>
    public void Abort()
    {
        Cancel = true;
        lock (procLock)
        {
            if (current != null)
            {
                // /T takes down the whole child tree, for example pacman started under bash, not
                // just the direct child; errors while starting taskkill are ignored.
                try { Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + current.Id) { CreateNoWindow = true, UseShellExecute = false }); }
                catch { }
            }
        }
    }

    public void Run()
    {
        Directory.CreateDirectory(Builder.Logs);
        // The timestamped name gives each build its own log file; LogPath stays public so a caller
        // can show or open it afterwards.
        LogPath = Path.Combine(Builder.Logs, "build-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        log = new StreamWriter(LogPath, false, new UTF8Encoding(false));
        // AutoFlush keeps the file complete up to the last line even if the build ends with an
        // exception.
        log.AutoFlush = true;
        try
        {
            Log("Mobius01 build " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (Builder.IsElevated ? " (elevated)" : ""));
            foreach (var kv in Builder.Fingerprint()) Log("  " + kv.Key + ": " + kv.Value);

            var steps = new List<Step>();
            // MSYS2 is fetched only when it is absent and packages are missing; when nothing is
            // missing, an absent MSYS2 is not downloaded.
            bool needsMsys = !Builder.MsysPresent && Builder.MissingPackages().Count > 0;
            if (needsMsys)
            {
                steps.Add(new Step { Name = "Descargando MSYS2", Weight = 10, Run = DownloadMsys });
                steps.Add(new Step { Name = "Instalando MSYS2", Weight = 8, Run = ExtractMsys });
                steps.Add(new Step { Name = "Actualizando MSYS2", Weight = 12, Run = UpdateMsys });
            }
            // Asked again here, after the decision above, so the package step is added whenever
            // anything is missing, whether or not MSYS2 is being installed.
            if (Builder.MissingPackages().Count > 0)
                steps.Add(new Step { Name = "Instalando dependencias", Weight = 18, Run = InstallPackages });
            // A forced build or outdated code rebuilds everything; otherwise only
            // what is missing is prepared.
            bool full = Builder.ForceFull || Builder.CodeRebuildReason() != null;
            // The partial path skips Clean, Configure and Compile and only adds the data steps
            // whose Needs flags are set.
            if (!full)
            {
                Log("ac4.exe is up to date: only the missing files are made");
                if (Builder.NeedsSpanishMod) steps.Add(new Step { Name = "Generando los datos de los mods desde tu disco", Weight = 6, Run = ModsFromDisc });
                if (Builder.NeedsIntroText) steps.Add(new Step { Name = "Preparando el texto en español del video de introducción", Weight = 8, Run = IntroText });
            }
            else
            {
                if (Builder.NeedsGenerate) steps.Add(new Step { Name = "Generando el código del juego desde tu disco", Weight = 3, Run = Generate });
                if (Builder.NeedsSpanishMod) steps.Add(new Step { Name = "Generando los datos de los mods desde tu disco", Weight = 6, Run = ModsFromDisc });
                // Step order matters: code is generated before the build folder is cleared and
                // configured, and the executable is installed before the steps that launch it.
                steps.Add(new Step { Name = "Borrando la compilación anterior", Weight = 1.5, Run = Clean });
                steps.Add(new Step { Name = "Configurando para este hardware", Weight = 3, Run = Configure });
                steps.Add(new Step { Name = "Compilando el juego", Weight = 86, Run = Compile });
                steps.Add(new Step { Name = "Instalando", Weight = 2, Run = Install });
                steps.Add(new Step { Name = "Optimizando shaders para tu GPU", Weight = 4, Run = Precompile });
                if (Builder.NeedsHdMenus) steps.Add(new Step { Name = "Preparando las texturas HD de los menús", Weight = 4, Run = HdMenus });
                if (Builder.NeedsIntroText) steps.Add(new Step { Name = "Preparando el texto en español del video de introducción", Weight = 8, Run = IntroText });
            }

            // Weights are relative. For a full build with only the five fixed steps, totalW is
            // 96.5, so Compile starts at 4.5/96.5 ≈ 0.047 and covers about 0.891 of the bar.
            double totalW = steps.Sum(s => s.Weight), doneW = 0;
            foreach (var s in steps)
            {
                // Cancel is checked only between steps here; inside a step, Exec or the download
                // notices it.
                if (Cancel) throw new OperationCanceledException();
                Log("== " + s.Name);
                double baseFrac = doneW / totalW, w = s.Weight / totalW;
                Report(baseFrac, s.Name, "");
                // Reports from within the step are clamped, so a step that reports past 1 cannot
                // push the bar into the next step's share.
                s.Run(f => Report(baseFrac + w * Math.Max(0, Math.Min(1, f)), s.Name, null));
                doneW += s.Weight;
            }
            // The stamp is written only after every step of a full build has finished without
            // throwing, so a failed or cancelled build leaves the code marked as out of date.
            if (full) Builder.WriteStamp();
            Log("build finished");
            Report(1, "Listo", "");
        }
        finally
        {
            // Runs on success, failure and cancel; after it, log is null and Log only forwards to
            // Line.
            log.Dispose();
            log = null;
        }
    }

    /// <summary>
    /// Progress is optional; with no handler, reports are dropped.
    /// </summary>
    void Report(double f, string phase, string detail) { if (Progress != null) Progress(f, phase, detail); }

    // ---------- process execution ----------

    Dictionary<string, string> ToolEnv()
    {
        // Puts the UCRT64 and MSYS2 usr binaries ahead of the inherited PATH, so their gcc, cmake
        // and python are found before any others on the machine.
        var env = new Dictionary<string, string>();
        env["PATH"] = Path.Combine(Builder.Ucrt, "bin") + ";" + Path.Combine(Builder.Msys, "usr", "bin") + ";" + Environment.GetEnvironmentVariable("PATH");
        env["MSYSTEM"] = "UCRT64";
        env["CHERE_INVOKING"] = "1";
        return env;
    }

    /// <summary>
    /// Runs one process to completion, feeding each stdout and stderr line to the log and then to
    /// onLine, and returns its exit code; the caller decides whether a nonzero code is fatal.
    /// </summary>
    int Exec(string exe, string args, string dir, Dictionary<string, string> env, Action<string> onLine)
    {
        Log("> " + exe + " " + args);
        var psi = new ProcessStartInfo(exe, args);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        psi.WorkingDirectory = dir;
        // These three are removed from the inherited environment before env is applied, so a value
        // the caller puts in env still takes effect.
        psi.EnvironmentVariables.Remove("VULKAN_SDK");
        psi.EnvironmentVariables.Remove("PYTHONHOME");
        psi.EnvironmentVariables.Remove("PYTHONPATH");
        if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
        using (var p = new Process())
        {
            p.StartInfo = psi;
            // One handler serves both streams; the null Data that marks the end of a stream is
            // skipped.
            DataReceivedEventHandler h = (s, e) => { if (e.Data != null) { Log(e.Data); if (onLine != null) onLine(e.Data); } };
            p.OutputDataReceived += h;
            p.ErrorDataReceived += h;
            p.Start();
            // Published only after Start, so Abort never reads the Id of a process that has not
            // started.
            lock (procLock) current = p;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();
            lock (procLock) current = null;
            // A process killed by Abort produces OperationCanceledException instead of an exit
            // code that would read as an ordinary failure.
            if (Cancel) throw new OperationCanceledException();
            Log("exit code " + p.ExitCode);
            return p.ExitCode;
        }
    }

    /// <summary>
    /// Turns a nonzero exit code into an exception whose message ends with the code.
    /// </summary>
    void Must(int rc, string what) { if (rc != 0) throw new Exception(what + " (código " + rc + ")"); }

    // Runs a bash script through MSYS2's bash.
    int Bash(string script, Action<string> onLine)
    {
        string bash = Path.Combine(Builder.Msys, "usr", "bin", "bash.exe");
        // -l starts a login shell and -c runs the script, with its double quotes backslash-escaped
        // so they stay inside the quoted argument; the working directory is the MSYS2 root.
        return Exec(bash, "-lc \"" + script.Replace("\"", "\\\"") + "\"", Builder.Msys, ToolEnv(), onLine);
    }

    // ---------- individual steps ----------

    void DownloadMsys(Action<double> p)
    {
        sfxPath = Path.Combine(Path.GetTempPath(), "ac4-msys2-installer.sfx.exe");
        // Sets TLS 1.2 for the whole process before the request, which WebClient uses for the
        // HTTPS download.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Log("download " + Builder.MsysUrl);
        using (var wc = new WebClient())
        using (var done = new ManualResetEvent(false))
        {
            Exception err = null;
            wc.DownloadProgressChanged += (s, e) =>
            {
                // Progress is reported only when the server gives a length; otherwise the bar
                // stays where this step began.
                if (e.TotalBytesToReceive > 0) p((double)e.BytesReceived / e.TotalBytesToReceive);
                // Cancellation is noticed only on progress events; the cancelled download then
                // completes through the handler below.
                if (Cancel) wc.CancelAsync();
            };
            // A cancelled download is recorded as OperationCanceledException so it is rethrown as
            // such below and not wrapped as a download error.
            wc.DownloadFileCompleted += (s, e) => { err = e.Error; if (e.Cancelled) err = new OperationCanceledException(); done.Set(); };
            wc.DownloadFileAsync(new Uri(Builder.MsysUrl), sfxPath);
            // Blocks the build thread until the completion handler fires, which keeps the step
            // synchronous like the others.
            done.WaitOne();
            if (err is OperationCanceledException) throw err;
            if (err != null) throw new Exception("No se pudo descargar MSYS2: " + err.Message);
        }
    }

    void ExtractMsys(Action<double> p)
    {
        // The archive is extracted into the parent of Builder.Msys, so the archive is expected to
        // hold the MSYS2 folder itself.
        string target = Path.GetDirectoryName(Builder.Msys);
        Directory.CreateDirectory(target);
        int lines = 0;
        // -o is the extraction target for the self-extracting 7-zip archive. It must
        // not end in a backslash: Windows treats the quotation mark as escaped then.
        string withSlash = target.EndsWith(@"\") ? target : target + @"\";
        // Example: target "C:\Program Files" becomes -o"C:\Program Files\." so the closing quote
        // follows a dot, not a backslash; without spaces, no quotes are needed and the trailing
        // backslash is harmless.
        string o = withSlash.Contains(" ") ? "-o\"" + withSlash + ".\"" : "-o" + withSlash;
        // Progress is estimated from how many output lines there are: 1500 lines gives 0.5, and it
        // stops at 0.95 until the step ends.
        Must(Exec(sfxPath, "-y " + o, target, null, delegate(string s) { lines++; p(Math.Min(0.95, lines / 3000.0)); }), "No se pudo instalar MSYS2");
        // The installer is removed even if it is still in use; a failed delete is ignored.
        try { File.Delete(sfxPath); } catch { }
        // A zero exit code alone is not trusted; the step also checks that MSYS2 is now present.
        if (!Builder.MsysPresent) throw new Exception("MSYS2 no quedó instalado en " + Builder.Msys);
    }

    void UpdateMsys(Action<double> p)
    {
        // Its exit code is not checked; the run is only there for its side effects.
        Bash("true", null); // initializes the package databases
        p(0.2);
        // MSYS2 requires two full-upgrade passes on a fresh install: the first one
        // updates pacman and the package manager itself.
        Bash("pacman -Syuu --noconfirm --disable-download-timeout", null);
        // The first pass's exit code is not checked, since it may end early after updating the
        // package manager; only the second pass must succeed.
        p(0.6);
        Must(Bash("pacman -Syuu --noconfirm --disable-download-timeout", null), "No se pudo actualizar MSYS2");
        p(1);
    }

    void InstallPackages(Action<double> p)
    {
        // Asked again at the start of the step, so packages that are already present are not
        // requested.
        var missing = Builder.MissingPackages();
        if (missing.Count == 0) return;
        // pacman prints "(n/m) verifying..." as it works; the ratio drives the bar.
        var rx = new Regex(@"\((\s*\d+)/(\s*\d+)\)");
        // 0 while packages download, 1 once pacman moves to checking and loading; each phase fills
        // half the bar.
        int phase = 0;
        Must(Bash("pacman -S --needed --noconfirm --disable-download-timeout " + string.Join(" ", missing), delegate(string s)
        {
            if (s.Contains("checking keyring") || s.Contains("loading packages")) phase = 1;
            Match m = rx.Match(s);
            if (m.Success)
            {
                // Example: "( 3/10)" in phase 1 gives 0.5 + 0.5 × 0.3 = 0.65; a total of 0 is
                // ignored so there is no division by zero.
                double a = double.Parse(m.Groups[1].Value.Trim()), b = double.Parse(m.Groups[2].Value.Trim());
                if (b > 0) p(phase == 0 ? 0.5 * a / b : 0.5 + 0.5 * a / b);
            }
        }), "No se pudieron instalar las dependencias");
        // Checked after pacman succeeds, so a zero exit code that left something uninstalled still
        // fails the step.
        if (Builder.MissingPackages().Count > 0) throw new Exception("Faltan paquetes después de instalar: " + string.Join(", ", Builder.MissingPackages()));
    }

    void Generate(Action<double> p)
    {
        string py = Path.Combine(Builder.Ucrt, "bin", "python.exe");
        // Python comes from the UCRT64 packages installed earlier, so its absence means the
        // toolchain is incomplete.
        if (!File.Exists(py)) throw new Exception("Falta Python en las herramientas de compilación: reinstala el juego");
        // Generate next to the old output: a bad run must not erase the working code.
        string genDir = Path.Combine(Builder.Src, "generated");
        string outDir = genDir + ".new";
        string vu1Out = Path.Combine(BuildDir, "vu_programs");
        // Leftovers from an earlier failed run are removed so they cannot mix with this run's
        // output.
        foreach (string d in new[] { outDir, vu1Out }) if (Directory.Exists(d)) Directory.Delete(d, true);
        Directory.CreateDirectory(BuildDir);
        Dictionary<string, string> env = ToolEnv();
        // PYTHONPATH makes the tools folder importable for the -m modules; -s keeps user
        // site-packages out of the search path.
        env["PYTHONPATH"] = Path.Combine(Builder.Src, "tools");
        env["PYTHONDONTWRITEBYTECODE"] = "1";
        env["PYTHONUTF8"] = "1";
        string elf = "\"" + Builder.ElfPath + "\"";
        int lines = 0;
        // Progress from this run fills 0..0.7 at 9000 lines (4500 lines gives 0.5); the two VU1
        // runs after it only move the bar to 0.75.
        Must(Exec(py, "-s -m ps2recomp " + elf + " -o \"" + outDir + "\""
            + " --ida-db config/ac4/ida_db.json --ida-seeds config/ac4/seeds.json --symbols config/ac4/sdk_symbols.json --symbols config/ac4/manual_symbols.json --overrides config/ac4/overrides.json --hooks config/ac4/hooks.json"
            + " --report \"" + Path.Combine(BuildDir, "recomp-report.json") + "\"",
            Builder.Src, env, delegate(string s) { lines++; p(Math.Min(0.7, lines / 9000.0)); }), "No se pudo generar el código del juego");
        p(0.75);
        // The VU1 steps run in order: the first writes programs into vu1Out, and the second reads
        // them and writes an include file into outDir.
        Must(Exec(py, "-s tools/ac4_vu1.py build config/ac4/vu1_recipe.json " + elf + " \"" + vu1Out + "\"", Builder.Src, env, null), "No se pudieron leer los microprogramas VU1 del juego");
        Must(Exec(py, "-s -m vurecomp --programs \"" + vu1Out + "\" -o \"" + Path.Combine(outDir, "ps2_vu1_progs.inc") + "\"", Builder.Src, env, null), "No se pudieron generar los microprogramas VU1");
        // A missing header means the run stopped partway even though every exit code was zero, and
        // the old folder is then kept.
        if (!File.Exists(Path.Combine(outDir, "ps2_funcs.h"))) throw new Exception("La generación del código no terminó");
        // The stamp holds the generator hash, which ties the generated code to the generator that
        // made it.
        File.WriteAllText(Path.Combine(outDir, "generated.stamp"), Builder.GeneratorHash(), new UTF8Encoding(false));
        if (Directory.Exists(genDir)) Directory.Delete(genDir, true);
        // The old folder is removed only after the new output is complete, then the new one takes
        // its name.
        Directory.Move(outDir, genDir);
        try { Directory.Delete(vu1Out, true); } catch { }
        p(1);
    }

    void ModsFromDisc(Action<double> p)
    {
        string py = Path.Combine(Builder.Ucrt, "bin", "python.exe");
        string destRoot = Path.GetDirectoryName(Builder.SpanishModDir);
        bool es = false;
        // A missing or unreadable language file leaves es false, so the script gets "off".
        try { es = File.ReadAllText(Path.Combine(Builder.Game, "launcher-language.txt")).Trim() == "es"; }
        catch { }
        var env = ToolEnv();
        env["PYTHONDONTWRITEBYTECODE"] = "1";
        env["PYTHONUTF8"] = "1";
        int lines = 0;
        // Six output lines reach 0.95, so this step finishes its bar quickly; the last 0.05 comes
        // after the run.
        Action<string> line = delegate(string s) { lines++; p(Math.Min(0.95, lines / 6.0)); };
        try
        {
            int rc = Exec(py, "-s tools/ac4_mods_from_disc.py \"" + Builder.IsoFile + "\" \"" + Builder.ElfPath + "\" \"" + destRoot + "\" " + (es ? "on" : "off"),
                Builder.Src, env, line);
            // Failures here are only logged: the build continues without the mod files that could
            // not be made.
            if (rc != 0) Log("some mod files could not be made from the disc (exit " + rc + ")");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { Log("the mod files could not be made from the disc: " + e.Message); }
        p(1);
    }

    /// <summary>
    /// All three paths are derived from Builder.Src on each access, so they follow any change to
    /// it.
    /// </summary>
    string BuildDir { get { return Path.Combine(Builder.Src, "build"); } }
    string ReleaseDir { get { return Path.Combine(BuildDir, "release"); } }
    string PgoDir { get { return Path.Combine(Builder.Src, "pgo-profile"); } }

    void Clean(Action<double> p)
    {
        // The PGO profile belongs to the game, not to the build folder: keep it across
        // rebuilds, where its measurement may still be good for the new code.
        string gcda = Path.Combine(BuildDir, "pgo", "pgo");
        // A profile is saved only if the build folder holds .gcda files and no saved profile
        // exists yet, so an existing saved profile is not overwritten.
        if (Directory.Exists(gcda) && Directory.GetFiles(gcda, "*.gcda", SearchOption.AllDirectories).Length > 0 && !Directory.Exists(PgoDir))
        {
            Log("keeping the PGO profile in " + PgoDir);
            CopyTree(gcda, PgoDir);
        }
        // Nothing to delete; the step reports done right away.
        if (!Directory.Exists(BuildDir)) { p(1); return; }
        Log("deleting " + BuildDir);
        // Up to six attempts, 600 ms apart, about 3 s in all, for files that another process
        // briefly holds open.
        for (int i = 0; ; i++)
        {
            try
            {
                // Read-only files block the delete; an attribute reset is enough.
                foreach (string f in Directory.GetFiles(BuildDir, "*", SearchOption.AllDirectories))
                    File.SetAttributes(f, FileAttributes.Normal);
                Directory.Delete(BuildDir, true);
                break;
            }
            catch (Exception e)
            {
                // After the sixth failure the last error is reported.
                if (i >= 5) throw new Exception("No se pudo borrar la carpeta build: " + e.Message);
                Thread.Sleep(600);
            }
        }
        p(1);
    }

    /// <summary>
    /// Creates every subfolder, then the root (which covers a source with no subfolders), then
    /// copies files over any existing ones, mapping paths by replacing the from prefix with to.
    /// </summary>
    static void CopyTree(string from, string to)
    {
        foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(d.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) File.Copy(f, f.Replace(from, to), true);
    }

    /// <summary>
    /// CMake arguments take forward slashes, so Windows paths are converted before being passed.
    /// </summary>
    static string Fwd(string p) { return p.Replace('\\', '/'); }

    void Configure(Action<double> p)
    {
        // PGO is tried only when a saved profile holds at least one .gcda file; the result is kept
        // in usePgo for Compile.
        usePgo = Directory.Exists(PgoDir) && Directory.GetFiles(PgoDir, "*.gcda", SearchOption.AllDirectories).Length > 0;
        // A PGO configure failure gets one retry without the profile after a clean build folder; a
        // failure without PGO fails the step.
        if (Configure(usePgo) != 0)
        {
            if (!usePgo) throw new Exception("CMake no pudo configurar el proyecto");
            Log("PGO configuration failed; configuring without the profile");
            usePgo = false;
            Clean(delegate { });
            Must(Configure(false), "CMake no pudo configurar el proyecto");
        }
        p(1);
    }

    /// <summary>
    /// Returns CMake's exit code without throwing, so callers can choose to fall back.
    /// </summary>
    int Configure(bool pgo)
    {
        string ucrt = Fwd(Builder.Ucrt);
        // {2} is the UCRT64 root with forward slashes, used for both compilers and the prefix
        // path; a FRESH file in the profile folder adds one more PGO option.
        string args = string.Format("-S \"{0}\" -B \"{1}\" -G Ninja -DCMAKE_BUILD_TYPE=Release -DCMAKE_C_COMPILER={2}/bin/gcc.exe -DCMAKE_CXX_COMPILER={2}/bin/c++.exe "
            + "-DCMAKE_PREFIX_PATH={2} -DPS2_NATIVE_CPU=ON " + (pgo
                ? "-DPS2_PGO_MODE=use -DPS2_PGO_DIR=\"" + Fwd(PgoDir) + "\"" + (File.Exists(Path.Combine(PgoDir, "FRESH")) ? " -DPS2_PGO_FRESH=ON" : "")
                : "-DPS2_PGO_MODE=off"),
            Fwd(Builder.Src), Fwd(ReleaseDir), ucrt);
        return Exec(Path.Combine(Builder.Ucrt, "bin", "cmake.exe"), args, Builder.Src, ToolEnv(), null);
    }

    /// <summary>
    /// Picks the number of parallel compile jobs from the core count and the free memory at the
    /// moment; if the counter cannot be read, 4 GB is assumed.
    /// </summary>
    static int JobsForMemory()
    {
        int cores = Math.Max(1, Environment.ProcessorCount);
        double gb = 4;
        try { using (var pc = new PerformanceCounter("Memory", "Available MBytes")) gb = pc.NextValue() / 1024.0; }
        catch { }
        // Each parallel job gets ~1.5 GB of the free memory, keeping 0.5 GB spare.
        int byMem = (int)Math.Floor((gb - 0.5) / 1.5);
        // Example: 8 cores and 10 GB free gives floor(9.5/1.5) = 6 jobs; 2 GB free gives 1, raised
        // to the floor of min(2, cores) = 2; 4 GB assumed gives 2.
        return Math.Max(Math.Min(2, cores), Math.Min(cores, byMem));
    }

    /// <summary>
    /// Set by CompileOnce's output handler and read by Compile after that attempt ends.
    /// </summary>
    bool sawOom;
    /// <summary>
    /// Set by Configure and read by Compile, so Configure has to run before Compile.
    /// </summary>
    bool usePgo;

    void Compile(Action<double> p)
    {
        jobs = JobsForMemory();
        Log("parallel jobs: " + jobs);
        int rc;
        // Each out-of-memory failure halves the job count and tries again: 6, then 3, then 1; a
        // failure with 1 job, or one that is not out of memory, leaves the loop.
        while ((rc = CompileOnce(p)) != 0 && sawOom && jobs > 1)
        {
            jobs = Math.Max(1, jobs / 2);
            Log("compiler ran out of memory; continuing with " + jobs + " parallel jobs");
        }
        if (rc == 0) return;
        if (sawOom) throw new Exception("No hay memoria suficiente para compilar: cierra otros programas y reintenta");
        if (!usePgo) throw new Exception("La compilación falló");
        // A PGO build that failed for another reason gets one final try without the profile, using
        // a clean, reconfigured build folder.
        Log("PGO build failed; rebuilding without the profile");
        usePgo = false;
        Clean(delegate { });
        Must(Configure(false), "CMake no pudo configurar el proyecto");
        Must(CompileOnce(p), "La compilación falló");
    }

    /// <summary>
    /// Set by Compile before each attempt; CompileOnce passes it to --parallel.
    /// </summary>
    int jobs;

    /// <summary>
    /// Runs one ninja build and reports progress by the size of finished sources, with a timer that
    /// keeps the bar moving during long compiles; returns the build's exit code.
    /// </summary>
    int CompileOnce(Action<double> p)
    {
        var weights = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (string dir in new[] { "generated", Path.Combine("runtime", "src"), "third_party" })
        {
            string d = Path.Combine(Builder.Src, dir);
            if (!Directory.Exists(d)) continue;
            foreach (string f in Directory.GetFiles(d, "*.*", SearchOption.AllDirectories))
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext != ".c" && ext != ".cpp") continue;
                // Inside third_party/imgui only files whose names start with imgui are counted;
                // other sources there are left out of the total.
                if (f.Contains(Path.Combine("third_party", "imgui")) && !Path.GetFileName(f).StartsWith("imgui")) continue;
                // Example: a 30,000-byte file weighs 50,000, so many small files still add up to a
                // visible share.
                long size = new FileInfo(f).Length + 20000; // a fixed cost per file on top of its size
                // The key is the path relative to Builder.Src with forward slashes, the same form
                // the regex on obj finds in ninja's object paths.
                weights[Fwd(f.Substring(Builder.Src.Length + 1))] = size;
                total += size;
            }
        }
        // Keeps the divisions below from dividing by zero when no sources are found.
        if (total == 0) total = 1;
        long finished = 0;
        double shown = 0;
        // Reset for each attempt so an out-of-memory line from an earlier attempt does not count
        // again.
        sawOom = false;
        var rx = new Regex(@"^\[(\d+)/(\d+)\]\s+(.*)$");
        var obj = new Regex(@"\.dir/(.+)\.obj$");
        DateTime last = DateTime.UtcNow;
        object gate = new object();
        bool running = true;
        // Every 250 ms it moves the bar toward a ceiling 60% of the way from the measured fraction
        // to 1, easing in over time since the last finished edge.
        var ticker = new Thread(delegate()
        {
            while (true)
            {
                Thread.Sleep(250);
                lock (gate)
                {
                    if (!running) break;
                    double measured = Math.Min(1, (double)finished / total);
                    double ceiling = measured + (1 - measured) * 0.6;
                    double t = (DateTime.UtcNow - last).TotalSeconds;
                    // Example: measured 0.5 gives a ceiling of 0.8; 90 s after the last line f ≈
                    // 0.5 + 0.3 × 0.63 ≈ 0.69. The bar only moves forward because f must exceed
                    // shown.
                    double f = measured + (ceiling - measured) * (1 - Math.Exp(-t / 90.0));
                    if (f > shown) { shown = f; p(shown); }
                }
            }
        });
        // A background thread cannot keep the process alive if the stop flag is never reached.
        ticker.IsBackground = true;
        ticker.Start();
        try
        {
            var env = ToolEnv();
            // ninja's status line gives finished/total edges, read by the regex above.
            env["NINJA_STATUS"] = "[%f/%t] ";
            return Exec(Path.Combine(Builder.Ucrt, "bin", "cmake.exe"), "--build \"" + Fwd(ReleaseDir) + "\" --target ac4 --parallel " + Math.Max(1, jobs), Builder.Src, env, delegate(string s)
            {
                if (s.Contains("out of memory")) sawOom = true;
                Match m = rx.Match(s);
                if (!m.Success) return;
                Match o = obj.Match(m.Groups[3].Value.Trim());
                // An edge with no known object counts as one empty file; a link edge counts as 2%
                // of the total.
                long weight = 20000;
                if (o.Success) { long w; if (weights.TryGetValue(o.Groups[1].Value, out w)) weight = w; }
                else if (m.Groups[3].Value.Contains("Linking")) weight = total / 50;
                double estimate;
                lock (gate)
                {
                    finished += weight;
                    last = DateTime.UtcNow;
                    // Finished work is capped at 0.99 so the bar does not show completion before
                    // the exit code is known.
                    estimate = Math.Min(0.99, (double)finished / total);
                    if (estimate > shown) shown = estimate;
                    p(shown);
                }
            });
        }
        finally
        {
            // The ticker sees this on its next wake and exits; shown and finished are not touched
            // after that.
            lock (gate) running = false;
        }
    }

    void Install(Action<double> p)
    {
        string release = Path.Combine(ReleaseDir, "ac4.exe");
        if (!File.Exists(release)) throw new Exception("La compilación no produjo ac4.exe");
        Directory.CreateDirectory(Builder.Runtime);
        for (int i = 0; ; i++)
        {
            // The game may still be running from this executable, so the copy is retried up to 11
            // times, 500 ms apart.
            try { File.Copy(release, Builder.GameExe, true); break; }
            catch (IOException)
            {
                if (i >= 10) throw new Exception("ac4.exe está en uso: cierra el juego y vuelve a intentarlo.");
                Thread.Sleep(500);
            }
        }
        p(0.3);
        // shaders
        string dest = Path.Combine(Builder.Runtime, "shaders");
        Directory.CreateDirectory(dest);
        // Shaders from the release build overwrite those already installed; files that exist only
        // in the install folder stay.
        foreach (string f in Directory.GetFiles(Path.Combine(ReleaseDir, "shaders"))) File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), true);
        string seed = Path.Combine(Builder.Src, "config", "ac4", "ac4_pipelines.seed.keys");
        // The seed keys and the packed image are copied only if they exist.
        if (File.Exists(seed)) File.Copy(seed, Path.Combine(Builder.Runtime, "ac4_pipelines.seed.keys"), true);
        // the generated ps2_image.bin goes next to the game too
        string packed = Path.Combine(Builder.Src, "generated", "ps2_image.bin");
        if (File.Exists(packed)) File.Copy(packed, Path.Combine(Builder.Runtime, "ps2_image.bin"), true);
        p(0.6);
        // Done last, once the executable is in place, because its import table is what CopyDlls
        // reads.
        CopyDlls(Builder.GameExe);
        p(1);
    }

    // Every DLL the engine imports, followed through the DLLs that are copied
    // along with it: objdump reads each import table in turn.
    void CopyDlls(string exe)
    {
        string ucrtBin = Path.Combine(Builder.Ucrt, "bin");
        string objdump = Path.Combine(ucrtBin, "objdump.exe");
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<string>();
        queue.Enqueue(exe);
        var rx = new Regex(@"DLL Name:\s*(\S+)");
        while (queue.Count > 0)
        {
            string path = queue.Dequeue();
            var names = new List<string>();
            // objdump's exit code is not checked; a failed run just yields no names. The list is
            // locked because the handler runs on output threads.
            Exec(objdump, "-p \"" + path + "\"", ucrtBin, ToolEnv(), delegate(string s) { Match m = rx.Match(s); if (m.Success) lock (names) names.Add(m.Groups[1].Value); });
            foreach (string name in names)
            {
                if (!done.Add(name)) continue;
                // vulkan-1.dll is neither copied nor scanned.
                if (name.Equals("vulkan-1.dll", StringComparison.OrdinalIgnoreCase))
                {
                    // Always the system's loader: remove any copy next to the game.
                    try { File.Delete(Path.Combine(Builder.Runtime, name)); } catch { }
                    continue;
                }
                string src = Path.Combine(ucrtBin, name);
                if (!File.Exists(src)) continue;
                string dst = Path.Combine(Builder.Runtime, name);
                try { File.Copy(src, dst, true); Log("dll " + name); }
                catch (IOException) { Log("dll " + name + " in use; kept"); }
                queue.Enqueue(src);
            }
        }
    }

    // Makes the menus' HD textures: a hidden run of the game with the texture
    // pack off dumps its textures, and a script turns them into the HD set.
    void HdMenus(Action<double> p)
    {
        // A unique temporary folder per run; saves, settings and the pipeline cache are pointed
        // inside it in the environment below, and it is deleted when the step ends.
        string tmp = Path.Combine(Path.GetTempPath(), "mobius01-hd-" + Guid.NewGuid().ToString("N"));
        try
        {
            string dump = Path.Combine(tmp, "dump");
            Directory.CreateDirectory(dump);
            var env = new Dictionary<string, string>();
            env["PS2_SHADER_DIR"] = Path.Combine(Builder.Runtime, "shaders");
            env["PS2_TEXTURE_PACK"] = "off";
            env["PS2_TEXTURE_DUMP"] = dump;
            env["PS2_SAVE_DIR"] = Path.Combine(tmp, "saves");
            env["PS2_SETTINGS_FILE"] = Path.Combine(tmp, "settings.ini");
            env["PS2_PIPELINE_CACHE"] = Path.Combine(tmp, "pipelines");
            env["PS2_MOD_DIR"] = Path.Combine(Builder.Game, "mods");
            env["SDL_AUDIO_DRIVER"] = "dummy";
            // Resolved two levels up from the runtime folder; PS2_IMAGE is set only when that file
            // exists.
            string image = Path.GetFullPath(Path.Combine(Builder.Runtime, @"..\..\gamedata\ps2_image.bin"));
            if (File.Exists(image)) env["PS2_IMAGE"] = image;
            int lines = 0;
            int rc = Exec(Builder.GameExe, "--data \"" + Builder.Runtime + "\" --disc \"" + Builder.IsoFile + "\" --hidden --vblanks 1300 --watchdog 0",
                tmp, env, delegate(string s) { lines++; p(Math.Min(0.7, lines / 400.0)); });
            // A nonzero exit is only logged; whatever textures were dumped are still processed.
            if (rc != 0) Log("the hidden run for the HD menus ended with " + rc);
            p(0.75);
            var pyEnv = ToolEnv();
            pyEnv["PYTHONDONTWRITEBYTECODE"] = "1";
            string outDir = Builder.HdMenusDir + ".new";
            if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
            rc = Exec(Path.Combine(Builder.Ucrt, "bin", "python.exe"), "-s tools/ac4_hd_menus.py \"" + dump + "\" \"" + outDir + "\"", Builder.Src, pyEnv, null);
            // The new set replaces nothing unless the script succeeded and wrote at least one .pam
            // file.
            if (rc == 0 && Directory.Exists(outDir) && Directory.GetFiles(outDir, "*.pam").Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Builder.HdMenusDir));
                Directory.Move(outDir, Builder.HdMenusDir);
            }
            else
            {
                Log("no HD menu textures were made");
                try { if (Directory.Exists(outDir)) Directory.Delete(outDir, true); } catch { }
                // Remove the parent folder too if it is left empty.
                try { Directory.Delete(Path.GetDirectoryName(Builder.HdMenusDir)); } catch { }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { Log("HD menu textures not made: " + e.Message); }
        finally { try { Directory.Delete(tmp, true); } catch { } }
        p(1);
    }

    // Makes the Spanish text of the video intro in the Spanish mod's movies folder:
    // a hidden run of the game plays the intro and dumps its frames, and a script
    // makes the text from them. A second, longer try follows if the first fails.
    void IntroText(Action<double> p)
    {
        // Without mod.toml in the Spanish mod folder the step reports done and does nothing.
        if (!File.Exists(Path.Combine(Builder.SpanishModDir, "mod.toml")))
        {
            Log("no Spanish mod: no intro text");
            p(1);
            return;
        }
        // Each entry is {finishOn, vblanks}; the second try uses larger values for both.
        var tries = new[] { new[] { 1100, 11500 }, new[] { 1800, 17000 } };
        bool done = false;
        for (int t = 0; t < tries.Length && !done; t++)
        {
            int finishOn = tries[t][0], vblanks = tries[t][1];
            string tmp = Path.Combine(Path.GetTempPath(), "mobius01-intro-" + Guid.NewGuid().ToString("N"));
            try
            {
                string frames = Path.Combine(tmp, "frames"), mods = Path.Combine(tmp, "mods");
                Directory.CreateDirectory(frames);
                Directory.CreateDirectory(mods);
                var env = new Dictionary<string, string>();
                env["PS2_SHADER_DIR"] = Path.Combine(Builder.Runtime, "shaders");
                env["PS2_TEXTURE_PACK"] = "off";
                env["PS2_SAVE_DIR"] = Path.Combine(tmp, "saves");
                env["PS2_SETTINGS_FILE"] = Path.Combine(tmp, "settings.ini");
                env["PS2_PIPELINE_CACHE"] = Path.Combine(tmp, "pipelines");
                env["PS2_MOD_DIR"] = mods;
                env["PS2_VFS_ALIAS"] = @"SMV/SS01.SMV=SMV/INTRO.SMV";
                // The script entries are spaced 200 apart from finishOn: for 1100 they are 1100,
                // 1300, 1500, 1700 and 1900.
                env["PS2_PAD_SCRIPT"] = string.Format("{0}:START {1}:CROSS {2}:CROSS {3}:CROSS {4}:CROSS", finishOn, finishOn + 200, finishOn + 400, finishOn + 600, finishOn + 800);
                env["PS2_IPU_DUMP"] = frames + ":1:1730";
                env["SDL_AUDIO_DRIVER"] = "dummy";
                string image = Path.GetFullPath(Path.Combine(Builder.Runtime, @"..\..\gamedata\ps2_image.bin"));
                if (File.Exists(image)) env["PS2_IMAGE"] = image;
                int lines = 0;
                // The first try fills the bar from 0 to 0.45 and the second from 0.5 to 0.95,
                // reaching its top at 600 output lines.
                int rc = Exec(Builder.GameExe, "--data \"" + Builder.Runtime + "\" --disc \"" + Builder.IsoFile + "\" --hidden --vblanks " + vblanks + " --watchdog 0",
                    tmp, env, delegate(string s) { lines++; p((t == 0 ? 0 : 0.5) + 0.45 * Math.Min(1, lines / 600.0)); });
                if (rc != 0) Log("the hidden intro run ended with " + rc);
                Log("intro run " + (t + 1) + ": " + Directory.GetFiles(frames, "INTRO_*.ppm").Length + " pictures saved");
                var pyEnv = ToolEnv();
                pyEnv["PYTHONDONTWRITEBYTECODE"] = "1";
                rc = Exec(Path.Combine(Builder.Ucrt, "bin", "python.exe"), "-s tools/ac4_intro_text.py \"" + frames + "\" \"" + Path.Combine(Builder.SpanishModDir, "movies") + "\"", Builder.Src, pyEnv, null);
                // Success depends only on the text script's exit code, not on the game run's exit
                // code or how many frames were saved.
                done = rc == 0;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { Log("intro text run failed: " + e.Message); }
            finally { try { Directory.Delete(tmp, true); } catch { } }
        }
        // When both tries fail, a marker file is written; its text asks the user to delete it so
        // another attempt is made when playing.
        if (!done)
        {
            Log("the intro text was not made; the intro ends in English");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Builder.IntroFailedMark));
                File.WriteAllText(Builder.IntroFailedMark, "No se pudo preparar el texto en español del video de introducción " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ".\r\n" +
                    "Borra este archivo para que se intente otra vez al jugar.\r\n");
            }
            catch { }
        }
        p(1);
    }

    // Builds the GPU pipelines once, on this machine.
    void Precompile(Action<double> p)
    {
        var env = new Dictionary<string, string>();
        env["PS2_SHADER_DIR"] = Path.Combine(Builder.Runtime, "shaders");
        // Runs from the runtime folder with only the shader folder set; a failure is logged and
        // does not stop the build.
        int rc = Exec(Builder.GameExe, "--precompile-force", Builder.Runtime, env, null);
        if (rc != 0) Log("pipeline precompilation did not finish; it will happen while playing");
        p(1);
    }
}
