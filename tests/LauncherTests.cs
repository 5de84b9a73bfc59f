/*
 * Drives the configuration launcher against a throwaway game folder. Game lays out a settings
 * file, a cheats library and three mods, and ConfigForm is opened on that folder. The tests then
 * change its controls and read back the files written when Guardar is clicked. The later tests
 * check the pieces the form's output depends on directly: Ini for reading and rewriting the
 * settings file, Cheats for parsing, storing and exporting codes, and Bind for key names, pad
 * names and defaults.
 */
extern alias jugar;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Bind = jugar::Bind;
using BuildForm = jugar::BuildForm;
using Cheat = jugar::Cheat;
using Cheats = jugar::Cheats;
using ConfigForm = jugar::ConfigForm;
using Ini = jugar::Ini;
using KeyCapture = jugar::KeyCapture;

public class LauncherTests
{
    /// <summary>An installed game folder: settings with comments, a cheats library and three mods.</summary>
    static string Game()
    {
        // The settings mix comment styles, put an inline comment after fullscreen and hold a
        // gamepad code (264) that is not one of the pad choices, so the tests can see what
        // survives a save. hud's mod.toml has neither a name nor an enabled line. The cheats mod
        // is the one the launcher writes itself.
        string root = T.Dir(), vr = Path.Combine(root, "VulkanRuntime");
        T.Write(Path.Combine(vr, "runtime", "ac4_settings.ini"),
            "# settings written by hand\n[video]\n; window or full screen\nfullscreen = 0   ; 0 = window\nfov = 1.25\n\n[keyboard]\nstart = 44\n\n[gamepad]\nl2 = 264\n");
        T.Write(Path.Combine(vr, "cheats.pnach"), "[Municion]\nenabled=1\npatch=1,EE,0012ABCD,word,00000063\n");
        T.Write(Path.Combine(vr, "mods", "espanol", "mod.toml"), "name = \"Texto en español\"\nenabled = false\n");
        T.Write(Path.Combine(vr, "mods", "hud", "mod.toml"), "author = \"x\"\n");
        T.Write(Path.Combine(vr, "mods", "cheats", "mod.toml"), "name = \"Cheats (launcher)\"\nenabled = true\n");
        return root;
    }

    static string Settings(string root) { return File.ReadAllText(Path.Combine(root, "VulkanRuntime", "runtime", "ac4_settings.ini")); }

    // ---------------------------------------------------------------- the launcher's jobs

    [Fact]
    public void L1_ConfigWindowShowsTheFilesAndGuardarWritesThem()
    {
        string root = Game();
        using (var f = new ConfigForm(root))
        {
            f.Show();
            // The tab order matters: later tests select Controles by index 1 and the cheats tab by
            // index 3.
            Assert.Equal(new[] { "Gráficos", "Controles", "Mods", "Munición y dinero" },
                         T.Get<TabControl>(f, "tabs").TabPages.Cast<TabPage>().Select(p => p.Text));
            Assert.False(T.Get<CheckBox>(f, "fullscreen").Checked);
            Assert.Equal(1.25m, T.Get<NumericUpDown>(f, "fov").Value);
            // vsync is absent from the file, so saving has to add it as a new key.
            T.Get<CheckBox>(f, "vsync").Checked = false;
            T.Find<Button>(f, "Guardar").PerformClick();
        }
        // The rewrite keeps comment lines and the inline comment, lines the equals signs up in one
        // column, pads the value before the inline comment, and writes floats with six decimals,
        // so fov 1.25 becomes 1.250000.
        string ini = Settings(root);
        Assert.Contains("; window or full screen", ini);
        Assert.Contains("fullscreen                 = 0          ; 0 = window", ini);
        Assert.Contains("vsync                      = 0", ini);
        Assert.Contains("fov                        = 1.250000", ini);
        // Saving also exports the cheats mod's patch.pnach and leaves the library with its single
        // cheat.
        Assert.True(File.Exists(Path.Combine(root, "VulkanRuntime", "mods", "cheats", "patch.pnach")));
        Assert.Single(Cheats.Load(Path.Combine(root, "VulkanRuntime", "cheats.pnach")));
    }

