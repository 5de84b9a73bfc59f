extern alias jugar;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using BuildForm = jugar::BuildForm;
using Builder = jugar::Builder;
using ConfigForm = jugar::ConfigForm;

public class BuildTests : IDisposable
{
    static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
    readonly Dictionary<string, string> saved = new Dictionary<string, string>();

    /// <summary>Sets an environment variable until the test ends.</summary>
    void Env(string name, string value)
    {
        if (!saved.ContainsKey(name)) saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose() { foreach (var kv in saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value); }

    /// <summary>The README's command: lays out the game folder on the stand-ins and runs the launcher there.</summary>
    static int Jugar(string game, string args)
    {
        var psi = new ProcessStartInfo("bash", "\"" + Path.Combine(Repo, "stubs", "jugar.sh") + "\" " + args) { UseShellExecute = false };
        psi.EnvironmentVariables["AC4_GAME"] = game;
        using (var p = Process.Start(psi))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    /// <summary>A laid-out game folder, with the launcher's environment set here too.</summary>
    string Layout()
    {
        string game = T.Dir();
        Assert.Equal(0, Jugar(game, "--roundtrip"));
        Env("AC4_MSYS", Path.Combine(game, "msys64"));
        Env("PATH", Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Env("AC4_NO_ELEVATE", "1");
        return game;
    }

    static string Logs(string game) { return Path.Combine(game, "VulkanRuntime", "logs"); }

    /// <summary>The log of the stand-in game, which the launcher starts without waiting for it.</summary>
    static string GameLog(string runtime)
    {
        string path = Path.Combine(runtime, "ac4-run.log");
        for (int i = 0; i < 100 && !File.Exists(path); i++) System.Threading.Thread.Sleep(100);
        System.Threading.Thread.Sleep(200);
        return File.ReadAllText(path);
    }

    // ---------------------------------------------------------------- the build's jobs

    [Fact]
    public void L9_HeadlessBuildRunsEveryStepThenOnlyWhenDue()
    {
        string game = T.Dir(), runtime = Path.Combine(game, "VulkanRuntime", "runtime");
        Assert.Equal(0, Jugar(game, "--build-headless"));
        Assert.True(File.Exists(Path.Combine(runtime, "ac4.exe")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(runtime, "shaders")));
        Assert.Contains("recipe=3", File.ReadAllText(Path.Combine(runtime, "ac4_build.stamp")));
        string log = File.ReadAllText(Directory.GetFiles(Logs(game), "build-*.log").Single());
        foreach (string step in new[] { "Instalando dependencias", "Borrando la compilación anterior", "Configurando para este hardware",
                                        "Compilando el juego", "Instalando", "Optimizando shaders para tu GPU" })
            Assert.Contains("== " + step + "\n", log);
        Assert.Contains("(10/10) installing mingw-w64-ucrt-x86_64-python-pillow", log);

        Assert.Equal(0, Jugar(game, "--build-headless"));
        Assert.Single(Directory.GetFiles(Logs(game), "build-*.log"));
        System.Threading.Thread.Sleep(1000);    // log names are to the second
        Assert.Equal(0, Jugar(game, "--build-headless --compilar"));
        Assert.Equal(2, Directory.GetFiles(Logs(game), "build-*.log").Length);

        File.AppendAllText(Path.Combine(game, "VulkanRuntime", "source", "CMakeLists.txt"), "broken(\n");
        Assert.Equal(1, Jugar(game, "--build-headless"));
        Assert.Contains("CMake no pudo configurar el proyecto", File.ReadAllText(Path.Combine(Logs(game), "build-headless-error.txt")));
    }

    [Fact]
    public void L10_BuildWindowExitsWithItsResultAndCancelStopsTheCompile()
    {
        string game = T.Dir();
        Assert.Equal((int)jugar::BuildResult.Ok, Jugar(game, "--solo-compilar"));
        Assert.True(File.Exists(Path.Combine(game, "VulkanRuntime", "runtime", "ac4.exe")));

        game = Layout();
        File.AppendAllText(Path.Combine(game, "VulkanRuntime", "source", "CMakeLists.txt"),
                           "add_custom_target(slow COMMAND sleep 97)\nadd_dependencies(ac4 slow)\n");
        Builder.Init(game);
        var clock = Stopwatch.StartNew();
        jugar::BuildResult result;
        using (var timer = new Timer { Interval = 200 })
        {
            timer.Tick += delegate
            {
                foreach (var f in Application.OpenForms.OfType<BuildForm>().ToList())
                    if (T.Get<Label>(f, "phase").Text.StartsWith("Compilando el juego") && T.Get<Button>(f, "cancel").Enabled)
                        T.Get<Button>(f, "cancel").PerformClick();
            };
            timer.Start();
            result = Builder.RunWindow("Compilación solicitada.");
        }
        Assert.Equal(jugar::BuildResult.Cancelled, result);
        Assert.True(clock.Elapsed.TotalSeconds < 60);
        Assert.DoesNotContain(Process.GetProcessesByName("sleep"), p => File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains("97"));
        Assert.False(File.Exists(Builder.StampPath));
    }

    [Fact]
    public void L5_JugarBuildsWhenDueThenStartsTheGame()
    {
        string game = Layout(), runtime = Path.Combine(game, "VulkanRuntime", "runtime");
        var form = new ConfigForm(game);
        form.Shown += delegate { T.Find<Button>(form, "Jugar").PerformClick(); };
        Application.Run(form);
        Assert.Single(Directory.GetFiles(Logs(game), "build-*.log"));
        string run = GameLog(runtime);
        Assert.StartsWith("\"--data\" \"" + Path.Combine(game, "VulkanRuntime", "runtime") + "\" \"--disc\" \"\"\n", run);
    }

    [Fact]
    public void L11_DiagnosticoReachesTheGameStartedByJugar()
    {
        // Program.Main works on the folder of the running program: here the tests' own, where the
        // built stand-in game is put and no source tree is, so no build is due.
        string game = T.Dir(), here = AppDomain.CurrentDomain.BaseDirectory, runtime = Path.Combine(here, "VulkanRuntime", "runtime");
        Assert.Equal(0, Jugar(game, "--build-headless"));
        Directory.CreateDirectory(runtime);
        File.Copy(Path.Combine(game, "VulkanRuntime", "runtime", "ac4.exe"), Path.Combine(runtime, "ac4.exe"), true);
        Env("AC4_DIAGNOSTIC", null);
        try
        {
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += delegate { foreach (var f in Application.OpenForms.OfType<ConfigForm>().ToList()) T.Find<Button>(f, "Jugar").PerformClick(); };
                timer.Start();
                Assert.Equal(0, T.Call(typeof(jugar::Program), "Main", new object[] { new[] { "diagnostico" } }));
            }
            Assert.EndsWith("AC4_DIAGNOSTIC=1\n", GameLog(runtime));
        }
        finally { Directory.Delete(Path.Combine(here, "VulkanRuntime"), true); }
    }

    // ---------------------------------------------------------------- when a build is due

    [Fact]
    public void RebuildReasonNamesWhatChanged()
    {
        string root = T.Dir(), vr = Path.Combine(root, "VulkanRuntime"), src = Path.Combine(vr, "source");
        Directory.CreateDirectory(Path.Combine(vr, "runtime"));
        T.Write(Path.Combine(src, "CMakeLists.txt"), "project(ac4 C)");
        Builder.Init(root);
        Assert.Null(Builder.RebuildReason());     // no generated/ and nothing to make it from
        T.Write(Path.Combine(src, "generated", "game.c"), "int main(void) { return 0; }");
        Assert.StartsWith("Primera ejecución: se genera", Builder.RebuildReason());
        T.Write(Builder.GameExe, "");
        Assert.StartsWith("Primera ejecución en esta PC", Builder.RebuildReason());
        Builder.WriteStamp();
        Assert.Null(Builder.RebuildReason());
        string[] stamp = File.ReadAllLines(Builder.StampPath);
        Func<string, string, string> with = (key, value) =>
        {
            File.WriteAllLines(Builder.StampPath, stamp.Where(l => !l.StartsWith(key + "=")).Concat(value == null ? new string[0] : new[] { key + "=" + value }));
            return Builder.RebuildReason();
        };
        Assert.StartsWith("Cambió el procesador", with("cpu", "another"));
        Assert.StartsWith("Cambió el procesador", with("cpu", null));
        Assert.StartsWith("Cambió la tarjeta gráfica", with("gpu", "another"));
        Assert.StartsWith("Nueva versión del compilador", with("recipe", "2"));
        Assert.StartsWith("Cambió el código del port", with("source", "0 files"));
        T.Write(Path.Combine(vr, "COMPILACION_MANUAL.txt"), "");
        Assert.Null(with("recipe", "2"));
        Assert.Null(with("source", "0 files"));
        Assert.StartsWith("Cambió la tarjeta gráfica", with("gpu", "another"));
        Directory.Delete(Path.Combine(src, "generated"), true);
        Assert.Null(Builder.RebuildReason());
    }

    [Fact]
    public void GenerateOnlyWhenTheGeneratorChanged()
    {
        string root = T.Dir(), src = Path.Combine(root, "VulkanRuntime", "source");
        T.Write(Path.Combine(src, "CMakeLists.txt"), "project(ac4 C)");
        Builder.Init(root);
        Assert.False(Builder.NeedsGenerate);
        T.Write(Builder.ElfPath, "");
        string gen = T.Write(Path.Combine(src, "tools", "ps2recomp", "main.py"), "v1");
        Assert.True(Builder.SourceAvailable);
        Assert.True(Builder.NeedsGenerate);                 // generated/ps2_funcs.h is missing
        T.Write(Path.Combine(src, "generated", "ps2_funcs.h"), "");
        Assert.False(Builder.NeedsGenerate);                // generated without a stamp: kept
        T.Write(Builder.GeneratedStamp, Builder.GeneratorHash());
        Assert.False(Builder.NeedsGenerate);
        T.Write(gen, "v2");
        Assert.True(Builder.NeedsGenerate);
        T.Write(Builder.GameExe, "");
        Assert.StartsWith("Cambió el recompilador", Builder.CodeRebuildReason());
    }

    [Fact]
    public void SpanishDataAndIntroTextAreMadeOnlyWhenAskedForAndPossible()
    {
        string root = T.Dir(), vr = Path.Combine(root, "VulkanRuntime"), src = Path.Combine(vr, "source");
        T.Write(Path.Combine(src, "CMakeLists.txt"), "project(ac4 C)");
        Directory.CreateDirectory(Path.Combine(vr, "runtime"));
        Builder.Init(root);
        T.Write(Path.Combine(src, "tools", "ac4_mods_from_disc.py"), "");
        T.Write(Builder.ElfPath, "");
        string iso = T.Write(Path.Combine(root, "game.iso"), "");
        T.Write(Path.Combine(vr, "launcher-iso.txt"), iso + "\n");
        Assert.False(Builder.NeedsSpanishMod);              // English
        T.Write(Path.Combine(vr, "launcher-language.txt"), "es");
        Assert.False(Builder.NeedsSpanishMod);              // Spanish, but no language set to make it from
        Directory.CreateDirectory(Path.Combine(src, "localization", "es-419-propio", "es"));
        Assert.True(Builder.NeedsSpanishMod);
        Directory.CreateDirectory(Path.Combine(Builder.SpanishModDir, "files", "BIN"));
        Assert.False(Builder.NeedsSpanishMod);
        string free = Path.Combine(vr, "mods", "mision_libre");
        T.Write(Path.Combine(free, "mod.toml"), "");
        Assert.True(Builder.NeedsSpanishMod);               // the free-mission mod lacks its parts
        T.Write(Path.Combine(free, "files", "BIN", "DATA.CDP.0272.PARTS"), "");
        Assert.False(Builder.NeedsSpanishMod);

        Assert.False(Builder.NeedsIntroText);               // no script
        T.Write(Path.Combine(src, "tools", "ac4_intro_text.py"), "");
        Assert.True(Builder.NeedsIntroText);
        T.Write(Builder.IntroFailedMark, "");
        Assert.False(Builder.NeedsIntroText);
        File.Delete(Builder.IntroFailedMark);
        T.Write(Path.Combine(vr, "launcher-language.txt"), "en");
        Assert.False(Builder.NeedsIntroText);
        T.Write(Path.Combine(vr, "launcher-language.txt"), "es");
        T.Write(Path.Combine(Builder.SpanishModDir, "movies", "INTRO.txt"), "");
        Assert.False(Builder.NeedsIntroText);
        File.Delete(Path.Combine(Builder.SpanishModDir, "movies", "INTRO.txt"));
        File.Delete(iso);                                   // the saved ISO is gone
        Assert.False(Builder.NeedsIntroText);
        File.Delete(Path.Combine(free, "files", "BIN", "DATA.CDP.0272.PARTS"));
        Assert.False(Builder.NeedsSpanishMod);
    }

    [Fact]
    public void MissingPackagesReadsTheToolchainsPackageFolders()
    {
        string msys = T.Dir(), db = Path.Combine(msys, "var", "lib", "pacman", "local");
        Env("AC4_MSYS", msys);
        Builder.Init(T.Dir());
        Assert.Equal(10, Builder.MissingPackages().Count);
        foreach (string d in new[] { "gcc-14.2.0-3", "python-pillow-11.0.0-1", "sdl3" })
            Directory.CreateDirectory(Path.Combine(db, "mingw-w64-ucrt-x86_64-" + d));
        var missing = Builder.MissingPackages();
        Assert.Equal(8, missing.Count);
        Assert.DoesNotContain("mingw-w64-ucrt-x86_64-gcc", missing);
        Assert.Contains("mingw-w64-ucrt-x86_64-python", missing);
        Assert.Contains("mingw-w64-ucrt-x86_64-sdl3", missing);   // a folder without version and release
        Assert.Equal("mingw-w64-ucrt-x86_64-gcc", T.Call(typeof(Builder), "PackageName", "mingw-w64-ucrt-x86_64-gcc-14.2.0-3"));
        Assert.Equal("a-b", T.Call(typeof(Builder), "PackageName", "a-b"));
        Assert.Equal("name", T.Call(typeof(Builder), "PackageName", "name"));
    }
}
