/*
 * Tests the setup wizard and the installer code behind it. The first group opens Wizard, moves it
 * between pages, fills its boxes and presses its buttons, checking what each page shows and where
 * it stops. The rest call InstallerCore, InstallJob, Files and Deps directly with hand-built disc
 * images, ELF files, zip payloads and folders, so each refusal message is checked on its own.
 * Tests that change the working folder or an environment variable restore it in a finally block,
 * because both are shared by the whole process.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class SetupTests
{
    /// <summary>
    /// xUnit runs the constructor before every test, so each test starts with English texts even
    /// after S2 or S3 switched them to Spanish.
    /// </summary>
    public SetupTests() { L.En = true; }

    // ---------------------------------------------------------------- the wizard's jobs

    [Fact]
    public void S1_WizardOpensWithCancelAndNextAtTheBottomRight()
    {
        using (var w = new Wizard())
        {
            w.Show();
            var next = T.Get<Button>(w, "bNext");
            var cancel = T.Get<Button>(w, "bCancel");
            Assert.True(next.Visible && cancel.Visible);
            // Next must sit within 60 pixels of the right and bottom edges, level with Cancel and
            // to its right.
            Assert.True(next.Right > w.ClientSize.Width - 60 && next.Bottom > w.ClientSize.Height - 60);
            Assert.Equal(next.Top, cancel.Top);
            Assert.True(cancel.Right < next.Left);
        }
    }

    [Fact]
    public void S2_LanguageButtonsSwitchTheTexts()
    {
        using (var w = new Wizard())
        {
            w.Show();
            // The Spanish button both clears L.En and relabels controls already on screen.
            T.Get<Button>(w, "bEs").PerformClick();
            Assert.False(L.En);
            Assert.Equal("Cancelar", T.Get<Button>(w, "bCancel").Text);
            Assert.StartsWith("Ace Combat 04 necesita", T.Get<Label>(w, "isoHelp").Text);
            T.Get<Button>(w, "bEn").PerformClick();
            Assert.True(L.En);
            Assert.Equal("Cancel", T.Get<Button>(w, "bCancel").Text);
            Assert.StartsWith("Install ", w.Text);
        }
    }

    [Fact]
    public void S3_CreditsShowTheEmbeddedLicences()
    {
        // CreditsText is called on the type, so it needs no wizard. Its result follows the current
        // language, with sections separated by blank CRLF lines.
        string en = (string)T.Call(typeof(Wizard), "CreditsText");
        Assert.StartsWith("CREDITS AND LICENSES", en);
        Assert.Contains("\r\n\r\nSDL3\r\n", en);
        L.En = false;
        Assert.StartsWith("CRÉDITOS Y LICENCIAS", (string)T.Call(typeof(Wizard), "CreditsText"));
        using (var w = new Wizard())
        {
            w.Show();
            // bCredits holds a list of buttons. Clicking the first raises exactly one dialog,
            // reported as 'Créditos y licencias' because the language is Spanish at that point.
            Assert.Equal(new[] { "Créditos y licencias" }, T.Dialogs(() => T.Get<List<Button>>(w, "bCredits")[0].PerformClick()));
        }
    }

    [Fact]
    public void S4_GamePageGivesTheDiscVerdictAndKeepsNextDisabled()
    {
        string d = T.Dir();
        // Three bad discs: 5000 bytes is not a whole number of 2048-byte sectors, region.iso boots
        // a different executable, and wrong.iso has the expected file names but not the expected
        // contents.
        File.WriteAllBytes(Path.Combine(d, "noiso.iso"), new byte[5000]);
        File.WriteAllBytes(Path.Combine(d, "region.iso"), T.Iso(T.F("SYSTEM.CNF", "BOOT2 = cdrom0:\\SLES_500.00;1"), T.F("SLES_500.00", "x")));
        File.WriteAllBytes(Path.Combine(d, "wrong.iso"), T.Iso(T.F("SYSTEM.CNF", T.Cnf), T.F("SLUS_201.52", T.WrongExe())));
        using (var w = new Wizard())
        {
            w.Show();
            // Page 1 is the game page.
            T.Call(w, "GoTo", 1);
            Func<string, string> verdict = name =>
            {
                // An empty name clears the box; any other name is looked for in the test folder.
                // Next must stay disabled after every verdict.
                T.Get<TextBox>(w, "tbIso").Text = name.Length == 0 ? "" : Path.Combine(d, name);
                T.Call(w, "CheckIso");
                Assert.False(T.Get<Button>(w, "bNext").Enabled);
                return T.Get<Label>(w, "isoState").Text;
            };
            Assert.StartsWith("Choose your disc's .iso file", verdict(""));
            Assert.Contains("does not exist", verdict("none.iso"));
            Assert.Contains("2048-byte sectors", verdict("noiso.iso"));
            Assert.Contains("region or revision is unsupported", verdict("region.iso"));
            Assert.Contains("does not match SLUS-20152", verdict("wrong.iso"));
        }
    }

    [Fact]
    public void S5_FolderPageShowsFreeSpaceAndRefusesAFolderWithOtherFiles()
    {
        string full = T.Dir(), empty = T.Dir();
        T.Write(Path.Combine(full, "other.txt"), "x");
        using (var w = new Wizard())
        {
            w.Show();
            T.Call(w, "GoTo", 2);
            T.Get<TextBox>(w, "tbDir").Text = full;
            // Typing a path updates the free-space line without any further call.
            Assert.Contains("Free space on " + Path.GetPathRoot(full), T.Get<Label>(w, "dirState").Text);
            // A folder with other files raises one dialog and keeps the wizard on page 2. A
            // relative path like 'Juegos' is refused too. An empty folder moves on to page 3.
            Assert.Contains("That folder has other files", T.Dialogs(() => T.Call(w, "Next")).Single());
            Assert.Equal(2, T.Get<int>(w, "page"));
            T.Get<TextBox>(w, "tbDir").Text = "Juegos";
            Assert.StartsWith("Type a full path", T.Dialogs(() => T.Call(w, "Next")).Single());
            T.Get<TextBox>(w, "tbDir").Text = empty;
            T.Dialogs(() => T.Call(w, "Next"));
            Assert.Equal(3, T.Get<int>(w, "page"));
            T.Set(w, "page", 0);
        }
    }

    [Fact]
    public void S6_ReviewPageChecksThisPcAndInstallsOnlyOn64BitWindows()
    {
        using (var w = new Wizard())
        {
            w.Show();
            // Opening the review page runs the checks against this machine, so the expectations
            // branch on what Deps finds. A missing Vulkan loader is listed and raises one dialog,
            // and Install is enabled only on 64-bit Windows.
            var seen = T.Dialogs(() => T.Call(w, "GoTo", 3));
            string list = T.Get<Label>(w, "depList").Text;
            Assert.Contains(".NET Framework", list);
            Assert.Contains(Deps.VulkanLoader ? "✓  Vulkan" : "✗  Vulkan is missing", list);
            Assert.Equal(Deps.VulkanLoader ? 0 : 1, seen.Count);
            Assert.Contains(Deps.Windows64 ? "✓  64-bit Windows" : "✗  64-bit Windows 10 or 11 is needed", list);
            Assert.Equal("Install", T.Get<Button>(w, "bNext").Text);
            Assert.Equal(Deps.Windows64, T.Get<Button>(w, "bNext").Enabled);
            T.Set(w, "page", 0);
        }
    }

    [Fact]
    public void S7_InstallStopsAtTheDiscCheck()
    {
        string d = T.Dir(), iso = Path.Combine(d, "game.iso"), dest = Path.Combine(d, "game"), cwd = Environment.CurrentDirectory;
        File.WriteAllBytes(iso, T.Iso(T.F("SYSTEM.CNF", T.Cnf), T.F("SLUS_201.52", T.WrongExe())));
        // Deps.TarExe is Windows' System32 tar.exe; Mono has no System32 folder and looks in the
        // working folder, where this file stands for it. The run ends before tar would be started.
        T.Write(Path.Combine(d, "tar.exe"), "");
        // Progress receives three values; only the second, the phase text, is recorded.
        var phases = new List<string>();
        try
        {
            // The working folder is shared by the process, so it is restored in finally even when
            // the assertion throws.
            Environment.CurrentDirectory = d;
            var job = new InstallJob { Iso = iso, Dest = dest, Progress = (f, p, x) => phases.Add(p) };
            // The wrong executable stops the run with InvalidDataException during the first phase,
            // and the destination folder is never created.
            Assert.Contains("does not match SLUS-20152", Assert.Throws<InvalidDataException>(() => job.Run()).Message);
        }
        finally { Environment.CurrentDirectory = cwd; }
        Assert.Equal(new[] { "Checking your ISO" }, phases);
        Assert.False(Directory.Exists(dest));
    }

    [Fact]
    public void S8_FinishStartsJugarFromTheInstallFolder()
    {
        string d = T.Dir();
        // Compiles a tiny Jugar.exe that writes started.txt into its working folder. Finding that
        // file in d shows Finish started it with the install folder as its working folder.
        var built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(d, "Jugar.exe") },
            "class J { static void Main() { System.IO.File.WriteAllText(\"started.txt\", \"ok\"); } }");
        Assert.False(built.Errors.HasErrors);
        using (var w = new Wizard())
        {
            // The wizard's job is set to one that points at d, without running an install.
            T.Set(w, "job", new InstallJob { Dest = d });
            T.Call(w, "Finish");
        }
        // The program runs in its own process, so the file is polled every 200 ms for at most 100
        // tries, about 20 seconds.
        for (int i = 0; i < 100 && !File.Exists(Path.Combine(d, "started.txt")); i++) Thread.Sleep(200);
        Assert.True(File.Exists(Path.Combine(d, "started.txt")));
    }

    [Fact]
    public void S9_PreviewWritesEveryPageWithItsControls()
    {
        string d = T.Dir();
        using (var w = new Wizard())
        {
            w.Preview(d);
            Assert.Equal(6, Directory.GetFiles(d, "*.png").Length);
            var next = T.Get<Button>(w, "bNext");
            // Next is filled with the accent colour; a picture of the form alone has none there.
            using (var start = new Bitmap(Path.Combine(d, "0-Start.png")))
            {
                // The point 8 pixels left of Next's right edge and 6 below its top lies inside the
                // button.
                Color c = start.GetPixel(next.Right - 8, next.Top + 6);
                Assert.True(c.B > 200 && c.R < 150, c.ToString());
            }
        }
    }

    // ---------------------------------------------------------------- the disc check

    static string IsoError(byte[] iso)
    {
        // Runs the ISO check on an in-memory image and returns the message of the
        // InvalidDataException it must throw.
        return Assert.Throws<InvalidDataException>(() => InstallerCore.IsoElf(new MemoryStream(iso))).Message;
    }

    [Fact]
    public void DiscCheckRefusesDamagedIncompleteAndForeignIsos()
    {
        byte[] wrong = T.Iso(T.F("SYSTEM.CNF", T.Cnf), T.F("SLUS_201.52", T.WrongExe()));
        // 17 sectors plus one byte fails the sector-size check. Exactly 17 sectors passes that
        // check but is still not a complete ISO9660 image, and neither is a valid image cut short
        // by one sector.
        Assert.Contains("2048-byte sectors", IsoError(new byte[2048 * 17 + 1]));
        Assert.Contains("not a complete ISO9660", IsoError(new byte[2048 * 17]));
        Assert.Contains("not a complete ISO9660", IsoError(wrong.Take(wrong.Length - 2048).ToArray()));
        // The file checks follow in order: SYSTEM.CNF must exist, then SLUS_201.52, which must
        // have a supported size and matching contents.
        Assert.Contains("missing SYSTEM.CNF", IsoError(T.Iso(T.F("README.TXT", "x"))));
        Assert.Contains("missing SLUS_201.52", IsoError(T.Iso(T.F("SYSTEM.CNF", T.Cnf))));
        Assert.Contains("unsupported size", IsoError(T.Iso(T.F("SYSTEM.CNF", T.Cnf), T.F("SLUS_201.52", "short"))));
        Assert.Contains("does not match SLUS-20152", IsoError(wrong));
        byte[] damaged = (byte[])wrong.Clone();
        // Writing 20 into the first byte of sector 17 of the otherwise valid image is reported as
        // a damaged directory.
        damaged[17 * 2048] = 20;
        Assert.Contains("directory is damaged", IsoError(damaged));
    }

    [Fact]
    public void DiscCheckRefusesIncompleteAndForeignFolders()
    {
        string d = T.Dir(), exe = Path.Combine(d, "SLUS_201.52");
        // ValidateDisc makes the same checks on an extracted folder. An empty folder does not hold
        // the disc files.
        Func<string> error = () => Assert.Throws<InvalidDataException>(() => InstallerCore.ValidateDisc(d)).Message;
        Assert.Contains("does not hold", error());
        // A SYSTEM.CNF that boots another executable is refused for its region before the 10-byte
        // executable's size is looked at. With the right SYSTEM.CNF, the size check fails and
        // then, with a full-size file, the contents check.
        T.Write(Path.Combine(d, "SYSTEM.CNF"), "BOOT2 = cdrom0:\\SLES_500.00;1");
        File.WriteAllBytes(exe, new byte[10]);
        Assert.Contains("region or revision", error());
        T.Write(Path.Combine(d, "SYSTEM.CNF"), T.Cnf);
        Assert.Contains("unsupported size", error());
        File.WriteAllBytes(exe, T.WrongExe());
        Assert.Contains("does not match SLUS-20152", error());
    }

    // ---------------------------------------------------------------- the memory image

    static byte[] Elf(uint vaddr, uint fileSize, uint memSize, ushort machine = 8, ushort phnum = 1)
    {
        // Builds a little-endian 32-bit ELF whose single program header sits at offset 52, right
        // after the file header. Its segment data starts at 84 (52 + 32) and is filled with 0xAB.
        // machine and phnum can be changed to make the file invalid.
        var e = new byte[84 + fileSize];
        e[0] = 0x7f; e[1] = (byte)'E'; e[2] = (byte)'L'; e[3] = (byte)'F'; e[4] = 1; e[5] = 1;
        BitConverter.GetBytes(machine).CopyTo(e, 18);
        BitConverter.GetBytes(52u).CopyTo(e, 28);
        BitConverter.GetBytes((ushort)32).CopyTo(e, 42);
        BitConverter.GetBytes(phnum).CopyTo(e, 44);
        uint[] header = { 1, 84, vaddr, 0, fileSize, memSize };   // type, offset, vaddr, paddr, file and memory size
        for (int i = 0; i < header.Length; i++) BitConverter.GetBytes(header[i]).CopyTo(e, 52 + 4 * i);
        for (int i = 84; i < e.Length; i++) e[i] = 0xAB;
        return e;
    }

    [Fact]
    public void ImageHoldsTheLoadSegmentAndRefusesOtherLayouts()
    {
        const uint Base = InstallerCore.ImageBase, Size = InstallerCore.ImageSize;
        // A segment at ImageBase with 16 file bytes and a memory size of ImageSize gives an image
        // exactly ImageSize long: bytes 0 to 15 come from the file and the rest are zero.
        byte[] ram = InstallerCore.BuildImage(Elf(Base, 16, Size));
        Assert.Equal(InstallerCore.ImageSize, ram.Length);
        Assert.Equal(0xAB, ram[15]);
        Assert.Equal(0, ram[16]);
        Func<byte[], string> error = elf => Assert.Throws<InvalidDataException>(() => InstallerCore.BuildImage(elf)).Message;
        // Each error changes one thing: machine 3, zero or three program headers, a segment
        // starting 16 bytes below ImageBase, or a memory size one byte over ImageSize. A segment
        // ending 4 bytes short of ImageSize gets its own message.
        Assert.Equal("Invalid game ELF.", error(Elf(Base, 16, Size, machine: 3)));
        Assert.Equal("Invalid ELF program headers.", error(Elf(Base, 16, Size, phnum: 0)));
        Assert.Equal("Invalid ELF program headers.", error(Elf(Base, 16, Size, phnum: 3)));
        Assert.Equal("The ELF load layout is unsupported.", error(Elf(Base - 16, 16, Size)));
        Assert.Equal("The ELF load layout is unsupported.", error(Elf(Base, 16, Size + 1)));
        Assert.Equal("The game's memory layout does not match this runtime.", error(Elf(Base, 16, Size - 4)));
    }

    // ---------------------------------------------------------------- payload and game folder

    [Fact]
    public void ExtractKeepsEveryEntryInsideTheStage()
    {
        string d = T.Dir(), stage = Path.Combine(d, "stage");
        // SafeTarget joins an entry name to the stage folder and refuses names that leave it. That
        // includes ../stage2, whose path starts with the same characters as the stage's.
        Assert.Equal(Path.Combine(stage, "a", "b"), InstallerCore.SafeTarget(stage, Path.Combine("a", "b")));
        Assert.Throws<InvalidDataException>(() => InstallerCore.SafeTarget(stage, Path.Combine("..", "x")));
        Assert.Throws<InvalidDataException>(() => InstallerCore.SafeTarget(stage, Path.Combine("..", "stage2", "x")));
        // Builds a zip in memory. Names ending in / become folder entries, and every other entry
        // holds its own name as text, which the next check reads back.
        Func<string[], MemoryStream> zip = names =>
        {
            var m = new MemoryStream();
            using (var z = new ZipArchive(m, ZipArchiveMode.Create, true))
                foreach (string n in names)
                {
                    var e = z.CreateEntry(n);
                    if (!n.EndsWith("/")) using (var w = new StreamWriter(e.Open())) w.Write(n);
                }
            m.Position = 0;
            return m;
        };
        InstallerCore.Extract(zip(new[] { "runtime/", "runtime/shaders/a.spv" }), stage, CancellationToken.None);
        Assert.Equal("runtime/shaders/a.spv", File.ReadAllText(Path.Combine(stage, "runtime", "shaders", "a.spv")));
        // An entry that climbs out of the stage is refused and nothing is written beside the
        // stage. An already cancelled token stops Extract with OperationCanceledException.
        Assert.Throws<InvalidDataException>(() => InstallerCore.Extract(zip(new[] { "../evil.txt" }), stage, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(d, "evil.txt")));
        Assert.Throws<OperationCanceledException>(() => InstallerCore.Extract(zip(new[] { "b.txt" }), stage, new CancellationToken(true)));
    }

    [Fact]
    public void PreservedKeepsWhatIsThePlayers()
    {
        // Kept: saves, logs, the cheats library, launcher-iso.txt, each mod's mod.toml and the
        // settings file, with either slash and with a different letter case.
        foreach (string p in new[] { "VulkanRuntime/saves/slot1.bin", @"VulkanRuntime\logs\build.log", "VulkanRuntime/cheats.pnach",
                                     "VulkanRuntime/launcher-iso.txt", "VulkanRuntime/mods/espanol/mod.toml", "VulkanRuntime/runtime/AC4_settings.ini" })
            Assert.True(Files.Preserved(p), p);
        // Not kept: a mod's data files, the runtime executable, launcher-iso.bak, a folder whose
        // name only starts with saves, and a saves folder outside VulkanRuntime.
        foreach (string p in new[] { "VulkanRuntime/mods/espanol/files/BIN/a.bin", "VulkanRuntime/runtime/ac4.exe",
                                     "VulkanRuntime/launcher-iso.bak", "VulkanRuntime/savesx/a", "saves/a" })
            Assert.False(Files.Preserved(p), p);
    }

    [Fact]
    public void SetGameLanguageWritesTheFlagAndSwitchesTheSpanishMod()
    {
        string d = T.Dir(), toml = T.Write(Path.Combine(d, "VulkanRuntime", "mods", "espanol", "mod.toml"), "name = \"es\"\nenabled = false\n");
        // Spanish writes es and turns the existing enabled line to true in place. English writes
        // en, and since the file then has no enabled line, enabled = false is added as the first
        // line.
        Files.SetGameLanguage(d, false);
        Assert.Equal("es", File.ReadAllText(Path.Combine(d, "VulkanRuntime", "launcher-language.txt")));
        Assert.Equal(new[] { "name = \"es\"", "enabled = true" }, File.ReadAllLines(toml));
        T.Write(toml, "name = \"es\"\n");
        Files.SetGameLanguage(d, true);
        Assert.Equal("en", File.ReadAllText(Path.Combine(d, "VulkanRuntime", "launcher-language.txt")));
        Assert.Equal(new[] { "enabled = false", "name = \"es\"" }, File.ReadAllLines(toml));
    }

    [Fact]
    public void InstallRefusesAFolderWithOtherFilesBeforeReadingTheDisc()
    {
        string d = T.Dir();
        T.Write(Path.Combine(d, "notes.txt"), "x");
        // The missing ISO would also fail, so getting the not-empty IOException shows the folder
        // is checked first; IsInstall is false for that folder.
        var job = new InstallJob { Iso = Path.Combine(d, "missing.iso"), Dest = d };
        Assert.Contains("not empty", Assert.Throws<IOException>(() => job.Run()).Message);
        Assert.False(InstallJob.IsInstall(d));
    }

    // ---------------------------------------------------------------- what the review page checks

    [Fact]
    public void DepsListsTheMissingPackagesAndTheDriverPage()
    {
        // AC4_MSYS points the package check at an empty folder, so all 10 packages count as
        // missing.
        string msys = T.Dir(), old = Environment.GetEnvironmentVariable("AC4_MSYS");
        try
        {
            Environment.SetEnvironmentVariable("AC4_MSYS", msys);
            Assert.Equal(10, Deps.MissingPackages().Count);
            // Package folders are matched as a name plus a version. gcc-14.2.0-3 and
            // python-pillow-11.0.0-1 count, but pillow's folder does not satisfy python and a bare
            // cmake folder is not recognised, so 10 missing becomes 8.
            foreach (string p in new[] { "gcc-14.2.0-3", "python-pillow-11.0.0-1", "cmake" })
                Directory.CreateDirectory(Path.Combine(msys, "var", "lib", "pacman", "local", "mingw-w64-ucrt-x86_64-" + p));
            var missing = Deps.MissingPackages();
            Assert.Equal(8, missing.Count);
            Assert.DoesNotContain("mingw-w64-ucrt-x86_64-gcc", missing);
            Assert.Contains("mingw-w64-ucrt-x86_64-python", missing);
            Assert.Contains("mingw-w64-ucrt-x86_64-cmake", missing);
            // With packages still missing, ToolsReady is false.
            Assert.False(Deps.ToolsReady);
        }
        finally { Environment.SetEnvironmentVariable("AC4_MSYS", old); }
        // DriverPage picks a vendor's driver site from the adapter names; with no adapters it
        // falls back to the general Vulkan page.
        Assert.Contains("nvidia.com", Deps.DriverPage(new[] { "NVIDIA GeForce RTX 3060" }));
        Assert.Contains("amd.com", Deps.DriverPage(new[] { "Radeon RX 6600" }));
        Assert.Contains("intel.com", Deps.DriverPage(new[] { "Intel(R) UHD Graphics", "NVIDIA GeForce" }));
        Assert.Equal("https://www.vulkan.org/", Deps.DriverPage(new string[0]));
    }
}