    [Fact]
    public void L2_KeyAndPadCellsStoreTheirCodesPerAction()
    {
        // Feeds one key to a KeyCapture dialog without showing it and returns the code the dialog
        // settled on.
        Func<Keys, int> capture = k =>
        {
            using (var c = new KeyCapture("Start"))
            {
                T.Call(c, "ProcessCmdKey", new Message(), k);
                return c.Result;
            }
        };
        // A gives code 4, Delete gives 0 and Escape gives -1, the same -1 a key with no code gets.
        Assert.Equal(4, capture(Keys.A));
        Assert.Equal(0, capture(Keys.Delete));
        Assert.Equal(-1, capture(Keys.Escape));
        Assert.Equal(-1, capture(Keys.F13));    // not mappable: the dialog keeps waiting

        string root = Game();
        using (var f = new ConfigForm(root))
        {
            f.Show();
            // keyCells is indexed [action row, binding column]; row 3 is the action saved as
            // start.
            T.Get<TabControl>(f, "tabs").SelectedIndex = 1;
            var cells = T.Get<Button[,]>(f, "keyCells");
            Assert.Equal("Espacio", cells[3, 0].Text);       // start = 44 in the file
            Assert.Equal("Shift der.", cells[0, 0].Text);    // select is missing: its default
            // The cell opens the key dialog, where D is pressed.
            using (var timer = new Timer { Interval = 100 })
            {
                // Clicking the cell only returns once the key dialog has closed, so the key is
                // sent from a timer tick, which still runs while the dialog is open; the dialog is
                // found among the open forms.
                timer.Tick += delegate
                {
                    foreach (var k in Application.OpenForms.OfType<KeyCapture>().ToList()) T.Call(k, "ProcessCmdKey", new Message(), Keys.D);
                };
                timer.Start();
                cells[3, 1].PerformClick();
            }
            Assert.Equal("D", cells[3, 1].Text);
            var pads = T.Get<ComboBox[,]>(f, "padCells");
            Assert.Equal("codigo 264", pads[8, 0].Text);     // a code outside the choices is kept
            pads[3, 1].SelectedIndex = 6;                    // the sixth button: Guide
            T.Find<Button>(f, "Guardar").PerformClick();
            // The second column is saved under the action name with _2. Both the keyboard and
            // gamepad sections get start_2, so the gamepad value is searched for only after the
            // [gamepad] header. The key D is stored as 7.
            string ini = Settings(root);
            Assert.Contains("start_2                    = 7", ini);
            Assert.Contains("start_2                    = 6", ini.Substring(ini.IndexOf("[gamepad]")));
            // The unlisted pad code 264 is written back unchanged.
            Assert.Contains("l2                         = 264", ini);
            // Restoring defaults resets both tables in the form: start's first key becomes Enter,
            // its empty second column shows '-', and l2 goes back to the default pad code 265.
            T.Find<Button>(f, "Restaurar valores por defecto").PerformClick();
            Assert.Equal("Enter", cells[3, 0].Text);
            Assert.Equal("-", cells[3, 1].Text);
            Assert.Equal(Bind.PadName(265), pads[8, 0].Text);
        }
    }

    [Fact]
    public void L3_ModSwitchesAreWrittenIntoEachModToml()
    {
        string root = Game(), hud = Path.Combine(root, "VulkanRuntime", "mods", "hud", "mod.toml");
        using (var f = new ConfigForm(root))
        {
            f.Show();
            var mods = T.Get<CheckedListBox>(f, "mods");
            Assert.Equal(new[] { "Texto en español", "hud" }, mods.Items.Cast<string>());   // by name, else folder; not the cheats mod
            mods.SetItemChecked(1, true);
            T.Find<Button>(f, "Guardar").PerformClick();
            // hud's file had no enabled line, so one is inserted as the first line, ahead of the
            // author line; the second save turns that same first line to false.
            Assert.Equal(new[] { "enabled = true", "author = \"x\"" }, File.ReadAllLines(hud));
            mods.SetItemChecked(1, false);
            T.Find<Button>(f, "Guardar").PerformClick();
            Assert.Equal("enabled = false", File.ReadAllLines(hud)[0]);
        }
    }

