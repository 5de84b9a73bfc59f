using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// Lectura y escritura de ac4_settings.ini conservando los comentarios: se abre, se cambian
/// pocos valores y se guarda todo lo demas tal cual.
/// </summary>
class Ini
{
    public readonly string Path;
    readonly List<string> lines = new List<string>();

    public Ini(string path)
    {
        Path = path;
        if (File.Exists(path)) lines.AddRange(File.ReadAllLines(path));
    }

    /// <summary>
    /// A ';' anywhere ends the value, so a value can never contain ';'; everything after it is
    /// treated as the inline comment.
    /// </summary>
    static string Strip(string l) { int i = l.IndexOf(';'); return (i < 0 ? l : l.Substring(0, i)).Trim(); }

    /// <summary>
    /// Linea del valor activo (no comentado) de key DENTRO de section. Con claves repetidas manda
    /// la ULTIMA, asi que es la que se muestra y se escribe.
    /// sectionEnd devuelve donde acabo la seccion (la ultima linea con contenido).
    /// </summary>
    int Find(string section, string key, out int sectionEnd)
    {
        string cur = ""; sectionEnd = -1; int hit = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            string t = lines[i].Trim();
            // Section names are compared exactly and case-sensitively: "[ video ]" yields " video
            // ", which will not match "video".
            if (t.StartsWith("[") && t.EndsWith("]")) { cur = t.Substring(1, t.Length - 2); continue; }
            if (cur != section) continue;
            // sectionEnd follows the last real entry, so new keys go after it. Blank and comment
            // lines trailing the section are skipped, since they usually introduce the next
            // section.
            if (t.Length > 0 && !t.StartsWith("#") && !t.StartsWith(";")) sectionEnd = i;
            else if (sectionEnd < 0) sectionEnd = i; // seccion aun sin contenido: insertar tras la primera linea
            string s = Strip(lines[i]);
            int eq = s.IndexOf('=');
            if (eq > 0 && s.Substring(0, eq).Trim() == key) hit = i;
        }
        return hit;
    }

    public string Get(string section, string key, string def)
    {
        int se, i = Find(section, key, out se);
        if (i < 0) return def;
        // The value is read from the stripped line, so any inline comment is never part of it.
        string s = Strip(lines[i]); int eq = s.IndexOf('='); return s.Substring(eq + 1).Trim();
    }
    public int GetInt(string section, string key, int def)
    {
        // The invariant culture keeps "0.5" readable on machines that use a decimal comma. A
        // missing or unparseable value returns def.
        int v; return int.TryParse(Get(section, key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
    }
    public float GetFloat(string section, string key, float def)
    {
        float v; return float.TryParse(Get(section, key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
    }

    /// <summary>
    /// Escribe el valor al final de la seccion (se anade la seccion si no existia) conservando
    /// el comentario de la linea que se sustituye cuando <paramref name="comment"/> es null.
    /// Las claves se escriben con formato "clave = valor".
    /// </summary>
    public void Set(string section, string key, string value, string comment)
    {
        int se, i = Find(section, key, out se);
        string cmt = comment;
        // A null comment keeps the existing inline comment. An empty string drops it, because the
        // check below requires Length > 0.
        if (i >= 0) { int h = lines[i].IndexOf(';'); if (h >= 0 && comment == null) cmt = lines[i].Substring(h + 1).Trim(); }
        // Example: key "fov" becomes "fov" plus 23 spaces, then " = ", then the value padded to 10
        // characters.
        string entry = key.PadRight(26) + " = " + value.PadRight(10) + (cmt != null && cmt.Length > 0 ? " ; " + cmt : "");
        if (i >= 0) lines[i] = entry;
        else if (se < 0) { lines.Add(""); lines.Add("[" + section + "]"); lines.Add(entry); }
        else lines.Insert(se + 1, entry);
    }
    public void SetInt(string section, string key, int v) { Set(section, key, v.ToString(CultureInfo.InvariantCulture), null); }
    /// <summary>
    /// The format is always six decimals: 1.5f is written as "1.500000".
    /// </summary>
    public void SetFloat(string section, string key, float v) { Set(section, key, v.ToString("0.000000", CultureInfo.InvariantCulture), null); }

    /// <summary>Guarda a traves de un fichero temporal; si falta la cabecera se escribe una.</summary>
    public void Save()
    {
        if (lines.Count == 0 || !lines[0].StartsWith("#"))
        {
            lines.Insert(0, "# Ace Combat 04 recompiled -- settings.");
            lines.Insert(1, "# Written by the in-game menu (F4) or the configuration launcher.");
        }
        // The temporary file is written first, so a failed write leaves the existing file
        // untouched. File.Move throws if the target exists, so the old file is deleted first.
        string tmp = Path + ".tmp";
        File.WriteAllLines(tmp, lines.ToArray());
        if (File.Exists(Path)) File.Delete(Path);
        File.Move(tmp, Path);
    }
}
