using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// La ventana de compilacion: ejecuta BuildJob fuera del hilo de la interfaz y muestra su progreso
/// y su registro. Result dice al launcher que hacer despues.
/// </summary>
class BuildForm : Form
{
    public BuildResult Result = BuildResult.Failed;
    readonly Label phase = new Label { Location = new Point(12, 60), Size = new Size(616, 20) };
    readonly ProgressBar bar = new ProgressBar { Maximum = 1000, Location = new Point(12, 84), Size = new Size(616, 20) };
    readonly Label detail = new Label { Location = new Point(12, 108), Size = new Size(616, 20), AutoEllipsis = true };
    readonly TextBox log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false,
                                         Location = new Point(12, 132), Size = new Size(616, 236) };
    readonly Button cancel = new Button { Text = "Cancelar", Location = new Point(528, 380), Size = new Size(100, 30) };
    readonly Button previous = new Button { Text = "Jugar la versión anterior", Location = new Point(318, 380), Size = new Size(200, 30), Visible = false };
    BuildJob job;
    bool running;

    public BuildForm(string reason) : this(reason, true) { }

    BuildForm(string reason, bool run)
    {
        Text = "Ace Combat 04 - Compilación";
        ClientSize = new Size(640, 422);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        log.Font = new Font(FontFamily.GenericMonospace, 8.25f);
        cancel.Click += delegate { if (running) Stop(); else Close(); };
        previous.Click += delegate { Result = BuildResult.PlayPrevious; Close(); };
        Controls.AddRange(new Control[] { new Label { Text = reason, Location = new Point(12, 12), Size = new Size(616, 40) },
                                          phase, bar, detail, log, cancel, previous });
        if (run) Shown += delegate { Start(); };
    }

    void Start()
    {
        job = new BuildJob();
        job.Progress = (f, ph, d) => BeginInvoke(new Action(() => ShowProgress(f, ph, d)));
        job.Line = s => BeginInvoke(new Action(() => log.AppendText(s + Environment.NewLine)));
        running = true;
        new Thread(delegate()
        {
            Exception error = null;
            try { job.Run(); } catch (Exception e) { error = e; }
            BeginInvoke(new Action(() => Finished(error)));
        }) { IsBackground = true }.Start();
    }

    void ShowProgress(double f, string ph, string d)
    {
        bar.Value = (int)(1000 * Math.Max(0, Math.Min(1, f)));
        phase.Text = ph + "  (" + (int)(100 * f) + " %)";
        // A null detail keeps the last one: steps report their progress without one.
        if (d != null) detail.Text = d;
    }

    /// <summary>Cancel: the job stops its running process, and the window closes once it has.</summary>
    void Stop()
    {
        cancel.Enabled = false;
        phase.Text = "Cancelando...";
        job.Abort();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closing the window while it builds cancels the build the same way.
        if (running)
        {
            e.Cancel = true;
            if (cancel.Enabled) Stop();
        }
        base.OnFormClosing(e);
    }

    void Finished(Exception error)
    {
        running = false;
        if (error == null) Result = BuildResult.Ok;
        else if (error is OperationCanceledException || job.Cancel) Result = BuildResult.Cancelled;
        else
        {
            ShowFailure(error.Message, job.LogPath, File.Exists(Builder.GameExe));
            return;
        }
        Close();
    }

    /// <summary>The message and the log file; playing the previous version only when there is one.</summary>
    void ShowFailure(string message, string logPath, bool canPlayPrevious)
    {
        Result = BuildResult.Failed;
        phase.Text = "La compilación falló: " + message;
        phase.ForeColor = Color.Firebrick;
        detail.Text = "Registro: " + logPath;
        cancel.Text = "Cerrar";
        cancel.Enabled = true;
        previous.Visible = canPlayPrevious;
    }

    /// <summary>
    /// Saves a picture of a form as it shows on screen: Mono's DrawToBitmap paints the form alone,
    /// without its child controls. DoEvents lets the controls repaint first.
    /// </summary>
    internal static void Snap(Form f, string path)
    {
        for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(40); }
        using (var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
        {
            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(f.PointToScreen(Point.Empty), Point.Empty, bmp.Size);
            bmp.Save(path);
        }
    }

    /// <summary>--build-preview: a running and a failed build, with no job and no Builder path.</summary>
    public static void Preview(string dir)
    {
        Directory.CreateDirectory(dir);
        using (var f = new BuildForm("Primera ejecución: se genera el código del juego desde tu disco y se compila para tu PC.", false))
        {
            f.Show();
            f.ShowProgress(0.42, "Compilando el juego", "[212/506] Building C object CMakeFiles/ac4.dir/generated/ps2_funcs_012.c.obj");
            foreach (string line in new[] { "== Configurando para este hardware", "exit code 0", "== Compilando el juego", "parallel jobs: 4",
                                            "[211/506] Building C object CMakeFiles/ac4.dir/generated/ps2_funcs_011.c.obj",
                                            "[212/506] Building C object CMakeFiles/ac4.dir/generated/ps2_funcs_012.c.obj" })
                f.log.AppendText(line + Environment.NewLine);
            Snap(f, Path.Combine(dir, "0-compilando.png"));
            f.ShowFailure("CMake no pudo configurar el proyecto (código 1)", Path.Combine("logs", "build-20260101-120000.log"), true);
            Snap(f, Path.Combine(dir, "1-error.png"));
        }
    }
}
