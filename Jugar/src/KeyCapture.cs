using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>
/// Cuadro de captura de una tecla: la siguiente tecla pulsada queda asignada a la accion.
/// Una tecla que el traductor de Keys->SDL no conoce se ignora y se sigue esperando.
/// </summary>
class KeyCapture : Form
{
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// -1 means cancelled, 0 means cleared, and any other value is the HID code.
    /// </summary>
    public int Result = -1;
    public KeyCapture(string action)
    {
        Text = "Asignar tecla"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ClientSize = new Size(360, 110); KeyPreview = true;
        var l = new Label();
        l.Text = "Pulsa la tecla para \"" + action + "\".\n\nEsc: cancelar     Supr: dejar sin tecla";
        l.Dock = DockStyle.Fill; l.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(l); Theme.StyleDialog(this);
    }
    /// <summary>
    /// ProcessCmdKey sees Tab, arrows and Enter before the dialog uses them for navigation, so
    /// those keys can be captured.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        Keys k = keyData & Keys.KeyCode;
        // Escape and Delete are checked before translation, so neither can be assigned as a
        // binding.
        if (k == Keys.Escape) { Result = -1; Close(); return true; }
        if (k == Keys.Delete) { Result = 0; Close(); return true; }
        // GetAsyncKeyState distingue la tecla izquierda de la derecha (0x8000 = pulsada ahora)
        if (k == Keys.ShiftKey) k = (GetAsyncKeyState((int)Keys.RShiftKey) & 0x8000) != 0 ? Keys.RShiftKey : Keys.LShiftKey;
        else if (k == Keys.ControlKey) k = (GetAsyncKeyState((int)Keys.RControlKey) & 0x8000) != 0 ? Keys.RControlKey : Keys.LControlKey;
        else if (k == Keys.Menu) k = (GetAsyncKeyState((int)Keys.RMenu) & 0x8000) != 0 ? Keys.RMenu : Keys.LMenu;
        int s = Bind.ToSdl(k);
        if (s == 0) return true;                   // tecla no mapeable: seguir esperando otra
        Result = s; Close(); return true;
    }
}
