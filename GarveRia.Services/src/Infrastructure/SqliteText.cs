namespace GarveRia.Services.Infrastructure;

/// <summary>
/// Text folding for searches and duplicate checks written as <c>column.ToUpper() == value</c>.
/// </summary>
internal static class SqliteText
{
    /// <summary>
    /// Upper-cases ASCII letters only, as SQLite's upper() does, so a value compared in a query
    /// with column.ToUpper() is folded the same way on both sides: "Educación" becomes
    /// "EDUCACIóN" here and in the database, where ToUpperInvariant's "EDUCACIÓN" never matched.
    /// </summary>
    public static string Upper(string value)
        => string.Concat(value.Select(c => c is >= 'a' and <= 'z' ? (char)(c - 'a' + 'A') : c));
}
