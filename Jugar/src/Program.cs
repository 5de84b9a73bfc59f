/*
 * Starts the launcher and uses the command-line flags to pick one path: the configuration window,
 * a form preview, or a build with or without a window. Builder keeps static paths that Init sets,
 * and Init must run before any property is read, because every path is built from Root, Src,
 * Runtime or Game. RebuildReason compares the current sources, generator hash and hardware with
 * what WriteStamp recorded, and returns null when nothing needs doing. EnsureReady and RunWindow
 * turn a reason into a build, either in an elevated child started with --build-worker, whose exit
 * code carries the BuildResult, or in a window guarded by a named mutex.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

static class Program {
  /// <summary>
  /// Flags are tested in a fixed order and the first match wins, so "--roundtrip x
  /// --build-headless" only runs the round trip. The return value is the process exit code.
  /// </summary>
  [STAThread]
  static int Main(string[] args) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // The executable's folder is the default root for ConfigForm and Builder.Init.
    string root = AppDomain.CurrentDomain.BaseDirectory;
    // --roundtrip must be the first argument, and an optional second argument replaces the root.
    // The exit code is 1 when RoundTrip reports failure.
    if (args.Length > 0 && args[0] == "--roundtrip") {
      using (var form = new ConfigForm(args.Length > 1 ? args[1] : root))
        return form.RoundTrip() ? 0 : 1;
    }
    // This needs at least two arguments: the second goes to Preview, and an optional third
    // replaces the root.
    if (args.Length > 1 && args[0] == "--config-preview") {
      using (var form = new ConfigForm(args.Length > 2 ? args[2] : root))
        form.Preview(args[1]);
      return 0;
    }
    if (args.Length > 1 && args[0] == "--build-preview") {
      Builder.DpiAware();
      BuildForm.Preview(args[1]);
      return 0;
    }
    // Sin interfaz.
    if (args.Contains("--build-headless")) {
      Builder.Init(root);
      if (args.Contains("--compilar")) Builder.ForceFull = true; // reconstrucción completa sin preguntar
      if (Builder.RebuildReason() == null && !args.Contains("--compilar"))
        return 0; // nada que rehacer
      // Any exception from the build becomes exit code 1, and its text goes to the logs folder. A
      // failure to write that file is swallowed, so the exit code still comes back.
      try {
        new BuildJob().Run();
        return 0;
      } catch (Exception ex) {
        try {
          File.WriteAllText(Path.Combine(Builder.Logs, "build-headless-error.txt"), ex.ToString());
        } catch {}
        return 1;
      }
    }
    bool forceBuild = args.Contains("--compilar");
    bool onlyBuild = args.Contains("--solo-compilar");
    // Matches "diagnostico" in any letter case and at any position, and only sets the variable for
    // this process.
    if (args.Any(a => a.Equals("diagnostico", StringComparison.OrdinalIgnoreCase)))
      Environment.SetEnvironmentVariable("AC4_DIAGNOSTIC", "1");
    // Worker mode is entered when EnsureReady relaunches the program with --build-worker, or
    // directly through --solo-compilar.
    if (args.Contains("--build-worker") || onlyBuild) {
      Builder.DpiAware();
      Builder.Init(root);
      // Sin privilegios: EnsureReady relanza el proceso elevado.
      if (onlyBuild && !args.Contains("--build-worker") && !Builder.IsElevated) {
        return Builder.EnsureReady(true, true) ? 0 : 1;
      }
      if (forceBuild || onlyBuild) Builder.ForceFull = true;
      // Forced runs use a fixed reason text. Otherwise a null reason means nothing is stale, and
      // the run ends with 0 without opening a window.
      string reason = (forceBuild || onlyBuild) ? "Compilación solicitada." : Builder.RebuildReason();
      if (reason == null) return 0;
      BuildResult r = Builder.RunWindow(reason);
      // The BuildResult becomes the exit code, and EnsureReady casts it back when this process is
      // the elevated child.
      return (int)r;
    }
    ConfigForm.ForceBuild = forceBuild;
    Application.Run(new ConfigForm(root));
    return 0;
  }
}

/// <summary>
/// Shared static state for every build path. The path fields stay null until Init runs.
/// </summary>
static class Builder {
  /// <summary>
  /// Short package names. PkgPrefix is added in front of each one when matching folders in the
  /// pacman local database.
  /// </summary>
  public static readonly string[] Packages = { "gcc", "cmake", "ninja", "pkgconf",
    "sdl3", "shaderc", "vulkan-headers", "vulkan-loader", "python", "python-pillow" };
  /// <summary>
  /// Stored in the stamp under "recipe". Raising it makes CodeRebuildReason ask for a rebuild,
  /// unless the manual-build marker file exists.
  /// </summary>
  public const int RecipeVersion = 3;
  const string PkgPrefix = "mingw-w64-ucrt-x86_64-";
  public const string MsysUrl = "https://repo.msys2.org/distrib/msys2-x86_64-latest.sfx.exe";

  public static string Root, Src, Runtime, Game, Logs, Msys, Ucrt;

  public static bool ForceFull;

  [System.Runtime.InteropServices.DllImport("user32.dll")]
  static extern bool SetProcessDPIAware();

  /// <summary>
  /// Trailing backslashes are trimmed so that Path.GetDirectoryName(Root) returns the parent
  /// folder. For example, "C:\a\b\" gives Root "C:\a\b" and parent "C:\a".
  /// </summary>
  public static void Init(string root) {
    Root = root.TrimEnd('\\');
    Src = Path.Combine(Root, "VulkanRuntime", "source");
    // Candidates are tried in order, and the first one holding CMakeLists.txt wins. If none does,
    // Src keeps the first candidate. The third candidate sits beside Root, not under it.
    foreach (var c in new[] { Path.Combine(Root, "VulkanRuntime", "source"), Path.Combine(Root, "VulkanSource"),
                              Path.Combine(Path.GetDirectoryName(Root) ?? Root, "AC4Recomp-desarrollo", "VulkanSource") }) {
      if (File.Exists(Path.Combine(c, "CMakeLists.txt"))) { Src = c; break; }
    }
    Runtime = Path.Combine(Root, "VulkanRuntime", "runtime");
    // Game is the parent of Runtime, so it is Root\VulkanRuntime or Root itself, and logs and mods
    // live under it.
    if (!Directory.Exists(Runtime)) Runtime = Path.Combine(Root, "runtime");
    Game = Path.GetDirectoryName(Runtime);
    Logs = Path.Combine(Game, "logs");
    // The AC4_MSYS environment variable replaces the default install folder.
    string env = Environment.GetEnvironmentVariable("AC4_MSYS");
    Msys = string.IsNullOrEmpty(env) ? @"C:\msys64" : env.TrimEnd('\\');
    Ucrt = Path.Combine(Msys, "ucrt64");
  }

  public static string ElfPath { get { return Path.Combine(Src, "SLUS_201.52"); } }

  /// <summary>Código completo: recuperable (datos del disco).</summary>
  public static bool CanGenerate {
    // Generation needs both the ELF file and the ps2recomp tool folder.
    get { return File.Exists(ElfPath) && Directory.Exists(Path.Combine(Src, "tools", "ps2recomp")); }
  }

  /// <summary>Snapshot sin generated/: todavía compila.</summary>
  public static bool SourceAvailable {
    // A tree without generated/ still counts as buildable when it can regenerate that folder.
    get { return File.Exists(Path.Combine(Src, "CMakeLists.txt")) &&
                 (Directory.Exists(Path.Combine(Src, "generated")) || CanGenerate); }
  }

  /// <summary>
  /// Huella del *generador*: si cambia, hay que volver a generar generated/.
  /// </summary>
  public static string GeneratorHash() {
    // Collects the .py and .json files under three tool folders, plus one extra script. Because
    // EndsWith is case-sensitive here, only lowercase extensions match. The sort makes the hash
    // independent of directory enumeration order.
    var files = new List<string>();
    foreach (var sub in new[] { Path.Combine("tools", "ps2recomp"), Path.Combine("tools", "vurecomp"),
                                Path.Combine("config", "ac4") }) {
      var d = Path.Combine(Src, sub);
      if (Directory.Exists(d)) files.AddRange(Directory.GetFiles(d, "*.*", SearchOption.AllDirectories)
                                                       .Where(f => f.EndsWith(".py") || f.EndsWith(".json")));
    }
    var gen = Path.Combine(Src, "tools", "ac4_vu1.py");
    if (File.Exists(gen)) files.Add(gen);
    files.Sort(StringComparer.OrdinalIgnoreCase);
    using (var h = SHA1.Create())
    using (var buf = new MemoryStream()) {
      foreach (string f in files) {
        // Substring keeps the leading separator, so a file is recorded as "/tools/ps2recomp/x.py"
        // plus a newline. Renaming or moving a file changes the hash even when its contents stay
        // the same.
        byte[] rel = Encoding.UTF8.GetBytes(f.Substring(Src.Length).Replace('\\', '/') + "\n");
        buf.Write(rel, 0, rel.Length);
        byte[] body = File.ReadAllBytes(f);
        buf.Write(body, 0, body.Length);
      }
      // Unlike SourceHash, this hashes file contents. The result is 40 lowercase hex characters,
      // the same form NeedsGenerate compares against generated.stamp.
      return BitConverter.ToString(h.ComputeHash(buf.ToArray())).Replace("-", "").ToLowerInvariant();
    }
  }

  public static string SpanishModDir { get { return Path.Combine(Game, "mods", "espanol"); } }

  public static string IsoFile {
    // Returns null when launcher-iso.txt is missing or unreadable, or when the path it names does
    // not exist.
    get { try { string s = File.ReadAllText(Path.Combine(Game, "launcher-iso.txt")).Trim(); return File.Exists(s) ? s : null; } catch { return null; } }
  }

  /// <summary>El instalador traduce cuando el origen es español, aunque el ajuste del juego aún no exista.</summary>
  public static bool WantsSpanish {
    // True for any value starting with "es" in any case, such as "es-419" or "ES". A missing or
    // unreadable file gives false.
    get { try { return File.ReadAllText(Path.Combine(Game, "launcher-language.txt")).Trim().StartsWith("es", StringComparison.OrdinalIgnoreCase); } catch { return false; } }
  }

  /// <summary>La receta necesita todo lo nuestro aparte del disco: el set de idioma y el ELF ya editado.</summary>
  public static bool CanMakeSpanish {
    get {
      return File.Exists(Path.Combine(Src, "tools", "ac4_mods_from_disc.py")) && File.Exists(ElfPath)
             && IsoFile != null
             && Directory.Exists(Path.Combine(Src, "localization", "es-419-propio", "es"));
    }
  }

  /// <summary>Hace falta si se pidió español y no está generado, o si el mod de misión libre no tiene sus datos.</summary>
  public static bool NeedsSpanishMod {
    // Both cases need the disc script, the ELF and the disc image. The second case ignores the
    // language: a mision_libre mod with mod.toml but without its PARTS file is enough. modRoot is
    // Game\mods.
    get {
      if (!File.Exists(Path.Combine(Src, "tools", "ac4_mods_from_disc.py"))
          || !File.Exists(ElfPath) || IsoFile == null) return false;
      string modRoot = Path.GetDirectoryName(SpanishModDir);
      return (WantsSpanish && CanMakeSpanish && !Directory.Exists(Path.Combine(SpanishModDir, "files", "BIN")))
             || (File.Exists(Path.Combine(modRoot, "mision_libre", "mod.toml"))
                 && !File.Exists(Path.Combine(modRoot, "mision_libre", "files", "BIN", "DATA.CDP.0272.PARTS")));
    }
  }

  /// <summary>Los menús HD son de uso general (los usan el ES y el EN): hacen falta siempre.</summary>
  public static string HdMenusDir { get { return Path.Combine(Runtime, "textures", "hd", "menus-generado"); } }

  public static bool NeedsHdMenus {
    get {
      // Only the folder's existence is checked, so a partial folder counts as done.
      return File.Exists(Path.Combine(Src, "tools", "ac4_hd_menus.py")) && IsoFile != null
             && File.Exists(ElfPath) && !Directory.Exists(HdMenusDir);
    }
  }

  /// <summary>Texto en español del video de introducción. La marca de intento fallido
  /// evita repetirlo tras cada compilación.</summary>
  public static bool NeedsIntroText {
    get {
      // The failure mark is part of the test, so once it is written, this stays false until the
      // mark is deleted.
      return WantsSpanish
             && File.Exists(Path.Combine(Src, "tools", "ac4_intro_text.py")) && IsoFile != null
             && File.Exists(ElfPath) && !File.Exists(Path.Combine(SpanishModDir, "movies", "INTRO.txt"))
             && !File.Exists(IntroFailedMark);
    }
  }

  public static string IntroFailedMark { get { return Path.Combine(SpanishModDir, "movies", "intento-fallido.txt"); } }

  /// <summary>Huella del generador con la que se generó generated/.</summary>
  public static string GeneratedStamp { get { return Path.Combine(Src, "generated", "generated.stamp"); } }

  /// <summary>
  /// The checks run in this order. No generator gives false. A missing ps2_funcs.h gives true. A
  /// missing stamp gives false. Otherwise the result is true only when the stamp differs from
  /// GeneratorHash(). A read error gives false.
  /// </summary>
  public static bool NeedsGenerate {
    get {
      if (!CanGenerate) return false;
      if (!File.Exists(Path.Combine(Src, "generated", "ps2_funcs.h"))) return true;
      if (!File.Exists(GeneratedStamp)) return false; // generada sin anotar: no se regenera
      try { return File.ReadAllText(GeneratedStamp).Trim() != GeneratorHash(); } catch { return false; }
    }
  }

  public static string StampPath { get { return Path.Combine(Runtime, "ac4_build.stamp"); } }
  public static string GameExe { get { return Path.Combine(Runtime, "ac4.exe"); } }

  /// <summary>
  /// Any failure counts as not elevated, which makes EnsureReady try an elevated relaunch.
  /// </summary>
  public static bool IsElevated {
    get {
      try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
      catch { return false; }
    }
  }

  /// <summary>Huella de todo con lo que se compila: si cambia, el ejecutable ya no sirve.</summary>
  public static SortedDictionary<string, string> Fingerprint() {
    // SortedDictionary makes WriteStamp emit the keys alphabetically: cpu, gpu, recipe, source,
    // toolchain.
    var f = new SortedDictionary<string, string>();
    f["recipe"] = RecipeVersion.ToString();
    f["cpu"] = CpuId();
    f["gpu"] = GpuId();
    f["toolchain"] = ToolchainId();
    f["source"] = SourceHash();
    return f;
  }

  /// <summary>
  /// Only the first processor key is read. The value looks like "name | identifier | N threads".
  /// The fallback text has a different shape, so a registry failure alone changes the cpu value.
  /// </summary>
  static string CpuId() {
    try {
      using (var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")) {
        if (k != null) return (k.GetValue("ProcessorNameString") ?? "").ToString().Trim() + " | " +
                              k.GetValue("Identifier") + " | " + Environment.ProcessorCount + " threads";
      }
    } catch { }
    return "unknown | " + Environment.ProcessorCount;
  }

  /// <summary>Registro directo: no necesita cargar DXGI dinámicamente.</summary>
  static string GpuId() {
    // Subkeys whose names are not four characters starting with a digit are skipped, as are
    // entries without DriverDesc. Each adapter becomes "description version", so a driver update
    // changes the result.
    var names = new List<string>();
    try {
      using (var c = Registry.LocalMachine.OpenSubKey(
               @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}")) {
        if (c != null) foreach (var sub in c.GetSubKeyNames()) {
          if (sub.Length != 4 || !char.IsDigit(sub[0])) continue;
          try {
            using (var k = c.OpenSubKey(sub)) {
              if (k == null) continue;
              var desc = k.GetValue("DriverDesc"); var ver = k.GetValue("DriverVersion");
              if (desc == null) continue;
              names.Add(desc + " " + ver);
            }
          } catch {}
        }
      }
    } catch { }
    // Sorting first, then Distinct (which keeps first-seen order), gives a stable list where
    // identical adapters appear once.
    names.Sort(StringComparer.Ordinal);
    return names.Count > 0 ? string.Join(" ; ", names.Distinct().ToArray()) : "unknown";
  }

  /// <summary>Versiones instaladas de los paquetes de la receta.</summary>
  static string ToolchainId() {
    // Database folders are named prefix, package, version and release joined by dashes. Each one
    // whose name matches a recipe package is recorded in full, so a version change alters this
    // value.
    string db = Path.Combine(Msys, "var", "lib", "pacman", "local");
    if (!Directory.Exists(db)) return "missing";
    var picked = new List<string>();
    foreach (var dir in Directory.GetDirectories(db)) {
      var d = Path.GetFileName(dir);
      foreach (var pkg in Packages) {
        if (PackageName(d) == PkgPrefix + pkg) picked.Add(d);
      }
    }
    picked.Sort(StringComparer.Ordinal);
    return picked.Count > 0 ? string.Join(" ", picked.ToArray()) : "missing";
  }

  /// <summary>
  /// Drops the last two dash-separated parts. For example, "x-gcc-V-R" gives "x-gcc". A name with
  /// no dash, or whose only dash is not at position 0, comes back unchanged.
  /// </summary>
  static string PackageName(string dir) {
    int last = dir.LastIndexOf('-');
    if (last <= 0) return dir;
    int rel = dir.LastIndexOf('-', last - 1);
    return rel > 0 ? dir.Substring(0, rel) : dir;
  }

  /// <summary>
  /// When the database folder is missing, every recipe package is reported missing, each with its
  /// full prefixed name.
  /// </summary>
  public static List<string> MissingPackages() {
    var missing = new List<string>();
    string db = Path.Combine(Msys, "var", "lib", "pacman", "local");
    var names = new HashSet<string>();
    if (Directory.Exists(db))
      foreach (var dir in Directory.GetDirectories(db)) names.Add(PackageName(Path.GetFileName(dir)));
    foreach (var pkg in Packages)
      if (!names.Contains(PkgPrefix + pkg)) missing.Add(PkgPrefix + pkg);
    return missing;
  }

  public static bool MsysPresent {
    get { return File.Exists(Path.Combine(Msys, "usr", "bin", "bash.exe")) &&
                File.Exists(Path.Combine(Msys, "usr", "bin", "pacman.exe")); }
  }

  /// <summary>Huella del código: rutas, tamaños y fechas de los archivos.</summary>
  static string SourceHash() {
    // Hashes paths, sizes and UTC write times, not contents, so touching a file changes the
    // result. The "N files" prefix makes added or removed files visible in the stamp.
    var picked = new List<string>();
    foreach (var f in new[] { "CMakeLists.txt", Path.Combine("config", "ac4", "ac4_pipelines.seed.keys") })
      if (File.Exists(Path.Combine(Src, f))) picked.Add(Path.Combine(Src, f));
    foreach (var d in new[] { "runtime", "generated", "third_party" }) {
      var dir = Path.Combine(Src, d);
      if (Directory.Exists(dir)) picked.AddRange(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
    }
    picked.Sort(StringComparer.OrdinalIgnoreCase);
    using (var sha = SHA1.Create()) {
      var buf = new StringBuilder();
      foreach (var f in picked) {
        var fi = new FileInfo(f);
        buf.Append(f.Substring(Src.Length)).Append('|').Append(fi.Length).Append('|')
           .Append(fi.LastWriteTimeUtc.Ticks).Append('\n');
      }
      byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(buf.ToString()));
      return picked.Count + " files " + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }
  }

  /// <summary>
  /// Splits each line at the first '=' and skips lines where it is missing or at position 0, such
  /// as the comment header. A later duplicate key overwrites an earlier one. A missing file gives
  /// an empty dictionary, which CodeRebuildReason treats as a first run on this PC.
  /// </summary>
  static Dictionary<string, string> ReadStamp() {
    var d = new Dictionary<string, string>();
    try {
      foreach (var line in File.ReadAllLines(StampPath)) {
        int eq = line.IndexOf('=');
        if (eq > 0) d[line.Substring(0, eq)] = line.Substring(eq + 1);
      }
    } catch { }
    return d;
  }

  /// <summary>
  /// Writes UTF-8 without a byte-order mark. The "built" line and the toolchain value are recorded,
  /// but CodeRebuildReason compares neither.
  /// </summary>
  public static void WriteStamp() {
    var sb = new StringBuilder();
    sb.AppendLine("# Zenvovia: what ac4.exe was compiled for. Delete this file to force a rebuild.");
    foreach (var kv in Fingerprint()) sb.Append(kv.Key).Append('=').AppendLine(kv.Value);
    sb.Append("built=").AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
    File.WriteAllText(StampPath, sb.ToString(), new UTF8Encoding(false));
  }

  /// <summary>
  /// Code reasons come before data reasons, so a data-only step is reported only when the
  /// executable is up to date.
  /// </summary>
  public static string RebuildReason() {
    if (!SourceAvailable) return null; // sin código fuente: todo llega ya compilado
    return CodeRebuildReason() ?? DataReason();
  }

  /// <summary>Razón para generar datos desde el disco, sin recompilar.</summary>
  public static string DataReason() {
    if (NeedsSpanishMod)
      return "Faltan datos de los mods (español, misión libre): se generan desde tu disco, sin recompilar.";
    if (NeedsIntroText)
      return "Falta el texto en español del video de introducción: se prepara desde tu disco.";
    return null;
  }

  /// <summary>Razón para recompilar el programa.</summary>
  public static string CodeRebuildReason() {
    // Checks run in this order: a missing executable, a changed generator, no stamp, then cpu,
    // gpu, recipe and source.
    if (!SourceAvailable) return null;
    if (!File.Exists(GameExe))
      return "Primera ejecución: se genera el código del juego desde tu disco y se compila para tu PC.";
    if (NeedsGenerate)
      return "Cambió el recompilador del port: se vuelve a generar el código del juego.";
    // Con COMPILACION_MANUAL.txt solo cuentan el procesador y la tarjeta gráfica.
    bool forceFull = File.Exists(Path.Combine(Path.GetDirectoryName(Src) ?? Src, "COMPILACION_MANUAL.txt"));
    var have = ReadStamp();
    if (have.Count == 0) return "Primera ejecución en esta PC: se compila la mejor versión para tu procesador y tu sistema.";
    var now = Fingerprint();
    string old;
    // A key missing from the stamp counts as a change.
    if (!have.TryGetValue("cpu", out old) || old != now["cpu"])
      return "Cambió el procesador: se compila para el nuevo hardware.";
    if (!have.TryGetValue("gpu", out old) || old != now["gpu"])
      return "Cambió la tarjeta gráfica o su driver.";
    // When the marker exists, changes to recipe and source are ignored.
    if (forceFull) return null;
    if (!have.TryGetValue("recipe", out old) || old != now["recipe"]) return "Nueva versión del compilador del port.";
    if (!have.TryGetValue("source", out old) || old != now["source"]) return "Cambió el código del port.";
    return null;
  }

  /// <summary>Compila si hace falta; si se permite, relanza el proceso elevado.</summary>
  public static bool EnsureReady(bool force, bool allowElevation) {
    // Lets callers use this without calling Init first.
    if (string.IsNullOrEmpty(Root)) Init(AppDomain.CurrentDomain.BaseDirectory);
    // Without buildable source, nothing can be rebuilt, so the game counts as ready.
    if (!SourceAvailable) return true;
    string reason = force ? "Compilación solicitada." : RebuildReason();
    if (reason == null) return true;
    if (force) ForceFull = true; // forzada: reconstrucción completa
    // Setting AC4_NO_ELEVATE to "1" skips the relaunch and builds in this process.
    if (allowElevation && !IsElevated && Environment.GetEnvironmentVariable("AC4_NO_ELEVATE") != "1") {
      try {
        // El proceso elevado no hereda el directorio de trabajo.
        var si = new ProcessStartInfo(Application.ExecutablePath, "--build-worker" + (force ? " --compilar" : "")) {
          UseShellExecute = true, Verb = "runas", WorkingDirectory = Root
        };
        using (var p = Process.Start(si)) {
          p.WaitForExit();
          var r = (BuildResult)p.ExitCode;
          // PlayPrevious also counts as ready, so the caller can go on with the previous
          // executable.
          return r == BuildResult.Ok || r == BuildResult.PlayPrevious;
        }
      } catch (Win32Exception) { /* elevación rechazada: se compila aquí mismo */ }
    }
    // Reached when elevation is not allowed, not needed, turned off or refused.
    var code = RunWindow(reason);
    return code == BuildResult.Ok || code == BuildResult.PlayPrevious;
  }

  /// <summary>Una sola ventana. El mutex evita dos compilaciones a la vez.</summary>
  public static BuildResult RunWindow(string reason) {
    // A named mutex lets separate processes, such as the elevated worker and another launcher, see
    // a build already in progress.
    using (var mutex = new Mutex(false, "AC4Recomp.Builder")) {
      bool owner = false;
      // WaitOne(0) does not block. An abandoned mutex still gives ownership, so a crashed earlier
      // build does not lock out new ones.
      try { owner = mutex.WaitOne(0); } catch (AbandonedMutexException) { owner = true; }
      if (!owner) {
        MessageBox.Show("Ya hay una compilación de AC4 en curso.",
                        "Ace Combat 04", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return BuildResult.Cancelled;
      }
      try {
        using (var form = new BuildForm(reason)) {
          // Uses ShowDialog when a message loop is already running, such as under the
          // configuration window, and otherwise starts one with Application.Run.
          if (Application.MessageLoop) form.ShowDialog(); else Application.Run(form);
          return form.Result;
        }
      } finally {
        mutex.ReleaseMutex();
      }
    }
  }

  /// <summary>
  /// Failures are ignored, and the process keeps its default scaling.
  /// </summary>
  public static void DpiAware() { try { SetProcessDPIAware(); } catch { } }
}
