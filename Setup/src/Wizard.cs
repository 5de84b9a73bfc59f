/*
 * Runs a borderless six-page setup wizard: start, game disc, folder, review, progress and done.
 * Each page's controls sit in one list of `pages`, and GoTo shows that list, runs the page's check
 * (CheckIso, CheckDir or CheckDeps) and sets up the bottom buttons; Next moves forward, checking
 * the folder on page 2 and starting Install on page 3. Install runs an InstallJob on a worker
 * task, whose Progress callback posts to the UI thread to raise `target` and set phase and detail,
 * while a 16 ms timer eases `shown` towards `target` and repaints the progress band. OnPaint draws
 * the background, headings, step rail, progress bar and a painted title bar, and the mouse
 * handlers give it dragging, minimise and close. Every string goes through T, so SetLanguage
 * re-applies all texts, and Preview saves a picture of each page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// Installer wizard for the recompiled Ace Combat 04 PC port.
// We point at the user's ISO/dump (verified, never bundled); the bundled
// compilation toolchain is installed when missing so the game can be built
// for the machine's CPU and GPU.
internal class Wizard : Form
{
    /// <summary>
    /// Window palette: Ink for main text, Muted for secondary text, Ok and Bad for the result
    /// lines; Accent, Accent2 and Field are internal, so other types in the assembly can match the
    /// look.
    /// </summary>
    static readonly Color Ink = Color.FromArgb(236, 242, 250);
    static readonly Color Muted = Color.FromArgb(150, 165, 185);
    internal static readonly Color Accent = Color.FromArgb(76, 182, 255);
    internal static readonly Color Accent2 = Color.FromArgb(132, 232, 255);
    static readonly Color Ok = Color.FromArgb(120, 220, 150);
    static readonly Color Bad = Color.FromArgb(255, 140, 110);
    internal static readonly Color Field = Color.FromArgb(22, 30, 44);

    readonly float scale;
    readonly Image bg;
    /// <summary>
    /// Fonts are given in points, which already grow with the screen's DPI, so unlike positions and
    /// sizes they are not passed through Px.
    /// </summary>
    readonly Font fLabel, fTitle, fLead, fBody, fSmall, fPct, fMono, fButton, fStep, fPhase;
    /// <summary>
    /// Index of the page on screen, 0 to 5; it indexes both `pages` and Steps.
    /// </summary>
    int page;
    /// <summary>
    /// One list per page. Every control made by AddText, AddField, Small or Check goes into exactly
    /// one list, and GoTo toggles Visible list by list. The bottom buttons from MakeButton belong
    /// to no list and are shown or hidden by GoTo itself.
    /// </summary>
    readonly List<Control>[] pages = new List<Control>[6];
    /// <summary>
    /// Hit areas of the painted minimise and close buttons at the top right, each 46×36 at 96 dpi.
    /// </summary>
    Rectangle rClose, rMin;
    bool hoverClose, hoverMin;
    /// <summary>
    /// Point where the left button was last pressed; OnMouseMove moves the window by the cursor's
    /// offset from it.
    /// </summary>
    Point drag;
    Button bBack, bNext, bCancel, bEs, bEn, bIso, bIsoDir, bDir;
    readonly List<Button> bCredits = new List<Button>();
    readonly TextBox tbIso = new TextBox(), tbDir = new TextBox();
    Label isoHelp, isoState, dirHelp, dirState, depList, langLabel;
    DarkCheckBox ckTools, ckPlay;
    /// <summary>
    /// isoOk is the path that passed validation, or null. isoChecked is the last text validated, so
    /// CheckIso does not validate the same text twice. isoError is the message shown when
    /// validation failed.
    /// </summary>
    string isoOk, isoChecked, isoError;
    /// <summary>
    /// installing is true only while the job runs, installed only after it succeeds, and failed
    /// after an error or a cancel; GoTo, OnPaint and OnFormClosing decide from these.
    /// </summary>
    bool installing, installed, failed;
    /// <summary>
    /// shown is the progress fraction on screen and target the highest fraction the job has
    /// reported; the timer moves shown towards target.
    /// </summary>
    double shown, target;
    /// <summary>
    /// phase and detail are the two text lines beside the bar, filled from the job's Progress
    /// callback; error is painted in place of the lead text when the install failed.
    /// </summary>
    string phase = "", detail = "", error;
    InstallJob job;
    CancellationTokenSource cts;
    /// <summary>
    /// A Windows Forms timer ticks on the UI thread, so its handler can read and write these fields
    /// without locks; the full name avoids a clash with the Timer type in System.Threading.
    /// </summary>
    readonly System.Windows.Forms.Timer anim = new System.Windows.Forms.Timer();
    /// <summary>
    /// Restarted when an install starts; it drives the elapsed time, the remaining-time estimate
    /// and the phase of the moving shine.
    /// </summary>
    readonly Stopwatch clock = new Stopwatch();
    TaskbarProgress taskbar;

    /// <summary>
    /// Converts a 96-dpi length to device pixels. At scale 1.25, Px(58) is 72.5, and Math.Round's
    /// default rounding to even gives 72.
    /// </summary>
    int Px(float v) { return (int)Math.Round(v * scale); }

    /// <summary>
    /// Every UI string is passed in both languages, and L.T picks the one for the current language.
    /// </summary>
    static string T(string es, string en) { return L.T(es, en); }

    /// <summary>
    /// Rail labels, one per page and in page order; Preview also puts them in its file names.
    /// </summary>
    string[] Steps
    {
        get
        {
            return L.En
                ? new[] { "Start", "Your game", "Folder", "Review", "Installing", "Done" }
                : new[] { "Inicio", "Tu juego", "Carpeta", "Revisar", "Instalando", "Listo" };
        }
    }

    public Wizard()
    {
        // Every size below goes through Px, so scale sizes the 96-dpi layout to the screen; at 144
        // dpi scale is 1.5 and Px(960) gives 1440.
        using (var g = CreateGraphics()) scale = g.DpiX / 96f;
        // With no border there is no system title bar, so dragging, minimise and close are handled
        // by OnPaint and the mouse overrides.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(Px(960), Px(600));
        BackColor = Color.FromArgb(8, 12, 20);
        // Double buffering keeps the 16 ms repaints on the progress page from flickering.
        DoubleBuffered = true;
        // If the icon cannot be read, the window keeps the default one.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        try
        {
            // The background comes from an embedded resource; if it is missing or unreadable, bg
            // stays null and OnPaint leaves it out.
            var stm = GetType().Assembly.GetManifestResourceStream("AC4.Background.jpg");
            if (stm != null) bg = Image.FromStream(stm);
        }
        catch { }
        fLabel = new Font("Segoe UI Semibold", 9f);
        fTitle = new Font("Segoe UI Semibold", 24f);
        fLead = new Font("Segoe UI", 11f);
        fBody = new Font("Segoe UI", 9.75f);
        fSmall = new Font("Segoe UI", 9f);
        fPct = new Font("Segoe UI Light", 34f);
        fMono = new Font("Consolas", 8.5f);
        fButton = new Font("Segoe UI Semibold", 9.5f);
        fStep = new Font("Segoe UI Semibold", 8.5f);
        fPhase = new Font("Segoe UI Semibold", 11.5f);
        // Both areas are worked out once from the client size set above, which nothing changes
        // afterwards, since a borderless form cannot be resized by the user.
        rClose = new Rectangle(ClientSize.Width - Px(46), 0, Px(46), Px(36));
        rMin = new Rectangle(ClientSize.Width - Px(92), 0, Px(46), Px(36));

        // The lists must exist before BuildPages adds controls to them.
        for (int i = 0; i < pages.Length; i++) pages[i] = new List<Control>();

        // The bottom buttons start with no text; ApplyTexts and GoTo fill it in. MakeButton puts
        // them in the form's Controls but in no page list.
        bCancel = MakeButton("", false);
        bNext = MakeButton("", true);
        bBack = MakeButton("", false);
        bCancel.Click += delegate { Close(); };
        bNext.Click += delegate { Next(); };
        // Back does nothing during an install, even if it is clicked.
        bBack.Click += delegate { if (page > 0 && !installing) GoTo(page - 1); };
        // Enter presses Next on every page.
        AcceptButton = bNext;
        BuildPages();

        // 16 ms gives about 60 ticks a second.
        anim.Interval = 16;
        anim.Tick += delegate
        {
            // Each tick closes 12% of the remaining gap. From 0 towards 0.5, shown goes 0.06, then
            // 0.1128, and so on. The snap makes it land exactly on the target, so a finished job
            // reads 100%.
            shown += (target - shown) * 0.12;
            if (Math.Abs(target - shown) < 0.0005) shown = target;
            if (taskbar != null && installing) taskbar.Set(Handle, shown);
            // Only the progress band is repainted, from Px(300) down to Px(70) above the bottom
            // edge, so the rail and buttons are left alone.
            if (page == 4)
                Invalidate(new Rectangle(0, Px(300), ClientSize.Width, ClientSize.Height - Px(370)));
        };
        // The taskbar helper and the animation start once the window is on screen, when it has a
        // handle to report progress against. Without a Windows taskbar the helper cannot be made
        // and taskbar stays null. The buttons are laid out again here: before the window shows,
        // every Visible reads false.
        Shown += delegate { LayoutButtons(); try { taskbar = new TaskbarProgress(); } catch { } anim.Start(); };
        // The first page's visibility and button texts are set before the window is shown.
        GoTo(0);
    }

    /// <summary>
    /// A primary button is filled with the accent colour and has no border; a secondary one is dark
    /// and bordered. Both go straight into the form's Controls.
    /// </summary>
    Button MakeButton(string text, bool primary)
    {
        var b = new Button
        {
            Text = text, Font = fButton, FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand, UseVisualStyleBackColor = false
        };
        b.FlatAppearance.BorderSize = primary ? 0 : 1;
        b.FlatAppearance.BorderColor = Color.FromArgb(70, 90, 115);
        b.FlatAppearance.MouseOverBackColor = primary ? Accent2 : Color.FromArgb(30, 41, 59);
        b.BackColor = primary ? Accent : Field;
        b.ForeColor = primary ? Color.FromArgb(6, 16, 28) : Ink;
        b.Height = Px(36);
        Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Sizes all three buttons to their text, at least 110 wide at 96 dpi, then places the visible
    /// ones from the right margin leftwards, 10 apart. At scale 1 with 110-wide buttons in a 960
    /// window, Next starts at 810, Back at 690 and Cancel at 570; hiding Back moves Cancel up to
    /// 690.
    /// </summary>
    void LayoutButtons()
    {
        Button[] order = { bNext, bBack, bCancel };
        foreach (var b in order)
            b.Width = Math.Max(Px(110), TextRenderer.MeasureText(b.Text, fButton).Width + Px(36));
        int y = ClientSize.Height - Px(58);
        int x = ClientSize.Width - Px(40);
        foreach (var b in order)
        {
            if (!b.Visible) continue;
            x -= b.Width;
            b.Location = new Point(x, y);
            x -= Px(10);
        }
    }

    Label AddText(int p, Font f, Color c, int x, int y, int w)
    {
        // MaximumSize with height 0 makes the auto-sized label wrap at w and grow downwards as far
        // as the text needs. Mono wraps an auto-sized label only at its minimum width, hence the
        // same width there.
        var l = new Label { Font = f, ForeColor = c, BackColor = Color.Transparent,
            AutoSize = true, MaximumSize = new Size(w, 0), MinimumSize = new Size(w, 0), Location = new Point(x, y) };
        // Each label belongs both to the form and to its page list, so GoTo can hide it with its
        // page.
        Controls.Add(l); pages[p].Add(l);
        return l;
    }

    /// <summary>
    /// Takes a TextBox the caller already holds (tbIso or tbDir), so the fields keep their
    /// reference and only the styling and placement happen here.
    /// </summary>
    void AddField(int p, TextBox t, int x, int y, int w)
    {
        t.Location = new Point(x, y); t.Width = w; t.Font = fBody;
        t.BackColor = Field; t.ForeColor = Ink; t.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(t); pages[p].Add(t);
    }

    /// <summary>
    /// Secondary-style button, 28 high, placed on page p; its text is set by the caller or by
    /// ApplyTexts.
    /// </summary>
    Button Small(int p, int x, int y, int w)
    {
        var b = new Button
        {
            Font = fButton, FlatStyle = FlatStyle.Flat, BackColor = Field, ForeColor = Ink,
            Cursor = Cursors.Hand, UseVisualStyleBackColor = false,
            Location = new Point(x, y), Size = new Size(w, Px(28))
        };
        b.FlatAppearance.BorderColor = Color.FromArgb(70, 90, 115);
        b.FlatAppearance.MouseOverBackColor = Color.FromArgb(30, 41, 59);
        Controls.Add(b); pages[p].Add(b);
        return b;
    }

    /// <summary>
    /// Auto-sized checkbox whose MaximumSize wraps its text at width w.
    /// </summary>
    DarkCheckBox Check(int p, int x, int y, int w)
    {
        var c = new DarkCheckBox
        {
            Font = fBody, ForeColor = Ink, BackColor = Color.Transparent,
            AutoSize = true, MaximumSize = new Size(w, 0), Location = new Point(x, y)
        };
        Controls.Add(c); pages[p].Add(c);
        return c;
    }

    void BuildPages()
    {
        // Positions are at 96 dpi; the tops of the disc and folder fields are only first guesses,
        // since Flow moves them below the wrapped help text.
        int x = Px(56), w = Px(500);

        langLabel = AddText(0, fBody, Muted, x, Px(392), w);
        bEs = Small(0, x, Px(416), Px(120));
        bEn = Small(0, x + Px(130), Px(416), Px(120));
        bEs.Text = "Español"; bEs.Click += delegate { SetLanguage(false); };
        bEn.Text = "English"; bEn.Click += delegate { SetLanguage(true); };

        isoHelp = AddText(1, fBody, Muted, x, Px(196), w);
        AddField(1, tbIso, x, Px(262), w - Px(220));
        bIso = Small(1, x + w - Px(210), Px(261), Px(100));
        // Picking a file puts its path in the box and validates it at once; cancelling the dialog
        // changes nothing.
        bIso.Click += delegate
        {
            using (var o = new OpenFileDialog
            {
                Title = T("ISO de Ace Combat 04 (EE. UU., SLUS-20152)", "Ace Combat 04 ISO (USA, SLUS-20152)"),
                Filter = T("Imagen ISO", "ISO image") + " (*.iso)|*.iso"
            })
            {
                if (o.ShowDialog(this) == DialogResult.OK)
                {
                    tbIso.Text = o.FileName;
                    CheckIso();
                }
            }
        };
        bIsoDir = Small(1, x + w - Px(100), Px(261), Px(100));
        bIsoDir.Click += delegate
        {
            using (var d = new FolderBrowserDialog
            {
                // The disc's folder is plain PS2 file names (SYSTEM.CNF,
                // SLUS_201.52...): say so, or nobody would know which of the
                // folders on their disk is this one.
                Description = T("Carpeta con los archivos del disco de Ace Combat 04 (SYSTEM.CNF, SLUS_201.52...)",
                                "Folder with the Ace Combat 04 disc files (SYSTEM.CNF, SLUS_201.52...)"),
                ShowNewFolderButton = false
            })
            {
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    tbIso.Text = d.SelectedPath;
                    CheckIso();
                }
            }
        };
        // Typed paths are validated when focus leaves the box; CheckIso skips the work if the text
        // is unchanged.
        tbIso.Leave += delegate { CheckIso(); };
        isoState = AddText(1, fBody, Muted, x, Px(302), w);

        dirHelp = AddText(2, fBody, Muted, x, Px(196), w);
        AddField(2, tbDir, x, Px(262), w - Px(110));
        tbDir.Text = @"C:\Juegos\Ace Combat 04";
        // The folder is rechecked on every keystroke, which is why CheckDir swallows every
        // exception.
        tbDir.TextChanged += delegate { CheckDir(); };
        bDir = Small(2, x + w - Px(100), Px(261), Px(100));
        bDir.Click += delegate
        {
            using (var d = new FolderBrowserDialog
            {
                Description = T("Carpeta para Ace Combat 04", "Folder for Ace Combat 04"),
                ShowNewFolderButton = true
            })
            {
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    string chosen = d.SelectedPath;
                    // If the picked folder already holds other files and is not an earlier
                    // install, a fixed subfolder name is appended. Picking a non-empty D:\Games
                    // yields D:\Games plus that subfolder, which DirUsable then accepts if it is
                    // new or empty.
                    if (!InstallJob.IsInstall(chosen)
                        && Directory.Exists(chosen)
                        && Directory.EnumerateFileSystemEntries(chosen).Any())
                        chosen = Path.Combine(chosen, "Ace Combat 04");
                    tbDir.Text = chosen;
                }
            }
        };
        dirState = AddText(2, fBody, Muted, x, Px(302), w);

        depList = AddText(3, fBody, Ink, x, Px(190), w);
        ckTools = Check(3, x, Px(408), w);
        // An empty Tag means the default tick has not been applied yet. CheckDeps sets it to "set"
        // on its first run, so a later untick by the user is kept.
        ckTools.Tag = "";
        // Ticking or unticking rebuilds the review list, but without the Vulkan prompt.
        ckTools.CheckedChanged += delegate { CheckDeps(false); };

        ckPlay = Check(5, x, Px(300), w);
        // Ticked by default; Finish reads it to decide whether to start the game.
        ckPlay.Checked = true;

        // One credits button on page 0 and one on page 5, at different heights; both are kept in
        // bCredits so ApplyTexts can relabel them.
        foreach (int p in new[] { 0, 5 })
        {
            var b = Small(p, x, p == 0 ? Px(340) : Px(392), Px(190));
            b.Click += delegate { ShowCredits(); };
            bCredits.Add(b);
        }
        // Runs last, because it writes to labels and buttons that must all exist by now.
        ApplyTexts();
    }

    /// <summary>
    /// Switches the global language and re-applies every text. GoTo(page) reruns the current page's
    /// check, so the messages it builds come out in the new language.
    /// </summary>
    void SetLanguage(bool english)
    {
        L.En = english;
        isoChecked = null;     // its verify message is part of the language too
        ApplyTexts();
        GoTo(page);
    }

    void ApplyTexts()
    {
        // The window text also serves as the caption of every message box.
        Text = T("Instalar ", "Install ") + "Ace Combat 04: Shattered Skies (Mobius01)";
        bCancel.Text = T("Cancelar", "Cancel");
        bBack.Text = T("‹  Atrás", "‹  Back");
        langLabel.Text = T("Idioma del instalador y del juego:", "Setup and game language:");
        // The active one is filled with the accent colour.
        foreach (Button b in new[] { bEs, bEn })
        {
            // True for bEn when English is on and for bEs otherwise.
            bool on = (b == bEn) == L.En;
            b.BackColor = on ? Accent : Field;
            b.ForeColor = on ? Color.FromArgb(6, 16, 28) : Ink;
            b.FlatAppearance.BorderSize = on ? 0 : 1;
        }
        isoHelp.Text = T("Ace Combat 04 necesita tu propia copia del juego: la ISO de la versión de EE. UU. (SLUS-20152). Elige el archivo .iso, o una carpeta con los archivos del disco (SYSTEM.CNF, SLUS_201.52...). El juego se juega desde ahí; el instalador no la copia ni la modifica.",
                         "Ace Combat 04 needs your own copy of the game: the ISO of the USA version (SLUS-20152). Choose the .iso file, or a folder with the disc's files (SYSTEM.CNF, SLUS_201.52...). The game plays from there; the setup neither copies nor changes it.");
        bIso.Text = T("ISO...", "ISO...");
        bIsoDir.Text = T("Carpeta...", "Folder...");
        bDir.Text = T("Elegir...", "Browse...");
        dirHelp.Text = T("Elige dónde instalar el juego. Si eliges la carpeta de una instalación anterior, se actualiza y se conservan tus partidas, ajustes y mods.",
                         "Choose where to install the game. If you choose the folder of a previous installation, it is updated and your saves, settings and mods are kept.");
        ckPlay.Text = T("Abrir el juego al terminar (la primera vez se compila antes para tu PC)",
                        "Open the game when finished (the first time it is built for your PC first)");
        foreach (var b in bCredits) b.Text = T("Créditos y licencias", "Credits and licenses");
        // The new texts can wrap to a different number of lines, so the fields below them are
        // moved afterwards.
        Flow();
    }

    void Flow()
    {
        FlowBelow(isoHelp, tbIso, new[] { bIso, bIsoDir }, isoState);
        FlowBelow(dirHelp, tbDir, new[] { bDir }, dirState);
    }

    // The field, its buttons and the state line follow the help text,
    // however many lines it wraps to.
    void FlowBelow(Label help, TextBox field, Button[] buttons, Label state)
    {
        int h = help.GetPreferredSize(new Size(help.MaximumSize.Width, 0)).Height;
        int y = help.Top + h + Px(16);
        field.Top = y;
        foreach (var b in buttons) b.Top = y - Px(1);
        state.Top = y + Math.Max(field.Height, buttons[0].Height) + Px(14);
    }

    /// <summary>
    /// Reads the credits document for the current language from the resources and flattens its
    /// markdown: a "## " heading becomes an upper-case line after a blank line, a "# " heading
    /// becomes an upper-case line, and all asterisks and backticks are dropped. "## Licenses" turns
    /// into a blank line and then LICENSES. A missing resource gives a null stream, which makes
    /// StreamReader throw, so the short fallback text is shown instead.
    /// </summary>
    static string CreditsText()
    {
        string name = L.En ? "CREDITS.md" : "CREDITOS.md";
        try
        {
            using (var stm = typeof(Wizard).Assembly.GetManifestResourceStream(name))
            using (var r = new StreamReader(stm, System.Text.Encoding.UTF8))
            {
                var txt = r.ReadToEnd().Replace("\r", "");
                IEnumerable<string> lines = txt.Split('\n').Select(l =>
                    l.StartsWith("## ") ? "\r\n" + l.Substring(3).ToUpperInvariant() :
                    l.StartsWith("# ") ? l.Substring(2).ToUpperInvariant() :
                    l.Replace("**", "").Replace("*", "").Replace("`", ""));
                // CRLF joins are needed because a multiline TextBox only breaks lines on them;
                // Trim removes the leading blank line when the text opens with a "##" heading.
                return string.Join("\r\n", lines.ToArray()).Trim();
            }
        }
        catch { return L.T("Créditos: ver CREDITOS.md en la carpeta del juego.", "Credits: see CREDITS.md in the game folder."); }
    }

    /// <summary>
    /// Shows the credits in a modal dialog: a read-only text box padded by a panel, above a bar
    /// that holds the close button. The dialog is disposed when it closes.
    /// </summary>
    void ShowCredits()
    {
        using (var f = new Form
        {
            Text = T("Créditos y licencias", "Credits and licenses"),
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(Px(620), Px(520)),
            MinimizeBox = false, MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            BackColor = Color.FromArgb(12, 17, 27), ShowInTaskbar = false,
            Icon = Icon
        })
        {
            var body = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill, Text = CreditsText(),
                Font = fBody, BackColor = Color.FromArgb(12, 17, 27), ForeColor = Ink,
                BorderStyle = BorderStyle.None
            };
            var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Px(18)), BackColor = f.BackColor };
            pad.Controls.Add(body);
            // MakeButton is reused for a matching look, but it adds the button to the wizard,
            // hence the Remove on the next line.
            var ok = MakeButton(T("Cerrar", "Close"), true); ok.Width = Px(110);
            Controls.Remove(ok);                      // moved into the form below
            ok.Click += delegate { f.Close(); };
            var bar = new FlowLayoutPanel
            { Dock = DockStyle.Bottom, Height = Px(58), FlowDirection = FlowDirection.RightToLeft,
              Padding = new Padding(Px(12)), BackColor = Color.FromArgb(9, 13, 21) };
            bar.Controls.Add(ok);
            f.Controls.Add(pad); f.Controls.Add(bar);
            f.AcceptButton = ok;
            // The text box would open with everything selected: select
            // nothing and leave the button focused.
            f.Shown += delegate { body.SelectionLength = 0; ok.Focus(); };
            f.ShowDialog(this);
        }
    }

    /// <summary>
    /// Shows only page p's controls, runs that page's check and sets the bottom buttons. Back shows
    /// on pages 1 to 3. Cancel shows everywhere except page 5 and a failed page 4. Next is hidden
    /// while installing, and on a failed page 4 it reads Close.
    /// </summary>
    void GoTo(int p)
    {
        page = p;
        for (int i = 0; i < pages.Length; i++)
            foreach (Control c in pages[i]) c.Visible = (i == p);
        if (p == 1) CheckIso();
        if (p == 2) CheckDir();
        if (p == 3) CheckDeps(true);
        bBack.Visible = (p > 0 && p < 4);
        bCancel.Visible = (p < 5 && !(p == 4 && failed));
        bNext.Visible = (p != 4 || failed);
        bNext.Text = p == 5 ? T("Finalizar", "Finish")
                   : p == 3 ? T("Instalar", "Install")
                   : p == 4 ? T("Cerrar", "Close")
                   : T("Siguiente  ›", "Next  ›");
        // Next is disabled on page 1 until a disc has been validated; on page 3 the next line
        // replaces this and enables it only on 64-bit Windows.
        bNext.Enabled = p != 1 || isoOk != null;
        if (p == 3) bNext.Enabled = Deps.Windows64;
        LayoutButtons();
        Invalidate();
    }

    /// <summary>
    /// Moves forward one page, with these exceptions: page 2 first checks the folder; page 3 asks
    /// for confirmation when Vulkan is missing, then installs; a failed page 4 closes the window;
    /// page 5 finishes.
    /// </summary>
    void Next()
    {
        if (page == 2 && !DirUsable()) return;
        if (page == 3)
        {
            if (!Deps.VulkanLoader && MessageBox.Show(this,
                T("No se encontró Vulkan: el juego no arrancará hasta que instales el driver de tu tarjeta gráfica.\n\n¿Instalar igual?",
                  "Vulkan was not found: the game will not start until you install your graphics card driver.\n\nInstall anyway?"),
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            Install();
            return;
        }
        // After a failure installing is false and page 4 is outside 1 to 3, so closing here asks
        // nothing.
        if (page == 4 && failed) { Close(); return; }
        if (page == 5) { Finish(); return; }
        GoTo(page + 1);
    }

    /// <summary>
    /// Validates the disc path. Surrounding spaces and quotes are trimmed, so a pasted quoted path
    /// works. Empty text clears the result and shows a hint. Text equal to isoChecked keeps the
    /// previous result. Otherwise ValidateDisc throws on any problem; a missing file or folder gets
    /// its own message, and any other error shows the exception's message.
    /// </summary>
    void CheckIso()
    {
        string p = tbIso.Text.Trim().Trim('"');
        if (p.Length == 0)
        {
            isoOk = null; isoChecked = null;
            isoState.ForeColor = Muted;
            isoState.Text = T("Elige el archivo .iso de tu disco, o una carpeta con sus archivos.",
                              "Choose your disc's .iso file, or a folder with its files.");
        }
        else if (p != isoChecked)
        {
            isoChecked = p; isoOk = null; isoError = null;
            try
            {
                InstallerCore.ValidateDisc(p);
                isoOk = p;
            }
            catch (Exception x)
            {
                isoError = x is FileNotFoundException || x is DirectoryNotFoundException
                    ? T("No existe ese archivo o carpeta.", "That file or folder does not exist.")
                    : x.Message;
            }
            isoState.ForeColor = isoOk != null ? Ok : Bad;
            isoState.Text = isoOk != null
                ? T("✓  Ace Combat 04: Shattered Skies (EE. UU., SLUS-20152) verificado.",
                    "✓  Ace Combat 04: Shattered Skies (USA, SLUS-20152) verified.")
                : "✗  " + isoError;
        }
        // Only page 1 ties Next to the disc; the other pages set Next through GoTo.
        if (page == 1) bNext.Enabled = (isoOk != null);
    }

    /// <summary>
    /// Binary gigabytes with one decimal: NeedBytes is 3900 MiB, and 3900/1024 gives 3.8. The
    /// decimal separator follows the current culture, so a Spanish system shows 3,8.
    /// </summary>
    static string Gb(long bytes) { return (bytes / (double)(1L << 30)).ToString("0.0") + " GB"; }

    /// <summary>
    /// Estimated total need: 900 + 1000 + 2000 MiB.
    /// </summary>
    long NeedBytes
    {
        get
        {
            return 900L * 1024 * 1024                     // the game's own files
                 + 1000L * 1024 * 1024                    // the recompilation
                 + 2000L * 1024 * 1024;                   // the compilation toolchain itself
        }
    }

    /// <summary>
    /// Rules the folder must meet before page 2 can be left; each failure shows its reason and
    /// returns false. A bare drive root such as C:\ is only 3 characters and is rejected along with
    /// relative paths. GetFullPath can throw on malformed paths, and that message is shown. An
    /// existing folder with files in it is accepted only if it is an earlier install.
    /// </summary>
    bool DirUsable()
    {
        string p = tbDir.Text.Trim();
        if (p.Length < 4 || !Path.IsPathRooted(p))
        {
            MessageBox.Show(this, T("Escribe una ruta completa, por ejemplo C:\\Juegos\\Ace Combat 04.",
                "Type a full path, for example C:\\Games\\Ace Combat 04."), Text);
            return false;
        }
        // The build runs under MSYS2 tools that need short, plain-ASCII paths.
        if (p.Length > 150)
        {
            MessageBox.Show(this, T("Usa una ruta más corta (la compilación necesita rutas cortas).",
                "Use a shorter path (the build needs short paths)."), Text);
            return false;
        }
        if (p.Any(c => c > 127))
        {
            MessageBox.Show(this, T("Usa una ruta sin tildes ni letras especiales (la compilación no las admite).",
                "Use a path without accents or special letters (the build does not support them)."), Text);
            return false;
        }
        try
        {
            string full = Path.GetFullPath(p);
            if (!InstallJob.IsInstall(full) && Directory.Exists(full)
                && Directory.EnumerateFileSystemEntries(full).Any())
            {
                MessageBox.Show(this, T("Esa carpeta tiene otros archivos. Elige una carpeta vacía o una instalación anterior del juego.",
                    "That folder has other files. Choose an empty folder or a previous installation of the game."), Text);
                return false;
            }
        }
        catch (Exception e)
        {
            MessageBox.Show(this, e.Message, Text);
            return false;
        }
        return true;
    }

    void CheckDir()
    {
        string p = tbDir.Text.Trim();
        // Check each keystroke without ever throwing while the path is
        // still being typed.
        bool existing = false; try { existing = p.Length > 3 && InstallJob.IsInstall(p); } catch { }
        // Free space is looked up on the drive root of the typed path. C:\ is used while fewer
        // than 3 characters are typed or when the path cannot be resolved.
        string root = @"C:\";
        try { root = Path.GetPathRoot(Path.GetFullPath(p.Length > 2 ? p : @"C:\")); } catch { }
        // A negative value means the free space is unknown, and the free-space line is left out.
        long free = Deps.FreeBytes(root);
        dirState.ForeColor = Muted;
        dirState.Text = (existing
                ? T("✓  Hay una instalación aquí: se actualizará conservando tus partidas, ajustes y mods.\n\n",
                    "✓  There is an installation here: it will be updated, keeping your saves, settings and mods.\n\n")
                : "")
            + T("Espacio necesario: unos ", "Space needed: about ") + Gb(NeedBytes)
            + T(" (juego, herramientas de compilación y la compilación).",
                " (game, build tools and the build).")
            + (free >= 0 ? T("\nEspacio libre en ", "\nFree space on ") + root + ": " + Gb(free) : "");
        // Too little space only turns the line red and adds a warning; DirUsable does not check
        // space.
        if (free >= 0 && free < NeedBytes)
        {
            dirState.ForeColor = Bad;
            dirState.Text += T("\n✗  No hay espacio suficiente.", "\n✗  Not enough space.");
        }
    }

    /// <summary>
    /// Builds the review list: the chosen disc's file name, the folder, language, shortcut and mod
    /// notes, then a ✓ or ✗ line for each requirement. prompt is true only when GoTo enters page 3,
    /// so the driver offer comes once per visit and not on a checkbox change.
    /// </summary>
    void CheckDeps(bool prompt)
    {
        // What the machine has: its GPUs and whether the toolchain is
        // already there.
        var gpus = Deps.Gpus();
        int net = Deps.NetRelease;
        bool tools = Deps.ToolsReady;
        // The first time tools are missing, the box is ticked once and Tag records that this has
        // been done.
        if (!tools && !"set".Equals(ckTools.Tag))
        { ckTools.Tag = "set"; ckTools.Checked = true; }   // default: an optimized build

        var sb = new System.Text.StringBuilder();
        sb.Append(T("Juego:      ", "Game:       ")).Append(isoOk != null ? Path.GetFileName(isoOk) : T("(sin elegir)", "(not chosen)")).Append("\n");
        sb.Append(T("Carpeta:    ", "Folder:     ")).Append(tbDir.Text.Trim()).Append("\n");
        // This line is a translated pair in full, so it always names the current language.
        sb.Append(T("Idioma:     Español", "Language:   English")).Append("\n");
        sb.Append(T("Acceso:     escritorio, \"", "Shortcut:   desktop, \"")).Append(Product.LinkName).Append("\"\n");
        sb.Append(T("Mods:       incluidos y desactivados (Configurar AC4 > Mods)\n",
                    "Mods:       included, switched off (Configurar AC4 > Mods)\n"));
        sb.Append(T("            munición, dinero y guiado: pestaña \"Munición y dinero\"\n\n",
                    "            ammo, credits and guidance: \"Munición y dinero\" tab\n\n"));
        sb.Append(T("Tu PC:\n", "Your PC:\n"));
        // Appends one requirement line with its check or cross mark.
        Action<bool, string> ok = delegate(bool yes, string what) { sb.Append(yes ? "✓  " : "✗  ").Append(what).Append("\n"); };
        ok(Deps.Windows64, Deps.Windows64 ? T("Windows 10/11 de 64 bits", "64-bit Windows 10/11")
                                          : T("Hace falta Windows 10 u 11 de 64 bits", "64-bit Windows 10 or 11 is needed"));
        // 528040 (4.8) is compared with the .NET Framework release number; anything below gets
        // the missing line.
        ok(net >= 528040, net >= 528040
            ? T(".NET Framework 4 (incluido en Windows)", ".NET Framework 4 (part of Windows)")
            : T("Falta .NET Framework 4.8", ".NET Framework 4.8 is missing"));
        // The first GPU name, when any is found, is added after a middle dot.
        ok(Deps.VulkanLoader, (Deps.VulkanLoader ? "Vulkan" : T("Falta Vulkan: instala el driver de tu tarjeta gráfica",
            "Vulkan is missing: install your graphics card driver"))
            + (gpus.Count > 0 ? " · " + gpus[0] : ""));
        // These lines use true, so they always show a check mark.
        ok(true, T("Bibliotecas del juego (SDL3, C/C++, shaders): incluidas", "Game libraries (SDL3, C/C++, shaders): included"));
        ok(true, tools ? T("Herramientas de compilación: ya instaladas", "Build tools: already installed")
                       : T("Herramientas de compilación: se instalan (sin internet; el juego se compila en tu PC)",
                           "Build tools: will be installed (no internet needed; the game is built on your PC)"));
        depList.Text = sb.ToString();

        // The checkbox sits 10 below the list's wrapped height, but never above Px(408).
        ckTools.Top = Math.Max(Px(408), depList.Top + depList.GetPreferredSize(new Size(depList.MaximumSize.Width, 0)).Height + Px(10));
        ckTools.Visible = false;       // there are no optional add-ons in this release
        ckTools.Text = T("Instalar las herramientas para optimizar el juego para esta PC (recomendado)",
                         "Install the tools that optimize the game for this PC (recommended)");

        // Offers the driver page chosen for the detected GPUs and opens it through the shell if
        // the user agrees; a failure to open is ignored.
        if (prompt && page == 3 && !Deps.VulkanLoader)
        {
            string driverPage = Deps.DriverPage(gpus);
            if (MessageBox.Show(this, T("No se encontró Vulkan. ¿Abrir la página del driver de tu tarjeta gráfica?\n\n",
                "Vulkan was not found. Open the driver page of your graphics card?\n\n") + driverPage,
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                try { Process.Start(driverPage); } catch { }
        }
    }

    /// <summary>
    /// Resets the progress state and shows page 4, which has Cancel but no Back or Next. It then
    /// runs the job off the UI thread and ends on page 5 on success, or on page 4 in its failed
    /// form on error or cancel.
    /// </summary>
    async void Install()
    {
        installing = true; failed = false; error = null; shown = target = 0;
        GoTo(4);
        clock.Restart();
        cts = new CancellationTokenSource();
        job = new InstallJob
        {
            Iso = isoOk,
            Dest = tbDir.Text.Trim(),
            // The payload's toolchain is laid down only when the check
            // above said it is missing; anything else simply runs ready.
            Tools = !Deps.ToolsReady,
            English = L.En,
            Cancel = cts.Token
        };
        // Called from the worker, so the update is posted to the UI thread with BeginInvoke, which
        // does not wait. target only ever rises: reports of 0.40 and then 0.35 leave it at 0.40,
        // so the bar never moves back. A null detail becomes empty text.
        job.Progress = (f, ph, d) => BeginInvoke(new Action(delegate
        {
            if (f > target) target = f;
            phase = ph; detail = d ?? "";
        }));
        try
        {
            // The compile takes minutes: it must not freeze the progress bar.
            await Task.Run(() => job.Run());
            // The await resumes on the UI thread, so these fields and GoTo are touched there.
            installed = true;
            // installing must be false before GoTo and any later Close, or OnFormClosing would
            // still treat the job as running.
            target = 1; installing = false;
            if (taskbar != null) taskbar.Set(Handle, 2.0);
            GoTo(5);
        }
        catch (Exception x)
        {
            installing = false; failed = true;
            // A cancel shows its own message; any other failure shows the exception's message.
            error = x is OperationCanceledException
                ? T("Instalación cancelada. No se dejó nada a medio instalar en la carpeta nueva.",
                    "Installation cancelled. Nothing half-installed was left in the new folder.")
                : x.Message;
            if (taskbar != null) taskbar.Set(Handle, -1.0);
            GoTo(4);
        }
        finally { cts.Dispose(); cts = null; }
    }

    /// <summary>
    /// Hides the wizard, then, if asked, starts Jugar.exe from the install folder with the "runas"
    /// verb, which goes through the shell and asks for elevation. A refusal or failure is ignored,
    /// and the window closes; page 5 closes without a prompt.
    /// </summary>
    void Finish()
    {
        string dir = job.Dest;
        string exe = Path.Combine(dir, "Jugar.exe");
        Hide();
        // Jugar.exe brings the compilation with it: on the very first launch
        // the game gets built for this PC (a few minutes, a window shows).
        if (ckPlay.Checked)
            try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = true, Verb = "runas" }); } catch { }
        Close();
    }

    // --- painting ----------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        // Layers in order: background image, horizontal darkening gradient, bottom fade, masthead,
        // step rail, heading and lead, page-specific text, title-bar buttons. Child controls draw
        // themselves on top.
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        int W = ClientSize.Width, H = ClientSize.Height, x = Px(56);

        if (bg != null)
        {
            // Cover scaling: the larger ratio makes the image fill the window, and the Px(160)
            // shift crops its right side. A 1920×1080 image in a 960×600 window gets sc 0.556, is
            // drawn 1067 wide, and starts about 53 px from the left.
            float sc = Math.Max(W / (float)bg.Width, H / (float)bg.Height);
            float gw = bg.Width * sc, gh = bg.Height * sc;
            g.DrawImage(bg, W - gw + Px(160), (H - gh) / 2, gw, gh);
        }
        using (var grad = new LinearGradientBrush(new Rectangle(0, 0, W, H), Color.Black, Color.Black, LinearGradientMode.Horizontal))
        {
            var cb = new ColorBlend();
            cb.Colors = new[] { Color.FromArgb(253, 6, 10, 18), Color.FromArgb(240, 6, 10, 18),
                                Color.FromArgb(130, 6, 10, 18), Color.FromArgb(50, 6, 10, 18) };
            // The overlay is nearly opaque on the left, where the text goes, and thins to alpha 50
            // at the right edge, so the image shows mostly on that side.
            cb.Positions = new[] { 0f, .5f, .78f, 1f };
            grad.InterpolationColors = cb;
            g.FillRectangle(grad, 0, 0, W, H);
        }
        // The bottom Px(130) fades to near-opaque behind the rail and the buttons.
        using (var vg = new LinearGradientBrush(new Rectangle(0, H - Px(130), W, Px(131)),
                   Color.FromArgb(0, 6, 10, 18), Color.FromArgb(235, 6, 10, 18), LinearGradientMode.Vertical))
            g.FillRectangle(vg, 0, H - Px(130), W, Px(130));

        // masthead: house line + step rail
        using (var br = new SolidBrush(Accent)) g.FillRectangle(br, x, Px(58), Px(28), Px(3));
        Theme.DrawSpaced(g, "MOBIUS01  ·  ACE COMBAT 04  ·  SHATTERED SKIES", fLabel, Muted, x + Px(40), Px(50), 1.6f * scale);

        float px = x;
        var names = Steps;
        // The current step is bright and underlined, earlier steps muted, later steps dim. Each
        // label advances x by its measured width plus 14.
        for (int i = 0; i < names.Length; i++)
        {
            Color c = i == page ? Accent2 : (i < page ? Muted : Color.FromArgb(80, 95, 115));
            string t = (i + 1) + "  " + names[i];
            using (var br = new SolidBrush(c)) g.DrawString(t, fStep, br, px, H - Px(48));
            float wdt = g.MeasureString(t, fStep).Width;
            if (i == page) using (var br = new SolidBrush(Accent)) g.FillRectangle(br, px + Px(2), H - Px(26), wdt - Px(6), Px(2));
            px += wdt + Px(14);
        }

        string head, lead;
        switch (page)
        {
            case 0: head = T("Bienvenido", "Welcome");
                    lead = T("Instala Ace Combat 04 para PC en cuatro pasos. Solo necesitas tu ISO del juego.",
                             "Install Ace Combat 04 for PC in four steps. All you need is your ISO of the game."); break;
            case 1: head = T("Tu juego", "Your game");
                    lead = T("Elige la ISO de Ace Combat 04.", "Choose your Ace Combat 04 ISO."); break;
            case 2: head = T("Carpeta", "Folder");
                    lead = T("¿Dónde instalamos el juego?", "Where should the game go?"); break;
            case 3: head = T("Todo listo para instalar", "Ready to install");
                    lead = T("Revisa que esté todo bien y pulsa Instalar.",
                             "Check that everything is right and press Install."); break;
            case 4: head = failed ? T("Algo salió mal", "Something went wrong") : T("Instalando", "Installing");
                    lead = failed ? "" : T("Esto tarda unos minutos. Puedes seguir usando la PC.",
                                           "This takes a few minutes. You can keep using the PC."); break;
            default: head = T("Todo listo", "All set");
                     lead = (job != null && job.Updated
                            ? T("El juego se actualizó.", "The game was updated.")
                            : T("El juego quedó instalado.", "The game is installed."))
                            + T(" En el escritorio está el acceso \"", " Your desktop has the shortcut \"")
                            + Product.LinkName
                            + T("\". Los mods vienen desactivados: actívalos cuando quieras en Configurar AC4 > Mods.",
                                "\". Mods come switched off: enable them whenever you like in Configurar AC4 > Mods."); break;
        }
        using (var br = new SolidBrush(Ink)) g.DrawString(head, fTitle, br, x - Px(3), Px(84));
        using (var br = new SolidBrush(failed && page == 4 ? Bad : Accent2))
            g.DrawString(failed && page == 4 ? error : lead, fLead, br, new RectangleF(x, Px(140), Px(560), Px(failed ? 150 : page == 5 ? 90 : 50)));

        if (page == 0)
        {
            using (var br = new SolidBrush(Muted))
            {
                g.DrawString(T("•  Comprueba que tu ISO sea la versión de EE. UU. (SLUS-20152).\n" +
                               "•  Instala el juego y lo que necesita, con mods apagados (se activan a gusto).\n" +
                               "•  Si faltan, instala las herramientas para optimizar el juego para tu\n" +
                               "    procesador y tu tarjeta gráfica (no hace falta internet).\n" +
                               "•  Crea el acceso \"Ace Combat 04 Shattered Skies\" en el escritorio.",
                               "•  Checks that your ISO is the USA version (SLUS-20152).\n" +
                               "•  Installs the game and what it needs, with mods switched off (enable any you like).\n" +
                               "•  If missing, installs the tools that optimize the game for your\n" +
                               "    processor and graphics card (no internet needed).\n" +
                               "•  Creates the \"Ace Combat 04 Shattered Skies\" shortcut on your desktop."),
                    fBody, br, x, Px(196));
                g.DrawString(T("Mobius01 se basa en Ace Combat 5 Static Recompilation de dev_alpha y en Ace Combat 04 PC Port\n" +
                               "de dev_bravo y colaboradores. Ace Combat es una marca de Bandai Namco; no afiliado.",
                               "Mobius01 builds on dev_alpha's Ace Combat 5 Static Recompilation and on dev_bravo's\n" +
                               "Ace Combat 04 PC Port and contributors. Ace Combat is a Bandai Namco trademark; not affiliated."),
                    fSmall, br, x, Px(300));
            }
        }
        // The bar is drawn only during a normal install; a failed page shows just the error text.
        if (page == 4 && !failed) PaintProgress(g, x, W);
        if (page == 5)
        {
            using (var br = new SolidBrush(Muted))
                g.DrawString(T("Carpeta: ", "Folder: ") + (job != null ? job.Dest : "")
                    + T("\nEl acceso directo abre Jugar.exe como administrador.",
                        "\nThe shortcut opens Jugar.exe as administrator."),
                    fBody, br, x, Px(220));
        }

        // title bar: custom (chromeless form)
        if (hoverMin) using (var br = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillRectangle(br, rMin);
        if (hoverClose) using (var br = new SolidBrush(Color.FromArgb(220, 196, 43, 28))) g.FillRectangle(br, rClose);
        using (var pen = new Pen(Ink, Math.Max(1f, scale)))
        {
            // The close cross is two diagonals reaching r from the centre, and minimise is one
            // horizontal line; the pen is at least 1 pixel wide.
            int cx = rClose.X + rClose.Width / 2, cy = rClose.Y + rClose.Height / 2, r = Px(5);
            g.DrawLine(pen, cx - r, cy - r, cx + r, cy + r);
            g.DrawLine(pen, cx - r, cy + r, cx + r, cy - r);
            int mx = rMin.X + rMin.Width / 2, my = rMin.Y + rMin.Height / 2;
            g.DrawLine(pen, mx - r, my, mx + r, my);
        }
    }

    /// <summary>
    /// Lays out the progress band: an 8-high bar Px(150) above the bottom, spanning between the
    /// side margins. The large percentage sits above its right end and the phase above its left
    /// end; the detail and the time go underneath.
    /// </summary>
    void PaintProgress(Graphics g, int x, int W)
    {
        int H = ClientSize.Height;
        int top = H - Px(150), w = W - 2 * x, h = Px(8);

        using (var pctBrush = new SolidBrush(Ink))
        {
            // The small epsilon stops float error from showing one percent too few: 0.29×100 is
            // 28.999999999999996, which would floor to 28.
            string pct = ((int)Math.Floor(shown * 100 + 0.0001)) + "%";
            var sz = g.MeasureString(pct, fPct);
            g.DrawString(pct, fPct, pctBrush, x + w - sz.Width + Px(6), top - sz.Height - Px(2));
            g.DrawString(phase, fPhase, pctBrush, x, top - Px(34));
        }
        using (var track = Theme.Rounded(new RectangleF(x, top, w, h), h / 2f))
        using (var tb = new SolidBrush(Color.FromArgb(38, 255, 255, 255)))
            g.FillPath(tb, track);
        // Filled width is shown clamped to 0..1. It is drawn only once it is wider than the bar's
        // height, so the rounded shape with radius h/2 never gets narrower than its own ends.
        float fill = (float)(w * Math.Max(0, Math.Min(1, shown)));
        if (fill > h)
            using (var fb = Theme.Rounded(new RectangleF(x, top, fill, h), h / 2f))
            using (var grad = new LinearGradientBrush(new RectangleF(x, top, Math.Max(fill, 1), h), Accent, Accent2, LinearGradientMode.Horizontal))
            {
                g.FillPath(grad, fb);
                // a shine keeps moving across the bar, so a long step
                // still shows the setup is working
                const float sweep = 1.6f;
                // k goes from 0 to 1 every 1.6 s, moving the 120-wide shine from just left of the
                // bar's start to the end of the fill. With fill 600 and k 0.5, sx is x − 120 + 360
                // = x + 240. Clipping to the filled shape keeps the shine inside it, and the old
                // clip is restored afterwards.
                float k = (float)(clock.Elapsed.TotalSeconds % sweep / sweep);
                float sw = Px(120);
                float sx = x - sw + (fill + sw) * k;
                var clip = g.Clip;
                g.SetClip(fb);
                using (var shine = new LinearGradientBrush(new RectangleF(sx, top, sw, h),
                            Color.FromArgb(0, 255, 255, 255), Color.FromArgb(0, 255, 255, 255),
                            LinearGradientMode.Horizontal))
                {
                    var cb = new ColorBlend();
                    cb.Colors = new[] { Color.FromArgb(0, 255, 255, 255), Color.FromArgb(120, 255, 255, 255), Color.FromArgb(0, 255, 255, 255) };
                    cb.Positions = new[] { 0f, .5f, 1f };
                    shine.InterpolationColors = cb;
                    g.FillRectangle(shine, sx, top, sw, h);
                }
                g.Clip = clip;
            }

        using (var dt = new SolidBrush(Color.FromArgb(105, 120, 140)))
            g.DrawString(detail, fMono, dt, new RectangleF(x, top + Px(18), w * 0.72f, Px(15)));
        double el = clock.Elapsed.TotalSeconds;
        // The estimate assumes a steady rate, elapsed × (1 − shown) / shown, and is shown only
        // between 5% and 100%. After 120 s at 0.25 it gives 360 s, shown as 6:00 min.
        string time = T("Tiempo ", "Time ") + Fmt(el)
            + (shown > 0.05 && shown < 1 ? T("   ·   restante aprox. ", "   ·   about ") + Fmt(el * (1 - shown) / shown) + T("", " left") : "");
        using (var tb = new SolidBrush(Muted))
        {
            var sz = g.MeasureString(time, fSmall);
            g.DrawString(time, fSmall, tb, x + w - sz.Width, top + Px(18));
        }
    }

    /// <summary>
    /// Rounds to whole seconds and clamps negatives to 0. Under a minute it shows "s"; otherwise
    /// minutes and two-digit seconds, so 75 becomes 1:15 min.
    /// </summary>
    static string Fmt(double secs)
    {
        int t = (int)Math.Max(0, Math.Round(secs));
        return t < 60 ? t + " s" : (t / 60) + ":" + (t % 60).ToString("00") + " min";
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        bool nc = rClose.Contains(e.Location), nm = rMin.Contains(e.Location);
        // A repaint happens only when hover over either button changes, and only over both
        // buttons' area, which starts at rMin and spans two widths.
        if (nc != hoverClose || nm != hoverMin) { hoverClose = nc; hoverMin = nm; Invalidate(new Rectangle(rMin.X, 0, rMin.Width * 2, rMin.Height)); }
        // While the left button is held away from the two buttons, the window follows the cursor.
        // The form moves with it, so e.X stays near drag.X and each move applies only the latest
        // offset.
        if (e.Button == MouseButtons.Left && !nc && !nm)
            Location = new Point(Location.X + e.X - drag.X, Location.Y + e.Y - drag.Y);
    }
    /// <summary>
    /// Remembers the grab point that the drag in OnMouseMove measures from.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); drag = e.Location; }
    /// <summary>
    /// Leaving the window clears both hovers and repaints.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hoverClose = hoverMin = false; Invalidate(); }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Minimise and close act when the button is released inside their area.
        if (rMin.Contains(e.Location)) WindowState = FormWindowState.Minimized;
        else if (rClose.Contains(e.Location)) Close();
    }
    /// <summary>
    /// While installing, closing is always refused; a Yes only cancels the token and aborts the
    /// job, and Install's catch then shows the failed page with a Close button. On pages 1 to 3
    /// before a finished install, leaving must be confirmed. Any other close stops the timer and
    /// goes ahead.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (installing)
        {
            if (MessageBox.Show(this, T("¿Cancelar la instalación?", "Cancel the installation?"), Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The job stops at the next step and takes down whatever it
                // was building: cts alone would leave its process running.
                if (cts != null) cts.Cancel();
                if (job != null) job.Abort();
            }
            // Refused in both answers: the window stays until Install has finished unwinding.
            e.Cancel = true;
            return;
        }
        if (page > 0 && page < 4 && !installed
            && MessageBox.Show(this, T("¿Salir del instalador? El juego no se instalará.", "Leave the setup? The game will not be installed."), Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        anim.Stop();
        base.OnFormClosing(e);
    }

    // --- preview: saves a picture of every page into dir ---

    public void Preview(string dir)
    {
        // Fakes a verified disc by setting isoChecked and isoOk to the same text, so CheckIso
        // would leave it as it is, and sets installed so closing asks nothing. It shows each page
        // the way GoTo would but without the page checks or an install: page 4 gets a fixed phase,
        // detail and 62%, and page 5 gets a job with only its folder set. Each page is saved as
        // "index-step label.png" in the current language.
        Directory.CreateDirectory(dir);
        tbIso.Text = @"C:\Juegos\Ace Combat 04 (USA).iso";
        isoChecked = isoOk = tbIso.Text;
        isoState.ForeColor = Ok;
        isoState.Text = T("✓  Ace Combat 04: Shattered Skies (EE. UU., SLUS-20152) verificado.",
                          "✓  Ace Combat 04: Shattered Skies (USA, SLUS-20152) verified.");
        installed = true;
        Show();
        for (int i = 0; i < 6; i++)
        {
            if (i == 4)
            {
                phase = T("Instalando las herramientas de compilación", "Installing the build tools");
                detail = @"msys64/ucrt64/bin/cc1plus.exe";
                // shown equals target, so the bar appears at 62% without easing in, and the
                // restarted clock shows almost no elapsed time.
                shown = target = .62; clock.Restart();
            }
            if (i == 5) job = new InstallJob { Dest = tbDir.Text };
            page = i;
            if (i == 3) CheckDeps(false);
            for (int k = 0; k < pages.Length; k++)
                foreach (Control c in pages[k]) c.Visible = (k == i);
            if (i == 3)
            {
                CheckDeps(false);
                ckTools.Visible = false;           // no optional add-ons in this release
            }
            bBack.Visible = (i > 0 && i < 4);
            bCancel.Visible = (i < 5);
            bNext.Visible = (i != 4);
            bNext.Text = i == 5 ? T("Finalizar", "Finish") : i == 3 ? T("Instalar", "Install") : T("Siguiente  ›", "Next  ›");
            LayoutButtons();
            Invalidate();
            // Pumps pending messages so the new page has been painted before the screen is
            // captured.
            Application.DoEvents();
            using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
            {
                // Taken from the screen, as the window shows it: Mono's DrawToBitmap paints the form
                // alone, without its child controls.
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, bmp.Size);
                bmp.Save(Path.Combine(dir, i + "-" + Steps[i] + ".png"));
            }
        }
    }
}
