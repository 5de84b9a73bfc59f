using System.Globalization;

/// <summary>The installer's own language, chosen from the OS rather than asked
/// for.</summary>
static class L
{
    /// <summary>
    /// Read once, when the class is first used: every UI language other than Spanish gets English.
    /// The wizard's language buttons set it afterwards.
    /// </summary>
    public static bool En = !CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
        .Equals("es", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>Spanish first, English after it, in the same call.</summary>
    public static string T(string es, string en) { return En ? en : es; }
}
