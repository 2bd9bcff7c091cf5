/*
 * Turns dictionaries of prefixed keys into query text. The prefix (start_, end_, contains_, or_,
 * list_ and others) picks the comparison, and the rest of the key names the column. BuildQuery
 * builds an expression with == comparisons and double-quoted literals, while BuildWhereClause
 * builds a SQL WHERE fragment with single-quoted escaped literals and columns checked by
 * IsSafeIdentifier and passed through MapColumn. BuildOrderByClause builds an ORDER BY clause, and
 * ParseIntegerList splits comma-separated integers. The builders join conditions with AND and
 * return an empty string when nothing applies.
 */
using System.Globalization;
using System.Text;


namespace RalneRex.Src.Utils;

public class QueryBuilderUtils
{
    /// <summary>
    /// Plain keys give equality, contains_ gives a Contains call, start_ and end_ give date bounds,
    /// and or_ or list_ give an OR group; e.g. {"or_status":"A,b"} yields (status == "a" || status
    /// == "b"). Keys matching several prefixes can add several conditions.
    /// </summary>
    public static string BuildQuery(Dictionary<string, string> filters)
    {
        if (filters == null)
            return string.Empty;
        // Only the first start_ and end_ values are parsed; if several start_ keys exist, each
        // gets that first date.
        var startDateVal = filters
            .Where(c => IsStartPredicate(c))
            .Select(c => c.Value)
            .FirstOrDefault();
        var endDateVal =
            filters.Where(c => IsEndPredicate(c)).Select(c => c.Value).FirstOrDefault();
        var startDate = ParseDate(startDateVal);
        var endDate = ParseDate(endDateVal);
        // Range-prefixed keys are excluded here; ExtractKey still drops text up to the first
        // underscore, so a plain key user_name compares name.
        var equalsCondition = filters
            .Where(a => !IsRangePredicate(a) && !string.IsNullOrWhiteSpace(a.Value))
            .Select(a => FormatCondition(a, "==", a.Value.ToLower().Trim()))
            .ToList();
        var containsCondition = filters
            .Where(a => IsContainsPredicate(a))
            .Where(a => !string.IsNullOrWhiteSpace(a.Value))
            .Select(a => FormatCondition(a, ".Contains", a.Value.ToLower().Trim(), true))
            .ToList();
        var startCondition = startDate.HasValue
            ? filters
                .Where(a => IsStartPredicate(a))
                .Where(a => !string.IsNullOrWhiteSpace(a.Value))
                .Select(a => FormatCondition(a, ">=", startDate.Value.ToString("yyyy-MM-dd")))
                .ToList()
            : new List<string>();
        // The upper bound is the last tick of the day, so a date D becomes D 23:59:59.9999999 and
        // includes the whole day.
        var endCondition = endDate.HasValue
            ? filters
                .Where(a => IsEndPredicate(a))
                .Where(a => !string.IsNullOrWhiteSpace(a.Value))
                .Select(a =>
                    FormatCondition(a, "<=", endDate.Value.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss.fffffff"))
                )
                .ToList()
            : new List<string>();
        var orCondition = filters
            .Where(a => IsOrPredicate(a) || IsListPredicate(a))
            .Where(a => !string.IsNullOrWhiteSpace(a.Value))
            .Select(a =>
            {
                // Only the whole value is trimmed, so spaces after commas stay inside each item,
                // e.g. "a, b" gives "a" and " b".
                var val = a.Value.ToLower().Trim().Split(',');
                return $"({string.Join(" || ", val.Select(v => FormatCondition(a, "==", v)))})";
            })
            .ToList();
        // Union drops duplicate condition strings before joining.
        var finalQuery = equalsCondition
            .Union(containsCondition)
            .Union(startCondition)
            .Union(endCondition)
            .Union(orCondition)
            .ToList();
        return string.Join(" AND ", finalQuery);
    }

    /// <summary>
    /// Case-insensitive rename table read by MapColumn; names not present pass through unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> ColumnAliasMap =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Quotes are doubled first, then backslash, %, _ and [ get a backslash so they match literally
    /// under the ESCAPE N'\' clauses; e.g. 50%_off becomes 50\%\_off.
    /// </summary>
    private static string EscapeLike(string input) =>
        EscapeSql(input)
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_")
            .Replace("[", "\\[");

    private static string EscapeSql(string input) => input.Replace("'", "''");

    /// <summary>
    /// Escapes backslashes and double quotes for the double-quoted literals BuildQuery writes.
    /// </summary>
    private static string EscapeLiteral(string input) => input.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Accepts letters, digits, underscore, dot and non-nested balanced brackets, e.g. [dbo].[Name]
    /// passes while "a b", "[[x]]" and "x]" fail.
    /// </summary>
    private static bool IsSafeIdentifier(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        var inBracket = false;
        foreach (var ch in name)
        {
            if (ch == '[')
            {
                if (inBracket)
                    return false;
                inBracket = true;
            }
            else if (ch == ']')
            {
                if (!inBracket)
                    return false;
                inBracket = false;
            }
            else if (!(char.IsLetterOrDigit(ch) || ch is '_' or '.'))
            {
                return false;
            }
        }

        return !inBracket;
    }

    /// <summary>
    /// Prefixes are tested in this order with case-sensitive StartsWith, unlike the
    /// case-insensitive checks BuildQuery uses; keys with no known prefix fall through to a plain
    /// equality.
    /// </summary>
    public static string BuildWhereClause(Dictionary<string, string> filters)
    {
        if (filters == null || filters.Count == 0)
            return string.Empty;
        var whereClauses = new List<string>();
        foreach (var filter in filters)
        {
            var key = filter.Key.Trim();
            var value = filter.Value.Trim();
            // The whole key, prefix included, must pass IsSafeIdentifier; a blank value drops the
            // filter.
            if (string.IsNullOrWhiteSpace(value) || !IsSafeIdentifier(key))
                continue;
            if (key.StartsWith("equal_"))
            {
                var column = MapColumn(key[6..]);
                whereClauses.Add($"{column} = N'{EscapeSql(value)}'");
            }
            else if (key.StartsWith("start_"))
            {
                var column = MapColumn(key[6..]);
                // A value that does not parse as a date drops the filter silently.
                if (DateTime.TryParse(value, out var date))
                    whereClauses.Add($"{column} >= '{date:yyyy-MM-dd}'");
            }
            else if (key.StartsWith("end_"))
            {
                var column = MapColumn(key[4..]);
                if (DateTime.TryParse(value, out var date))
                    whereClauses.Add($"{column} <= '{date:yyyy-MM-dd} 23:59:59.997'");
            }
            else if (key.StartsWith("contains_"))
            {
                var column = MapColumn(key[9..]);
                whereClauses.Add($"{column} LIKE N'%{EscapeLike(value)}%' ESCAPE N'\\'");
            }
            else if (key.StartsWith("min_"))
            {
                var column = MapColumn(key[4..]);
                // The number is normalised by TryParseNumber, so "۱,۲۰۰" becomes 1200.
                if (TryParseNumber(value, out var number))
                    whereClauses.Add($"{column} >= {number}");
            }
            else if (key.StartsWith("max_"))
            {
                var column = MapColumn(key[4..]);
                if (TryParseNumber(value, out var number))
                    whereClauses.Add($"{column} <= {number}");
            }
            else if (key.StartsWith("or_"))
            {
                var column = MapColumn(key[3..]);
                // Empty items are removed; each item is trimmed and single-quoted, e.g. "a, b"
                // gives IN ('a', 'b').
                var values = value
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => $"'{EscapeSql(v.Trim())}'");
                whereClauses.Add($"{column} IN ({string.Join(", ", values)})");
            }
            else if (key.StartsWith("list_"))
            {
                var column = MapColumn(key[5..]);
                var values = value
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => $"'{EscapeSql(v.Trim())}'");
                whereClauses.Add($"{column} IN ({string.Join(", ", values)})");
            }
            else if (key.StartsWith("begin_"))
            {
                var column = MapColumn(key[6..]);
                whereClauses.Add($"{column} LIKE N'{EscapeLike(value)}%' ESCAPE N'\\'");
            }
            else if (key.StartsWith("finish_"))
            {
                var column = MapColumn(key[7..]);
                whereClauses.Add($"{column} LIKE N'%{EscapeLike(value)}' ESCAPE N'\\'");
            }
            else
            {
                // With no prefix, the whole key is the column.
                var column = MapColumn(key);
                whereClauses.Add($"{column} = '{EscapeSql(value)}'");
            }
        }

