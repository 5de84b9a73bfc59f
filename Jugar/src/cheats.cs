/*
 * Moves cheats between three forms: the .pnach library read by Load and rewritten by Save, text
 * typed by the user that Parse turns into patch lines, and the mods/cheats folder that WriteMod
 * builds from the enabled entries. A Cheat holds only a name, an enabled flag and its patch lines,
 * so any other line in the library is lost after a Load then Save. Parse reports bad lines in the
 * caller's errors list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Un cheat de la biblioteca en formato .pnach: secciones [Nombre], enabled=0/1 y lineas patch=.
/// </summary>
class Cheat
{
    public bool Enabled;
    public string Name = "";
    public List<string> Patches = new List<string>();
}

static class Cheats
{
    /// <summary>Lee los cheats de una biblioteca .pnach; si el fichero no existe la lista queda vacia.</summary>
    public static List<Cheat> Load(string path)
    {
        var list = new List<Cheat>();
        if (!File.Exists(path)) return list;
        Cheat cur = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("//") || line.StartsWith("#")) continue;
            // A bracketed line always starts a new cheat, even when the name repeats, so
            // duplicates stay as separate entries.
            if (line.StartsWith("[") && line.EndsWith("]")) { cur = new Cheat { Name = line.Substring(1, line.Length - 2).Trim() }; list.Add(cur); continue; }
            // Lines before the first section have no cheat to belong to and are skipped.
            if (cur == null) continue;
            // Any value other than exactly "1" after trimming, such as "true", leaves the cheat
            // disabled.
            if (line.StartsWith("enabled=")) cur.Enabled = line.Substring(8).Trim() == "1";
            else if (line.StartsWith("patch=")) cur.Patches.Add(line.Substring(6).Trim());
        }
        return list;
    }

    /// <summary>Reescribe la biblioteca con los cheats tal como estan.</summary>
    public static void Save(string path, List<Cheat> list)
    {
        var sb = new StringBuilder();
        // Both header lines start with "//", which Load skips, so reading the file back gives the
        // same cheats.
        sb.AppendLine("// Biblioteca de cheats del launcher de configuracion (formato pnach).");
        sb.AppendLine("// Cada [seccion] es un cheat; enabled=1 lo activa en la proxima partida.");
        foreach (var c in list)
        {
            sb.AppendLine();
            sb.AppendLine("[" + c.Name + "]");
            sb.AppendLine("enabled=" + (c.Enabled ? "1" : "0"));
            foreach (string p in c.Patches) sb.AppendLine("patch=" + p);
        }
        File.WriteAllText(path, sb.ToString());
    }

    /// <summary>
    /// Escribe mods/cheats/patch.pnach con los cheats activados y devuelve cuantos se escribieron.
    /// </summary>
    public static int WriteMod(string modsDir, List<Cheat> list)
    {
        string dir = Path.Combine(modsDir, "cheats");
        Directory.CreateDirectory(dir);
        // A cheat that is enabled but has no patches is left out and not counted.
        var on = list.Where(c => c.Enabled && c.Patches.Count > 0).ToList();
        var sb = new StringBuilder();
        sb.AppendLine("gametitle=Ace Combat 04: Shattered Skies (SLUS-20152)");
        sb.AppendLine("// Generado por el launcher de configuracion. No editar: se reescribe al guardar.");
        foreach (var c in on)
        {
            sb.AppendLine();
            sb.AppendLine("// " + c.Name);
            foreach (string p in c.Patches) sb.AppendLine("patch=" + p);
        }
        File.WriteAllText(Path.Combine(dir, "patch.pnach"), sb.ToString());
        // mod.toml is written even when nothing is enabled, with enabled = false.
        File.WriteAllText(Path.Combine(dir, "mod.toml"),
            "name     = \"Cheats (launcher)\"\n" +
            "author   = \"launcher de configuracion\"\n" +
            "priority = 100\n" +
            "enabled  = " + (on.Count > 0 ? "true" : "false") + "\n" +
            "game     = \"SLUS-20152\"\n");
        return on.Count;
    }

    /// <summary>
    /// Convierte un texto del usuario en lineas .pnach. Acepta lineas patch= de cinco campos y
    /// codigos crudos de 8+8 cifras (tipos 0, 1 y 2: escrituras de byte, halfword y word).
    /// </summary>
    public static List<string> Parse(string text, List<string> errors)
    {
        var outp = new List<string>();
        int n = 0;
        foreach (string raw in text.Split('\n'))
        {
            // n counts every line, blank and comment lines included, so error numbers match the
            // lines the user typed.
            n++;
            // Trim also removes the '\r' left over when Windows line endings are split on '\n'
            // alone.
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("//") || line.StartsWith("#")) continue;
            if (line.StartsWith("patch=")) line = line.Substring(6).Trim();
            var csv = line.Split(',');
            if (csv.Length == 5)                       // parche pnach completo -- verbatim
            {
                // The five fields are only trimmed and joined again; their content is not checked.
                outp.Add(string.Join(",", csv.Select(x => x.Trim()).ToArray()));
                continue;
            }
            var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            uint w0, w1;
            // The first word must be exactly 8 hex digits, while the second only has to parse as a
            // uint.
            if (words.Length == 2 && words[0].Length == 8 && uint.TryParse(words[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out w0) && uint.TryParse(words[1], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out w1))
            {
                uint code = w0 >> 28;                  // 0: escritura byte, 1: halfword, 2: word
                string size = code == 2 ? "word" : code == 1 ? "short" : code == 0 ? "byte" : null;
                if (size == null) { errors.Add("linea " + n + ": tipo de codigo " + code.ToString("X") + " no admitido (solo 0, 1 y 2: escrituras de datos)"); continue; }
                // For example, "1012ABCD 0000FFFF" has type 1 and becomes
                // "1,EE,0012ABCD,short,0000FFFF": the top nibble is cleared from the address and
                // the value is cut to 16 bits.
                uint val = code == 2 ? w1 : code == 1 ? (w1 & 0xFFFF) : (w1 & 0xFF);
                outp.Add("1,EE," + (w0 & 0x0FFFFFFF).ToString("X8") + "," + size + "," + val.ToString("X8"));
                continue;
            }
            errors.Add("linea " + n + ": no es un parche pnach ni un codigo crudo de 8+8 cifras");
        }
        return outp;
    }
}
