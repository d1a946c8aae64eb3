/*
 * Checks Csv.Parse on mixed CSV text against the expected rows.
 */
using System.Linq;
using FrosthavenCZ;
using Xunit;

public class CsvTests
{
    [Fact]
    public void ParseFollowsTheRulesOfItsHeader()
    {
        // Quote marks in the middle of a field toggle quoting and are dropped, so x"y,z"w yields
        // the single field xy,zw.
        var rows = Csv.Parse("\uFEFFkey,CZ\r\na,\"b,c\"\n\nd,\"e\r\nf\"\"g\"\"\"\nx\"y,z\"w\n");
        Assert.Equal(new[]
        {
            new[] { "key", "CZ" },
            new[] { "a", "b,c" },
            new[] { "" },
            new[] { "d", "e\r\nf\"g\"" },
            new[] { "xy,zw" },
        }, rows.Select(r => r.ToArray()));
        Assert.Equal(new[] { new[] { "a", "b" } }, Csv.Parse("a,b").Select(r => r.ToArray()));
    }
}