        return string.Join(" AND ", whereClauses);
    }

    private static string MapColumn(string column) =>
        ColumnAliasMap.TryGetValue(column, out var mapped) ? mapped : column;

    /// <summary>
    /// Maps Extended Arabic-Indic and Arabic-Indic digits to ASCII, drops spaces, commas and the
    /// Arabic thousands separator, turns '.' and the Arabic decimal separator into '.', and rejects
    /// any other character.
    /// </summary>
    private static bool TryParseNumber(string input, out string number)
    {
        var sb = new StringBuilder();
        foreach (var ch in input)
        {
            if (ch is >= '0' and <= '9' or '-')
            {
                sb.Append(ch);
            }
            else if (ch is >= '\u06F0' and <= '\u06F9')
            {
                sb.Append((char)('0' + ch - '\u06F0'));
            }
            else if (ch is >= '\u0660' and <= '\u0669')
            {
                sb.Append((char)('0' + ch - '\u0660'));
            }
            else if (ch is ' ' or ',' or '\u066C')
            {
                // thousands separators — ignore (Farsi, Arabic, comma)
            }
            else if (ch is '.' or '\u066B')
            {
                sb.Append('.');
            }
            else
            {
                number = "";
                return false;
            }
        }

        // Invariant parsing rejects leftovers such as "1.2.3" or "--1", and the result is printed
        // back invariantly so it embeds as a plain SQL number.
        if (
            decimal.TryParse(
                sb.ToString(),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var value
            )
        )
        {
            number = value.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        number = "";
        return false;
    }

    /// <summary>
    /// Keys are used as written, without MapColumn; unsafe keys are skipped, and only a value of
    /// "desc" in any case gives DESC, everything else ASC.
    /// </summary>
    public static string BuildOrderByClause(Dictionary<string, string> orders)
    {
        if (orders == null || orders.Count == 0)
            return string.Empty;

        var clauses = orders
            .Where(o => !string.IsNullOrWhiteSpace(o.Key) && IsSafeIdentifier(o.Key))
            .Select(o =>
            {
                var direction = o.Value?.ToUpper() == "DESC" ? "DESC" : "ASC";
                return $"{o.Key} {direction}";
            })
            .ToList();

        return clauses.Count == 0 ? string.Empty : "ORDER BY " + string.Join(", ", clauses);
    }

    /// <summary>
    /// "-1" or blank input means no values; empty items are skipped, e.g. "3,,5" gives [3, 5], and
    /// int.Parse throws on non-numeric items.
    /// </summary>
    public static List<int> ParseIntegerList(string inputValue)
    {
        if (inputValue == "-1" || string.IsNullOrWhiteSpace(inputValue))
            return [];
        return inputValue
            .Split(',')
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(int.Parse)
            .ToList();
    }

    #region Helpers

    /// <summary>
    /// True for any prefix that has its own handling, so such keys never also produce an equality
    /// condition.
    /// </summary>
    private static bool IsRangePredicate(KeyValuePair<string, string> item) =>
        IsStartPredicate(item)
        || IsEndPredicate(item)
        || IsOrPredicate(item)
        || IsContainsPredicate(item)
        || IsListPredicate(item);

    private static bool IsStartPredicate(KeyValuePair<string, string> item) =>
        item.Key.StartsWith("start_", StringComparison.InvariantCultureIgnoreCase);

    private static bool IsEndPredicate(KeyValuePair<string, string> item) =>
        item.Key.StartsWith("end_", StringComparison.InvariantCultureIgnoreCase);

    private static bool IsOrPredicate(KeyValuePair<string, string> item) =>
        item.Key.StartsWith("or_", StringComparison.InvariantCultureIgnoreCase);

    private static bool IsContainsPredicate(KeyValuePair<string, string> item) =>
        item.Key.StartsWith("contains_", StringComparison.InvariantCultureIgnoreCase);

    private static bool IsListPredicate(KeyValuePair<string, string> item) =>
        item.Key.StartsWith("list_", StringComparison.InvariantCultureIgnoreCase);

    /// <summary>
    /// Keeps only the date part; unparseable or null input gives null.
    /// </summary>
    private static DateTime? ParseDate(string dateValue) =>
        DateTime.TryParse(dateValue, out var date) ? date.Date : null;

    /// <summary>
    /// E.g. key contains_title with ".Contains" and wrapping gives title.Contains("abc"); without
    /// wrapping, status == "a".
    /// </summary>
    private static string FormatCondition(
        KeyValuePair<string, string> filter,
        string operatorSymbol,
        string value,
        bool wrapWithFunction = false
    )
    {
        var key = ExtractKey(filter.Key);
        return !wrapWithFunction
            ? $"{key} {operatorSymbol} \"{EscapeLiteral(value)}\""
            : $"{key}{operatorSymbol}(\"{EscapeLiteral(value)}\")";
    }

    /// <summary>
    /// Splits at the first underscore only, so start_created_at yields created_at.
    /// </summary>
    private static string ExtractKey(string rawKey) =>
        rawKey.Contains('_') ? rawKey.Split('_', 2)[1] : rawKey;

    #endregion Helpers
}
