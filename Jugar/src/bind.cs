/*
 * Keeps 24 actions in one index order across Actions, ActionNames, DefaultKeys and DefaultPads, so
 * row i of each table belongs to the same action. ToSdl turns keyboard keys into codes through a
 * dictionary built once when the class loads, and KeyName turns a code back into a label.
 * PadChoices lists the pad codes and their labels, and PadName searches that list. In all three
 * paths, 0 means no assignment.
 */
using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>
/// Nombres, valores por defecto y traduccion de teclas de ac4_settings.ini. Los codigos de tecla
/// son los USB HID que usa SDL; los de mando son 1..15 para botones y 0x100 | eje para ejes.
/// </summary>
static class Bind
{
    /// <summary>
    /// These are the setting names. Entry i must line up with row i of DefaultKeys, DefaultPads and
    /// ActionNames, so adding an action means adding an entry to all four tables.
    /// </summary>
    public static readonly string[] Actions =
        { "select", "l3", "r3", "start", "up", "right", "down", "left", "l2", "r2", "l1", "r1",
          "triangle", "circle", "cross", "square",
          "lstick_up", "lstick_down", "lstick_left", "lstick_right",
          "rstick_up", "rstick_down", "rstick_left", "rstick_right" };

    /// <summary>
    /// Each action has two code slots, and the second is 0 where there is only one default. For
    /// example, the lstick_up row holds 26 and 96, which KeyName shows as "W" and "Num 8".
    /// </summary>
    public static readonly int[,] DefaultKeys =
    {
        { 229, 0 }, {   0, 0 }, {   0, 0 }, { 40, 0 }, { 82, 0 }, { 79, 0 }, { 81, 0 }, { 80, 0 }, { 30, 0 }, { 32, 0 }, { 20, 0 }, {  8, 0 }, // menu + cruceta + gatillos
        {  4, 0 }, { 22, 0 }, { 27, 0 }, { 29, 0 },     // A S X Z
        { 26, 96 },                                    // W / Num 8
        { 90, 0 }, { 92, 0 }, { 94, 0 },               // Num 2, Num 4, Num 6
        {   0, 0 }, {   0, 0 }, {   0, 0 }, {   0, 0 }
    };

    /// <summary>
    /// Values above 255 are axis codes from PadChoices. 265 and 267 are the one-way triggers (0x100
    /// | 4&lt;&lt;1 | 1 and 0x100 | 5&lt;&lt;1 | 1), and 256..263 are the two directions of the
    /// four stick axes.
    /// </summary>
    public static readonly int[,] DefaultPads =
    {
        { 5, 0 }, { 8, 0 }, { 9, 0 }, { 7, 0 }, { 12, 0 }, { 15, 0 }, { 13, 0 }, { 14, 0 }, { 265, 0 }, { 267, 0 }, { 10, 0 }, { 11, 0 }, // menu + cruceta + L2/R2 EJES + L1/R1 BOTONES
        {  4, 0 }, {  2, 0 }, {  1, 0 }, {  3, 0 },     // Triangulo, Circulo, Equis, Cuadrado
        { 258, 0 }, { 259, 0 }, { 256, 0 }, { 257, 0 }, { 262, 0 }, { 263, 0 }, { 260, 0 }, { 261, 0 }  // sticks izq. y der.
    };

    public static readonly string[] ActionNames =
        { "Select", "L3", "R3", "Start", "Cruceta arriba", "Cruceta derecha", "Cruceta abajo",
          "Cruceta izquierda", "L2", "R2", "L1", "R1", "Triangulo", "Circulo", "Equis (X)", "Cuadrado",
          "Stick izq. arriba", "Stick izq. abajo", "Stick izq. izquierda", "Stick izq. derecha",
          "Stick der. arriba", "Stick der. abajo", "Stick der. izquierda", "Stick der. derecha" };

    /// <summary>
    /// Entry b gets pad code b + 1, so these 15 labels cover button codes 1..15.
    /// </summary>
    static readonly string[] Buttons = { "Abajo (A / X)", "Derecha (B / Circulo)", "Izquierda (X / Cuadrado)",
        "Arriba (Y / Triangulo)", "Back / Select", "Guide", "Start", "Click stick izq.",
        "Click stick der.", "Bumper izq. (LB / L1)", "Bumper der. (RB / R1)", "Cruceta arriba",
        "Cruceta abajo", "Cruceta izquierda", "Cruceta derecha" };
    static readonly string[] Axes = { "Stick izq. X", "Stick izq. Y", "Stick der. X", "Stick der. Y",
        "Gatillo izq. (LT / L2)", "Gatillo der. (RT / R2)" };

    /// <summary>Lista completa de codigos de mando: 0 = ninguno, 1..15 = boton, 0x100 | (eje << 1) | sentido = eje.</summary>
    public static List<KeyValuePair<int, string>> PadChoices()
    {
        var l = new List<KeyValuePair<int, string>>();
        l.Add(new KeyValuePair<int, string>(0, "(ninguno)"));
        for (int b = 0; b < Buttons.Length; ++b) l.Add(new KeyValuePair<int, string>(1 + b, Buttons[b]));
        for (int a = 0; a < Axes.Length; ++a)
        {
            if (a >= 4)   // los gatillos son unidireccionales
            {
                // A trigger gets only the code with bit 0 set: a = 4 gives 0x109 (265) and a = 5
                // gives 0x10B (267).
                l.Add(new KeyValuePair<int, string>(0x100 | (a << 1) | 1, Axes[a]));
                continue;
            }
            // Odd axis indices get up/down labels and even ones get left/right, and the first
            // label goes to the code with bit 0 clear. For example, a = 1 gives 0x102 (258) "Stick
            // izq. Y arriba" and 0x103 (259) "Stick izq. Y abajo".
            string pos = (a & 1) != 0 ? " arriba" : " izquierda";
            string neg = (a & 1) != 0 ? " abajo" : " derecha";
            l.Add(new KeyValuePair<int, string>(0x100 | (a << 1), Axes[a] + pos));
            l.Add(new KeyValuePair<int, string>(0x100 | (a << 1) | 1, Axes[a] + neg));
        }
        return l;
    }

