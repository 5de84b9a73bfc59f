/*
 * The launcher's settings window. The constructor finds the runtime and game folders, loads the
 * settings ini and the cheats file, and builds four tabs from them. Key and pad bindings live in
 * the keys and pads arrays: each cell writes its edit back into them, and ShowBindings repaints
 * every cell from them. Save writes the ini, the cheats file, the mod switches and the cheats mod.
 * Play saves, calls Builder.Init and EnsureReady, then starts the game and closes; RoundTrip and
 * Preview reuse the same window for checks and screenshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// La ventana del launcher: graficos, controles, mods y cheats, guardados en los archivos de la
/// carpeta del juego, y el boton que compila si hace falta y arranca el juego.
/// </summary>
class ConfigForm : Form
{
    /// <summary>--compilar: the Jugar button forces a full build.</summary>
    public static bool ForceBuild;

    /// <summary>
    /// root is the folder passed in. runtime is root/VulkanRuntime/runtime when that exists, else
    /// root/runtime, and game is runtime's parent, which holds cheats.pnach and mods.
    /// </summary>
    readonly string root, runtime, game;
    readonly Ini ini;
    readonly List<Cheat> cheats;
    /// <summary>
    /// Indexed [action, slot], where slot 0 is the primary binding and slot 1 the secondary. These
    /// arrays, not the controls, are what Save writes.
    /// </summary>
    readonly int[,] keys = new int[Bind.Actions.Length, 2], pads = new int[Bind.Actions.Length, 2];
    readonly Button[,] keyCells = new Button[Bind.Actions.Length, 2];
    readonly ComboBox[,] padCells = new ComboBox[Bind.Actions.Length, 2];
    /// <summary>
    /// modFiles[i] is the mod.toml behind mods.Items[i]; Save pairs them by index, so both lists
    /// are filled together in one loop.
    /// </summary>
    readonly List<string> modFiles = new List<string>();
    readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
    readonly CheckBox fullscreen = new CheckBox { Text = "Pantalla completa", AutoSize = true, Location = new Point(16, 16) };
    readonly CheckBox vsync = new CheckBox { Text = "Sincronización vertical (VSync)", AutoSize = true, Location = new Point(16, 44) };
    readonly NumericUpDown fov = new NumericUpDown { DecimalPlaces = 2, Increment = 0.05m, Minimum = 0.1m, Maximum = 10m, Location = new Point(280, 80) };
    readonly CheckedListBox mods = new CheckedListBox { CheckOnClick = true, Dock = DockStyle.Fill };
    readonly CheckedListBox cheatList = new CheckedListBox { CheckOnClick = true, Location = new Point(8, 8), Size = new Size(300, 380) };
    readonly TextBox cheatName = new TextBox { Location = new Point(320, 28), Width = 360 };
    readonly TextBox cheatCodes = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Location = new Point(320, 76), Size = new Size(360, 270) };

    public ConfigForm(string root)
    {
        this.root = root;
        // Found as Builder.Init finds them, without calling it: the test modes run before Init.
        runtime = Path.Combine(root, "VulkanRuntime", "runtime");
        if (!Directory.Exists(runtime)) runtime = Path.Combine(root, "runtime");
        // With the VulkanRuntime layout, game becomes root/VulkanRuntime; with the fallback it is
        // root itself.
        game = Path.GetDirectoryName(runtime);
        ini = new Ini(Path.Combine(runtime, "ac4_settings.ini"));
        cheats = Cheats.Load(Path.Combine(game, "cheats.pnach"));

        Text = "Ace Combat 04 - Configuración";
        ClientSize = new Size(720, 520);
        StartPosition = FormStartPosition.CenterScreen;

        var video = Tab("Gráficos");
        // A key missing from the ini defaults to 1, so fullscreen and vsync start switched on.
        fullscreen.Checked = ini.GetInt("video", "fullscreen", 1) != 0;
        vsync.Checked = ini.GetInt("video", "vsync", 1) != 0;
        // NumericUpDown refuses a value outside its range, so a stray value is brought inside it.
        fov.Value = Math.Min(fov.Maximum, Math.Max(fov.Minimum, (decimal)ini.GetFloat("video", "fov", 1f)));
        video.Controls.AddRange(new Control[] { fullscreen, vsync, fov,
            new Label { Text = "Campo de visión (1,00 es el del juego):", AutoSize = true, Location = new Point(16, 82) } });

        BuildControls(Tab("Controles"));

        var modPage = Tab("Mods");
        string modsDir = Path.Combine(game, "mods");
        if (Directory.Exists(modsDir))
            foreach (string dir in Directory.GetDirectories(modsDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                // Folders are visited in case-insensitive name order, and only those that contain
                // a mod.toml get a row.
                string toml = Path.Combine(dir, "mod.toml");
                // The cheats mod follows the cheats tab: Cheats.WriteMod switches it on saving.
                if (!File.Exists(toml) || Path.GetFileName(dir) == "cheats") continue;
                modFiles.Add(toml);
                // The row shows the toml's name, falling back to the folder name. It is checked
                // only when enabled reads exactly true after its quotes are trimmed, so a missing
                // key leaves the mod unchecked.
                mods.Items.Add(TomlValue(toml, "name") ?? Path.GetFileName(dir), TomlValue(toml, "enabled") == "true");
            }
        modPage.Controls.Add(mods);

        BuildCheats(Tab("Munición y dinero"));

        var save = new Button { Text = "Guardar", Size = new Size(110, 30) };
        var play = new Button { Text = "Jugar", Size = new Size(110, 30) };
        var saved = new Label { AutoSize = true, Margin = new Padding(3, 9, 12, 3) };
        save.Click += delegate { Save(); saved.Text = "Guardado."; };
        play.Click += delegate { Play(); };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        bar.Controls.AddRange(new Control[] { play, save, saved });
        Controls.Add(tabs);
        Controls.Add(bar);
    }

    TabPage Tab(string name)
    {
        var t = new TabPage(name);
        tabs.TabPages.Add(t);
        return t;
    }

    /// <summary>A key's value in a mod.toml, without quotes; null when the key is missing.</summary>
    static string TomlValue(string toml, string key)
    {
        foreach (string line in File.ReadAllLines(toml))
        {
            int eq = line.IndexOf('=');
            // eq > 0 skips lines with no '=' or a leading '='. Only the first '=' splits the line,
            // and the first matching line in any section wins: name = "Big Guns" gives Big Guns.
            if (eq > 0 && line.Substring(0, eq).Trim() == key) return line.Substring(eq + 1).Trim().Trim('"');
        }
        return null;
    }

    /// <summary>The ini key of an action's primary (slot 0) or secondary (slot 1) binding.</summary>
    static string BindKey(int action, int slot) { return Bind.Actions[action] + (slot == 0 ? "" : "_2"); }

    void BuildControls(TabPage page)
    {
        for (int i = 0; i < Bind.Actions.Length; i++)
            for (int j = 0; j < 2; j++)
            {
                // Keys missing from the ini take the defaults from Bind's tables for the same
                // action and slot.
                keys[i, j] = ini.GetInt("keyboard", BindKey(i, j), Bind.DefaultKeys[i, j]);
                pads[i, j] = ini.GetInt("gamepad", BindKey(i, j), Bind.DefaultPads[i, j]);
            }
        var rows = new Panel { AutoScroll = true, Location = new Point(0, 28), Size = new Size(706, 380) };
        page.Controls.Add(rows);
        string[] heads = { "Acción", "Tecla", "Tecla 2", "Mando", "Mando 2" };
        int[] xs = { 8, 160, 262, 364, 516 };
        var choices = Bind.PadChoices().Select(kv => kv.Key).ToList();
        for (int h = 0; h < heads.Length; h++) page.Controls.Add(new Label { Text = heads[h], AutoSize = true, Location = new Point(xs[h], 8) });
        for (int i = 0; i < Bind.Actions.Length; i++)
        {
            // Rows are 30 pixels apart inside the scrolling panel. Row 3, for example, sits at y =
            // 94, and its label is 5 pixels lower so it lines up with the button text.
            int y = 4 + 30 * i;
            rows.Controls.Add(new Label { Text = Bind.ActionNames[i], AutoSize = true, Location = new Point(xs[0], y + 5) });
            for (int j = 0; j < 2; j++)
            {
                // Per-iteration copies. The handlers below would otherwise capture the shared loop
                // variables and all see their final values.
                int action = i, slot = j;
                var key = keyCells[i, j] = new Button { Location = new Point(xs[1 + j], y), Size = new Size(100, 26) };
                key.Click += delegate
                {
                    using (var k = new KeyCapture(Bind.ActionNames[action]))
                    {
                        k.ShowDialog(this);
                        // -1 keeps the key; 0 clears it.
                        if (k.Result >= 0) { keys[action, slot] = k.Result; ShowBindings(); }
                    }
                };
                var pad = padCells[i, j] = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(xs[3 + j], y + 1), Width = 145 };
                // A code from the file that is not among the choices is offered too, so it is kept.
                foreach (int code in choices.Contains(pads[i, j]) ? choices : choices.Concat(new[] { pads[i, j] }))
                    pad.Items.Add(new PadItem { Code = code });
                // This handler also runs when ShowBindings sets SelectedItem, which writes back
                // the same code.
                pad.SelectedIndexChanged += delegate { pads[action, slot] = ((PadItem)pad.SelectedItem).Code; };
                rows.Controls.Add(key);
                rows.Controls.Add(pad);
            }
        }
        var defaults = new Button { Text = "Restaurar valores por defecto", Location = new Point(8, 416), Size = new Size(230, 28) };
        defaults.Click += delegate
        {
            // Array.Copy walks both 2D arrays in row-major order. keys.Length counts actions × 2
            // elements, so the whole table is replaced by the defaults.
            Array.Copy(Bind.DefaultKeys, keys, keys.Length);
            Array.Copy(Bind.DefaultPads, pads, pads.Length);
            ShowBindings();
        };
        page.Controls.Add(defaults);
        // Runs after every cell exists, setting the first key texts and pad selections.
        ShowBindings();
    }

    /// <summary>A pad code in a pad cell, shown by its Bind.PadName.</summary>
    class PadItem
    {
        public int Code;
        public override string ToString() { return Bind.PadName(Code); }
    }

    void ShowBindings()
    {
        for (int i = 0; i < Bind.Actions.Length; i++)
            for (int j = 0; j < 2; j++)
            {
                keyCells[i, j].Text = Bind.KeyName(keys[i, j]);
                // First needs an item whose code matches. Each list holds the choices plus the
                // code loaded from the ini when that code is not among them.
                padCells[i, j].SelectedItem = padCells[i, j].Items.Cast<PadItem>().First(p => p.Code == pads[i, j]);
            }
    }

    void BuildCheats(TabPage page)
    {
        foreach (var c in cheats) cheatList.Items.Add(c.Name, c.Enabled);
        // ItemCheck fires before the check state changes, so NewValue is read. e.Index matches
        // cheats because items are added and removed in both lists at the same index.
        cheatList.ItemCheck += (s, e) => cheats[e.Index].Enabled = e.NewValue == CheckState.Checked;
        var add = new Button { Text = "Añadir", Location = new Point(580, 356), Size = new Size(100, 28) };
        var remove = new Button { Text = "Quitar", Location = new Point(8, 394), Size = new Size(100, 28) };
        add.Click += delegate { AddCheat(); };
        remove.Click += delegate
        {
            int i = cheatList.SelectedIndex;
            if (i < 0) return;
            // Removes the cheat from both lists at the same index, keeping them in step for the
            // ItemCheck handler.
            cheats.RemoveAt(i);
            cheatList.Items.RemoveAt(i);
        };
        page.Controls.AddRange(new Control[] { cheatList, cheatName, cheatCodes, add, remove,
            new Label { Text = "Nombre:", AutoSize = true, Location = new Point(320, 8) },
            new Label { Text = "Códigos (crudos de 8+8 cifras o líneas patch=):", AutoSize = true, Location = new Point(320, 56) } });
    }

    void AddCheat()
    {
        string name = cheatName.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "Escribe un nombre para el cheat.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var errors = new List<string>();
        // Parse puts each problem into errors. Any error rejects the whole cheat and keeps the
        // typed text so it can be corrected.
        var patches = Cheats.Parse(cheatCodes.Text, errors);
        if (errors.Count > 0)
        {
            MessageBox.Show(this, string.Join("\n", errors.ToArray()), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        cheats.Add(new Cheat { Name = name, Enabled = true, Patches = patches });
        cheatList.Items.Add(name, true);
        // The fields are cleared only after the cheat has been added.
        cheatName.Text = cheatCodes.Text = "";
    }

    /// <summary>Guardar: the settings ini, the cheats library, the cheats mod and the mod switches.</summary>
    void Save()
    {
        ini.SetInt("video", "fullscreen", fullscreen.Checked ? 1 : 0);
        ini.SetInt("video", "vsync", vsync.Checked ? 1 : 0);
        ini.SetFloat("video", "fov", (float)fov.Value);
        for (int i = 0; i < Bind.Actions.Length; i++)
            for (int j = 0; j < 2; j++)
            {
                ini.SetInt("keyboard", BindKey(i, j), keys[i, j]);
                ini.SetInt("gamepad", BindKey(i, j), pads[i, j]);
            }
        // Created before ini.Save so the ini can still be written when the runtime folder does not
        // exist yet.
        Directory.CreateDirectory(runtime);
        ini.Save();
        Cheats.Save(Path.Combine(game, "cheats.pnach"), cheats);
        // The item at index i switches the mod.toml at modFiles[i] on or off.
        for (int i = 0; i < modFiles.Count; i++) Files.SetModEnabled(modFiles[i], mods.GetItemChecked(i));
        // Written after the cheats library, from the same in-memory list, so the cheats mod
        // matches the tab.
        Cheats.WriteMod(Path.Combine(game, "mods"), cheats);
    }

    /// <summary>Jugar: saves, builds when a build is due, then starts the game and closes.</summary>
    void Play()
    {
        // Saving first means the build and the game read the settings now on screen.
        Save();
        // Init is called here and not in the constructor, because the test modes build this window
        // without it.
        Builder.Init(root);
        // When EnsureReady returns false, Play stops and the window stays open.
        if (!Builder.EnsureReady(ForceBuild, true)) return;
        if (!File.Exists(Builder.GameExe))
        {
            MessageBox.Show(this, "No se encontró el juego:\n" + Builder.GameExe, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The same arguments as BuildJob's hidden runs of the game.
        Process.Start(new ProcessStartInfo(Builder.GameExe, "--data \"" + Builder.Runtime + "\" --disc \"" + Builder.IsoFile + "\"")
            { WorkingDirectory = Builder.Runtime, UseShellExecute = false });
        // Closes only after the game process has been started.
        Close();
    }

    /// <summary>Every setting the window holds, as text, so two loads can be compared.</summary>
    string Values()
    {
        // One line for video settings, one for every key code and one for every pad code, both in
        // row-major order, then one line per mod and per cheat.
        var sb = new StringBuilder();
        sb.AppendLine(fullscreen.Checked + " " + vsync.Checked + " " + fov.Value);
        foreach (int k in keys) sb.Append(k).Append(' ');
        sb.AppendLine();
        foreach (int p in pads) sb.Append(p).Append(' ');
        sb.AppendLine();
        for (int i = 0; i < mods.Items.Count; i++) sb.AppendLine(mods.Items[i] + " " + mods.GetItemChecked(i));
        // Patches are joined with spaces, so a cheat whose codes change also changes the text.
        foreach (var c in cheats) sb.AppendLine(c.Name + " " + c.Enabled + " " + string.Join(" ", c.Patches.ToArray()));
        return sb.ToString();
    }

    /// <summary>--roundtrip: true when every setting comes back unchanged after a save and a fresh load.</summary>
    public bool RoundTrip()
    {
        // Taken before Save, so any value that Save or the fresh load alters shows up as a
        // difference.
        string before = Values();
        Save();
        // The second window re-reads the files that Save just wrote, and it is disposed once the
        // comparison is done.
        using (var again = new ConfigForm(root)) return again.Values() == before;
    }

    /// <summary>--config-preview: one picture per tab.</summary>
    public void Preview(string dir)
    {
        Directory.CreateDirectory(dir);
        Show();
        // Each tab is selected before its snapshot, and the file is named by its index and title,
        // for example 0-Gráficos.png.
        for (int i = 0; i < tabs.TabCount; i++)
        {
            tabs.SelectedIndex = i;
            BuildForm.Snap(this, Path.Combine(dir, i + "-" + tabs.TabPages[i].Text + ".png"));
        }
    }
}
