/*
 * Checks the SQL text built from prefixed filter keys, ORDER BY building, integer-list parsing and
 * tracking-code generation.
 */
using RalneRex.Src.Utils;

namespace RalneRex.Tests;

public class UtilsTests
{
    [Fact]
    public void BuildWhereClause_turns_each_prefix_into_sql()
    {
        // Each prefix maps to one condition, joined by AND in key order. Quotes are doubled, and
        // end_ extends to 23:59:59.997. Persian digits and separators become 12500 and 12.5.
        // begin_ and finish_ escape % and _ and anchor the match. Keys that are not plain or
        // bracketed names, or that have blank values, are left out.
        var where = QueryBuilderUtils.BuildWhereClause(new()
        {
            ["equal_Name"] = "O'Hara",
            ["start_CreateDate"] = "2026-01-02",
            ["end_CreateDate"] = "2026-01-05",
            ["contains_Title"] = "tea",
            ["min_Price"] = "۱۲٬۵۰۰",
            ["max_Price"] = "١٢٫٥",
            ["or_Status"] = "new, paid",
            ["list_Id"] = "1,2",
            ["begin_Code"] = "5%_",
            ["finish_Code"] = "x",
            ["[Color]"] = "red",
            ["Name; DROP TABLE Users"] = "x",
            ["Blank"] = " "
        });

        Assert.Equal(
            "Name = N'O''Hara' AND CreateDate >= '2026-01-02' AND CreateDate <= '2026-01-05 23:59:59.997' AND "
            + @"Title LIKE N'%tea%' ESCAPE N'\'"
            + " AND Price >= 12500 AND Price <= 12.5 AND Status IN ('new', 'paid') AND Id IN ('1', '2')"
            + @" AND Code LIKE N'5\%\_%' ESCAPE N'\' AND Code LIKE N'%x' ESCAPE N'\' AND [Color] = 'red'",
            where);
    }

    [Fact]
    public void BuildOrderByClause_and_ParseIntegerList()
    {
        Assert.Equal("ORDER BY Name DESC, Id ASC",
            QueryBuilderUtils.BuildOrderByClause(new() { ["Name"] = "desc", ["Id"] = "up", ["Id;--"] = "asc" }));
        Assert.Equal("", QueryBuilderUtils.BuildOrderByClause(new()));
        Assert.Equal([1, 2, 3], QueryBuilderUtils.ParseIntegerList("1, 2,,3"));
        Assert.Empty(QueryBuilderUtils.ParseIntegerList("-1"));
    }

    [Fact]
    public void Tracking_codes_carry_their_prefixes_and_number()
    {
        // The prefix is cut to three letters, followed by the given number and eight digits; the
        // returned number is everything after the prefix.
        var (code, number) = TrackingCodeUtils.GenerateRandomCode("ORDER", 7);

        Assert.Matches("^ORD7[0-9]{8}$", code);
        Assert.Equal(long.Parse(code[3..]), number);
        Assert.Equal(12345, TrackingCodeUtils.ConvertCodeToNumber("TRK12345"));
        Assert.StartsWith("TRK1", TrackingCodeUtils.GenerateRandomCode("TRK", null).fullCode);
        Assert.Throws<ArgumentException>(() => TrackingCodeUtils.GenerateRandomCode("AB", 1));
        Assert.Throws<ArgumentException>(() => TrackingCodeUtils.ConvertCodeToNumber("TRK"));
    }
}