    /// <summary>
    /// Searches a freshly built PadChoices list one entry at a time. A code that is not in the
    /// list, such as a button above 15, comes back as "codigo" plus the number instead of failing.
    /// </summary>
    public static string PadName(int code)
    {
        foreach (var e in PadChoices()) if (e.Key == code) return e.Value;
        return "codigo " + code;
    }

    // ---- teclado: Windows.Forms.Keys -> codigo USB HID ----

    static Dictionary<Keys, int> BuildKeys()
    {
        var d = new Dictionary<Keys, int>();
        // Relies on Keys.A..Keys.Z being consecutive enum values, so A maps to 4 and Z to 29.
        for (int i = 0; i < 26; ++i) d[Keys.A + i] = 4 + i;         // A-Z
        // Digits 1..9 map to 30..38, and 0 gets 39 on the next line: Keys puts D0 before D1, while
        // these codes put zero after nine.
        for (int i = 1; i <= 9; ++i) d[Keys.D0 + i] = 29 + i;       // 1-9
        d[Keys.D0] = 39; d[Keys.Return] = 40; d[Keys.Escape] = 41; d[Keys.Back] = 42; d[Keys.Tab] = 43;
        d[Keys.Space] = 44; d[Keys.OemMinus] = 45; d[Keys.Oemplus] = 46; d[Keys.OemOpenBrackets] = 47;
        d[Keys.OemCloseBrackets] = 48; d[Keys.OemPipe] = 49; d[Keys.OemSemicolon] = 51; d[Keys.OemQuotes] = 52;
        d[Keys.Oemtilde] = 53; d[Keys.Oemcomma] = 54; d[Keys.OemPeriod] = 55; d[Keys.OemQuestion] = 56;
        d[Keys.Capital] = 57;
        for (int i = 0; i < 12; ++i) d[Keys.F1 + i] = 58 + i;       // F1-F12
        d[Keys.Insert] = 73; d[Keys.Home] = 74; d[Keys.Prior] = 75; d[Keys.Delete] = 76; d[Keys.End] = 77;
        d[Keys.Next] = 78; d[Keys.Right] = 79; d[Keys.Left] = 80; d[Keys.Down] = 81; d[Keys.Up] = 82;
        d[Keys.Divide] = 84; d[Keys.Multiply] = 85; d[Keys.Subtract] = 86; d[Keys.Add] = 87;
        for (int i = 1; i <= 9; ++i) d[Keys.NumPad0 + i] = 88 + i;  // teclado numerico 1-9
        d[Keys.NumPad0] = 98; d[Keys.Decimal] = 99;
        // Only the left and right modifier keys are mapped. The generic ShiftKey, ControlKey and
        // Menu give 0, which is why KeyCapture first resolves them to a left or right variant.
        d[Keys.LControlKey] = 224; d[Keys.LShiftKey] = 225; d[Keys.LMenu] = 226;
        d[Keys.RControlKey] = 228; d[Keys.RShiftKey] = 229; d[Keys.RMenu] = 230;
        return d;
    }
    static readonly Dictionary<Keys, int> keyToSdl = BuildKeys();

    /// <summary>
    /// An unmapped key returns 0, the same value as "no key", and KeyCapture treats that as "keep
    /// waiting".
    /// </summary>
    public static int ToSdl(Keys k) { int s; return keyToSdl.TryGetValue(k, out s) ? s : 0; }

    public static string KeyName(int sc)
    {
        if (sc == 0) return "-";
        // These ranges undo the loops in BuildKeys: 26 gives 'A' + 22 = "W", 33 gives '1' + 3 =
        // "4", and 60 gives "F3".
        if (sc >= 4 && sc <= 29) return ((char)('A' + sc - 4)).ToString();
        if (sc >= 30 && sc <= 38) return ((char)('1' + sc - 30)).ToString();
        if (sc >= 58 && sc <= 69) return "F" + (sc - 57);
        if (sc >= 89 && sc <= 97) return "Num " + (sc - 88);
        switch (sc)
        {
            case 39: return "0"; case 40: return "Enter"; case 41: return "Esc"; case 42: return "Retroceso";
            case 43: return "Tab"; case 44: return "Espacio"; case 45: return "-"; case 46: return "=";
            case 47: return "["; case 48: return "]"; case 49: return "\\"; case 51: return ";";
            case 52: return "'"; case 53: return "`"; case 54: return ","; case 55: return ".";
            case 56: return "/"; case 57: return "Bloq Mayus"; case 73: return "Insert"; case 74: return "Inicio";
            case 75: return "RePag"; case 76: return "Supr"; case 77: return "Fin"; case 78: return "AvPag";
            case 79: return "Derecha"; case 80: return "Izquierda"; case 81: return "Abajo"; case 82: return "Arriba";
            case 84: return "Num /"; case 85: return "Num *"; case 86: return "Num -"; case 87: return "Num +";
            case 88: return "Num Enter"; case 98: return "Num 0"; case 99: return "Num .";
            case 224: return "Ctrl izq."; case 225: return "Shift izq."; case 226: return "Alt izq.";
            case 228: return "Ctrl der."; case 229: return "Shift der."; case 230: return "Alt der.";
        }
        return "tecla " + sc;
    }
}