    [Fact]
    public void L4_CheatsAreParsedAddedAndWritten()
    {
        string root = Game(), vr = Path.Combine(root, "VulkanRuntime");
        using (var f = new ConfigForm(root))
        {
            f.Show();
            T.Get<TabControl>(f, "tabs").SelectedIndex = 3;
            var list = T.Get<CheckedListBox>(f, "cheatList");
            var add = T.Find<Button>(f, "Añadir");
            // Fills the name and codes boxes, clicks Añadir and returns the dialogs the click
            // raised; an empty result means the cheat was accepted.
            Func<string, string, List<string>> addCheat = (name, codes) =>
            {
                T.Get<TextBox>(f, "cheatName").Text = name;
                T.Get<TextBox>(f, "cheatCodes").Text = codes;
                return T.Dialogs(() => add.PerformClick());
            };
            Assert.Empty(addCheat("Dinero", "2012ABCD 000F4240"));
            Assert.Empty(addCheat("Misiles", "patch=1,EE,00123456,short,00000063"));
            Assert.Equal(new[] { "linea 3: no es un parche pnach ni un codigo crudo de 8+8 cifras" },
                         addCheat("Malo", "// comentario\r\n1012ABCD 00000001\r\nhola"));
            Assert.Single(addCheat(" ", "2012ABCD 00000001"));
            Assert.Equal(new[] { "Municion", "Dinero", "Misiles" }, list.Items.Cast<string>());
            // Municion is switched off, and Misiles, at index 2, is removed before saving.
            list.SetItemChecked(0, false);
            list.SelectedIndex = 2;
            T.Find<Button>(f, "Quitar").PerformClick();
            T.Find<Button>(f, "Guardar").PerformClick();
        }
        var saved = Cheats.Load(Path.Combine(vr, "cheats.pnach"));
        // The library keeps the disabled cheat along with its state. The exported patch.pnach
        // holds Dinero's raw code as a word patch at 0012ABCD. It lacks 00000063, the value of
        // both the disabled Municion and the removed Misiles.
        Assert.Equal(new[] { "Municion", "Dinero" }, saved.Select(c => c.Name));
        Assert.Equal(new[] { false, true }, saved.Select(c => c.Enabled));
        string mod = File.ReadAllText(Path.Combine(vr, "mods", "cheats", "patch.pnach"));
        Assert.Contains("patch=1,EE,0012ABCD,word,000F4240", mod);
        Assert.DoesNotContain("00000063", mod);
        // Having an enabled cheat to export switches the cheats mod on.
        Assert.Contains("enabled  = true", File.ReadAllText(Path.Combine(vr, "mods", "cheats", "mod.toml")));
    }

    [Fact]
    public void L6_RoundTripKeepsEverySetting()
    {
        string root = Game();
        // RoundTrip runs on two fresh forms, with a check in between that the unlisted gamepad
        // code is still in the file, so one pass does not swap it for a listed choice.
        using (var f = new ConfigForm(root)) Assert.True(f.RoundTrip());
        Assert.Contains("l2                         = 264", Settings(root));
        using (var f = new ConfigForm(root)) Assert.True(f.RoundTrip());
    }

    [Fact]
    public void L7_ConfigPreviewWritesATabPictureWithItsControls()
    {
        string d = T.Dir();
        // Each picture is named by tab index and tab text.
        using (var f = new ConfigForm(Game())) f.Preview(d);
        Assert.Equal(new[] { "0-Gráficos.png", "1-Controles.png", "2-Mods.png", "3-Munición y dinero.png" },
                     Directory.GetFiles(d).Select(Path.GetFileName).OrderBy(n => n));
        // The mods list's first item is written there; a picture of the form alone has no text.
        using (var mods = new Bitmap(Path.Combine(d, "2-Mods.png")))
            Assert.Contains(Enumerable.Range(0, 200 * 25), i => mods.GetPixel(i % 200, 20 + i / 200).R < 100);
    }

    [Fact]
    public void L8_BuildPreviewShowsARunningAndAFailedBuild()
    {
        string d = T.Dir();
        // The build window is previewed in two states, running and failed, one picture each.
        BuildForm.Preview(d);
        Assert.Equal(new[] { "0-compilando.png", "1-error.png" }, Directory.GetFiles(d).Select(Path.GetFileName).OrderBy(n => n));
        using (var running = new Bitmap(Path.Combine(d, "0-compilando.png")))
        {
            Color bar = running.GetPixel(62, 94);   // the progress bar, 42 % filled
            // Passing the colour as the message shows the actual pixel if the check fails.
            Assert.True(bar.B > 150 && bar.R < 120, bar.ToString());
        }
    }

