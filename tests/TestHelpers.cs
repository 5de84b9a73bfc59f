using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Forms, L.En, Builder and the environment are shared state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class T
{
    const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>A field or property of an object, or of a type for a static one.</summary>
    public static V Get<V>(object o, string name)
    {
        Type t = o as Type ?? o.GetType();
        object target = o is Type ? null : o;
        FieldInfo f = t.GetField(name, All);
        return (V)(f != null ? f.GetValue(target) : t.GetProperty(name, All).GetValue(target, null));
    }

    public static void Set(object o, string name, object value)
    {
        Type t = o as Type ?? o.GetType();
        t.GetField(name, All).SetValue(o is Type ? null : o, value);
    }

    public static object Call(object o, string name, params object[] args)
    {
        Type t = o as Type ?? o.GetType();
        try { return t.GetMethod(name, All).Invoke(o is Type ? null : o, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    /// <summary>The control of that type and text, anywhere inside parent.</summary>
    public static C Find<C>(Control parent, string text) where C : Control
    {
        foreach (Control c in parent.Controls)
        {
            if (c is C && c.Text == text) return (C)c;
            var inner = Find<C>(c, text);
            if (inner != null) return inner;
        }
        return null;
    }

    public static string Dir()
    {
        string d = Path.Combine(Path.GetTempPath(), "ac4-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Runs a, closing every message box it opens; returns their texts.</summary>
    public static List<string> Dialogs(Action a)
    {
        var seen = new List<string>();
        using (var timer = new Timer { Interval = 100 })
        {
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    // Mono's MessageBox keeps its message in this field.
                    FieldInfo text = f.GetType().GetField("msgbox_text", All);
                    seen.Add(text != null ? (string)text.GetValue(f) : f.Text);
                    f.Close();
                }
            };
            timer.Start();
            a();
        }
        return seen;
    }

    /// <summary>
    /// An ISO9660 image holding the given files in its root directory: 16 empty sectors, the
    /// primary volume descriptor, the root directory, then each file from its own sector.
    /// </summary>
    public static byte[] Iso(params KeyValuePair<string, byte[]>[] files)
    {
        const int S = 2048;
        int lba = 18;
        var dir = new MemoryStream();
        var extents = new List<int>();
        foreach (var f in files)
        {
            byte[] name = Encoding.ASCII.GetBytes(f.Key + ";1");
            var rec = new byte[33 + name.Length + (name.Length % 2 == 0 ? 1 : 0)];
            rec[0] = (byte)rec.Length;
            BitConverter.GetBytes(lba).CopyTo(rec, 2);
            BitConverter.GetBytes(f.Value.Length).CopyTo(rec, 10);
            rec[32] = (byte)name.Length;
            name.CopyTo(rec, 33);
            dir.Write(rec, 0, rec.Length);
            extents.Add(lba);
            lba += (f.Value.Length + S - 1) / S;
        }
        var iso = new byte[lba * S];
        byte[] pvd = new byte[S];
        pvd[0] = 1; Encoding.ASCII.GetBytes("CD001").CopyTo(pvd, 1); pvd[6] = 1;
        BitConverter.GetBytes(lba).CopyTo(pvd, 80);
        BitConverter.GetBytes((ushort)S).CopyTo(pvd, 128);
        pvd[156] = 34;
        BitConverter.GetBytes(17).CopyTo(pvd, 158);
        BitConverter.GetBytes(S).CopyTo(pvd, 166);
        pvd.CopyTo(iso, 16 * S);
        dir.ToArray().CopyTo(iso, 17 * S);
        for (int i = 0; i < files.Length; i++) files[i].Value.CopyTo(iso, extents[i] * S);
        return iso;
    }

    public static KeyValuePair<string, byte[]> F(string name, byte[] data) { return new KeyValuePair<string, byte[]>(name, data); }
    public static KeyValuePair<string, byte[]> F(string name, string text) { return F(name, Encoding.ASCII.GetBytes(text)); }

    /// <summary>The executable that SYSTEM.CNF names, at the size the disc check wants, but not the game's.</summary>
    public static byte[] WrongExe() { return new byte[InstallerCore.ElfSize]; }

    public static string Cnf = "BOOT2 = cdrom0:\\SLUS_201.52;1\nVER = 1.00\n";
}
