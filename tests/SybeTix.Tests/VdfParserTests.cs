/*
 * Parses a small Steam-style libraryfolders text with nested blocks, an inline block, a comment
 * line and escaped backslashes, then checks lookups through the result.
 */
using BRITEZA.PlatformControl.Util;
using Xunit;

namespace SybeTix.Tests;

public class VdfParserTests
{
    [Fact]
    public void ParsesNestedLibraryFoldersAndEscapes()
    {
        var root = VdfParser.Parse(
            "\"libraryfolders\"\n{\n  \"0\"\n  {\n    \"path\"  \"C:\\\\Program Files (x86)\\\\Steam\"\n" +
            "    \"apps\" { \"730\" \"123\" }\n  }\n  // comment\n  \"1\" { \"path\" \"D:\\\\Games\" }\n}\n");

        var folders = root["libraryfolders"];
        Assert.Equal(@"C:\Program Files (x86)\Steam", folders["0"].GetString("path"));
        Assert.Equal("123", folders["0"]["apps"].GetString("730"));
        // Key lookup ignores case, and a missing block still yields a node whose GetString returns
        // null instead of throwing.
        Assert.Equal(@"D:\Games", folders["1"].GetString("PATH"));
        Assert.Null(folders["2"].GetString("path"));
    }
}