    // ---------------------------------------------------------------- the settings file

    static Ini Load(string text)
    {
        // Writes the text as a settings file in a fresh folder, so Save has a real path to
        // rewrite.
        string path = Path.Combine(T.Dir(), "ac4_settings.ini");
        File.WriteAllText(path, text);
        return new Ini(path);
    }

    [Fact]
    public void IniReadsTheLastActiveValueAndKeepsComments()
    {
        // The commented ;fov = 9 is skipped and 1.5, the last active fov under [video], wins. The
        // header [ video ] with inner spaces does not count as that section, since its fov = 7 is
        // not the result.
        var ini = Load("# top\n[video]\nfov = 1.0 ; narrow\n;fov = 9\nfov = 1.5 ; wide\n[ video ]\nfov = 7\n");
        Assert.Equal(1.5f, ini.GetFloat("video", "fov", 0));
        Assert.Equal(3, ini.GetInt("video", "missing", 3));
        Assert.Equal(3, ini.GetInt("video", "fov", 3));     // 1.5 is no integer
        // SetFloat rewrites only the line the value was read from, index 4, keeping its inline
        // comment; the earlier fov = 1.0 line stays as written.
        ini.SetFloat("video", "fov", 2f);
        ini.Save();
        var lines = File.ReadAllLines(ini.Path);
        Assert.Equal("fov = 1.0 ; narrow", lines[2]);
        Assert.Equal("fov                        = 2.000000   ; wide", lines[4]);
        Assert.Equal("# top", lines[0]);
    }

    [Fact]
    public void IniPlacesNewKeysAfterTheSectionsLastEntryAndNewSectionsAtTheEnd()
    {
        var ini = Load("[video]\nfov = 1\n\n# keys below\n[keyboard]\n; keys\n");
        ini.SetInt("video", "vsync", 1);
        ini.SetInt("keyboard", "start", 40);
        ini.Set("gamepad", "start", "7", "Start");
        ini.Save();
        // vsync goes right after fov, ahead of the blank line and the comment that precede
        // [keyboard], and start follows the keyboard comment. The missing [gamepad] section is
        // appended after a blank line, with Set's fourth argument as its inline comment. Two
        // header comment lines are added at the top because this file began with a section; the
        // previous test's file kept its # top line first.
        Assert.Equal(new[] { "# Ace Combat 04 recompiled -- settings.", "# Written by the in-game menu (F4) or the configuration launcher.",
                             "[video]", "fov = 1", "vsync                      = 1         ", "", "# keys below", "[keyboard]", "; keys",
                             "start                      = 40        ", "", "[gamepad]", "start                      = 7          ; Start" },
                     File.ReadAllLines(ini.Path));
        // Save leaves no .tmp file next to the settings.
        Assert.False(File.Exists(ini.Path + ".tmp"));
    }

    // ---------------------------------------------------------------- cheats

    [Fact]
    public void CheatParseTurnsCodesIntoPatchLinesAndNamesBadLines()
    {
        var errors = new List<string>();
        // Comments starting with // or #, and blank lines, are skipped but still counted, so each
        // error names the 1-based line of the input.
        var patches = Cheats.Parse("// x\r\n\r\npatch= 1, EE ,00100000,word,1\n0012ABCD 12345678\n1012ABCD 12345678\n2012ABCD 12345678\n" +
                                   "3012ABCD 00000001\n12ABCD 00000001\nhola\n#y", errors);
        // Spaces inside a pnach line are dropped. A raw code's first digit picks the write size
        // and the remaining digits, after a 0, are the address. Type 0 gives a byte write with the
        // value cut to 00000078, type 1 a short with 00005678, and type 2 a word with the whole
        // 12345678, each at 0012ABCD.
        Assert.Equal(new[] { "1,EE,00100000,word,1", "1,EE,0012ABCD,byte,00000078", "1,EE,0012ABCD,short,00005678", "1,EE,0012ABCD,word,12345678" }, patches);
        // A type 3 code, a six-digit address and plain text are each reported, and parsing carries
        // on past them.
        Assert.Equal(new[] { "linea 7: tipo de codigo 3 no admitido (solo 0, 1 y 2: escrituras de datos)",
                             "linea 8: no es un parche pnach ni un codigo crudo de 8+8 cifras",
                             "linea 9: no es un parche pnach ni un codigo crudo de 8+8 cifras" }, errors);
    }

    [Fact]
    public void CheatLibraryLoadsSavesAndWritesOnlyEnabledCheatsWithCodes()
    {
        // The library has an enabled=1 before any section, the name A twice, and a cheat B whose
        // line reads enabled = 1 with spaces.
        string d = T.Dir(), path = T.Write(Path.Combine(d, "cheats.pnach"),
            "enabled=1\n[A]\nenabled=1\npatch=1,EE,1,word,1\n[B]\nenabled = 1\npatch=1,EE,2,word,2\n[A]\nenabled=1\n");
        var list = Cheats.Load(path);
        // Duplicate names stay separate entries, and B, written with spaces around =, reads as
        // disabled.
        Assert.Equal(new[] { "A", "B", "A" }, list.Select(c => c.Name));
        Assert.Equal(new[] { true, false, true }, list.Select(c => c.Enabled));
        Cheats.Save(path, list);
        // Save then Load keeps each cheat's codes, including the second A, which has none.
        Assert.Equal(new[] { 1, 1, 0 }, Cheats.Load(path).Select(c => c.Patches.Count));
        // WriteMod returns how many cheats it exported. Only the first A is both enabled and has
        // codes, so the count is 1, and that cheat is preceded by a // line with its name.
        Assert.Equal(1, Cheats.WriteMod(d, list));
        Assert.Contains("// A\npatch=1,EE,1,word,1", File.ReadAllText(Path.Combine(d, "cheats", "patch.pnach")).Replace("\r", ""));
        // With nothing to export it returns 0 and writes enabled = false into the cheats mod's
        // mod.toml.
        Assert.Equal(0, Cheats.WriteMod(d, new List<Cheat>()));
        Assert.Contains("enabled  = false", File.ReadAllText(Path.Combine(d, "cheats", "mod.toml")));
        // A missing library loads as an empty list.
        Assert.Empty(Cheats.Load(Path.Combine(d, "none.pnach")));
    }

    // ---------------------------------------------------------------- bindings

    [Fact]
    public void KeyNamesInvertTheKeyCodesAndPadNamesCoverEveryChoice()
    {
        // Every key that ToSdl maps to a nonzero code must have a real name rather than the 'tecla
        // N' fallback.
        foreach (Keys k in Enum.GetValues(typeof(Keys)))
        {
            int code = Bind.ToSdl(k);
            if (code != 0) Assert.DoesNotContain("tecla", Bind.KeyName(code));
        }
        Assert.Equal("0", Bind.KeyName(Bind.ToSdl(Keys.D0)));
        Assert.Equal("Num 0", Bind.KeyName(Bind.ToSdl(Keys.NumPad0)));
        Assert.Equal("Shift der.", Bind.KeyName(Bind.ToSdl(Keys.RShiftKey)));
        // The generic ShiftKey maps to 0 while the right-hand variant has its own name, and an
        // unnamed code such as 50 falls back to 'tecla 50'.
        Assert.Equal(0, Bind.ToSdl(Keys.ShiftKey));
        Assert.Equal("tecla 50", Bind.KeyName(50));
        // Pad names come from 26 choices, and a code outside them, like 264, shows as 'codigo
        // 264'.
        Assert.Equal(26, Bind.PadChoices().Count);
        Assert.Equal("Back / Select", Bind.PadName(5));
        Assert.Equal("Stick izq. Y arriba", Bind.PadName(258));
        Assert.Equal("Gatillo izq. (LT / L2)", Bind.PadName(265));
        Assert.Equal("codigo 264", Bind.PadName(264));
        // DefaultPads and DefaultKeys each have one row per entry of Actions.
        Assert.Equal(Bind.Actions.Length, Bind.DefaultPads.GetLength(0));
        Assert.Equal(Bind.Actions.Length, Bind.DefaultKeys.GetLength(0));
    }
}
