/*
 * Tests for NamingRule, which turns a photo's file name into season, model, colour, full SKU and
 * front/back kind in the modes "fields", "positions", "separator" and "regex". The tests also
 * cover its validation messages, the side keywords and season-code recognition. In the fields
 * rows, a part such as 150cm is not a season. The full SKU puts the season first, joined by "_",
 * whatever the season's position in the name.
 */
using DalraVel.Core;
using Xunit;

namespace DalraVel.Tests;

public class NamingRuleTests
{
    [Theory]
    // Fields: the season is found by its shape among the first three parts, wherever it sits.
    [InlineData("fields", "25D_M100_RED_front.jpg", "25D", "M100", "RED", "25D_M100", PhotoKind.Front)]
    [InlineData("fields", "M100_aw24_BLU_Retro.png", "aw24", "M100", "BLU", "aw24_M100", PhotoKind.Back)]
    [InlineData("fields", "M100_RED_back_150cm.jpg", null, "M100", "RED", "M100", PhotoKind.Back)]
    // Positions on "-": SKU 1, colour 2, season 3; the rest is the side.
    [InlineData("positions", "M100-RED-25D-front-2.jpg", "25D", "M100", "RED", "25D-M100", PhotoKind.Front)]
    [InlineData("separator", "M100-RED.jpg", null, "M100", "RED", "M100", PhotoKind.Other)]
    [InlineData("regex", "SS25 M100 red (back).jpg", "SS25", "M100", "red", "SS25_M100", PhotoKind.Back)]
    [InlineData("regex", "nothing.jpg", null, null, null, "nothing", PhotoKind.Other)]
    public void ParsesFileNamesInEachMode(string mode, string name, string? season, string? model, string? color, string sku, PhotoKind kind)
    {
        // A single pattern serves every row, and only the regex mode reads it. Its groups match
        // the name without the extension: "SS25 M100 red (back).jpg" gives SS25, M100, red and
        // back, and "nothing.jpg" does not match, so the name without its extension becomes the
        // SKU and the kind is Other.
        var rule = new NamingRule { Mode = mode, Pattern = @"^(?<season>\w+) (?<model>\w+) (?<colour>\w+) \((?<kind>\w+)\)$" };
        // The "positions" and "separator" modes both read parts by position. In "M100-RED.jpg"
        // there is no third part, so the season is null.
        if (NamingRule.UsesPositions(mode))
        {
            rule.Separator = "-";
            (rule.SkuPosition, rule.ColorPosition, rule.SeasonPosition) = (1, 2, 3);
        }

        var path = Path.Combine(Path.GetTempPath(), name);
        // The fields rows go through PhotoNameParser.FromFile, so the rule built above is not used
        // for them.
        var photo = mode == NamingRule.ModeFields ? PhotoNameParser.FromFile(path) : rule.Parse(path);
        Assert.Equal((name, season, model, color, sku, kind), (photo.FileName, photo.SeasonPrefix, photo.ModelCode, photo.ColorCode, photo.FullSku, photo.Kind));
    }

    [Theory]
    [InlineData("fields", "_", "", 1, 2, 3, 3, "")]
    [InlineData("fields", "", "", 1, 2, 3, 3, "Enter a separator character.")]
    [InlineData("regex", "", " ", 1, 2, 3, 3, "Enter a regular expression pattern.")]
    [InlineData("regex", "", "(?<sku>.+)", 1, 2, 3, 3, "The pattern must contain a (?<model>...) group.")]
    [InlineData("regex", "", "(?<model>.+", 1, 2, 3, 3, "Invalid regular expression")]
    [InlineData("regex", "", "(?<MODEL>.+)", 1, 2, 3, 0, "Season prefix length must be between 1 and 32.")]
    [InlineData("positions", "_", "", 0, 2, 0, 3, "")]
    [InlineData("positions", "", "", 1, 2, 3, 3, "Enter a separator character.")]
    [InlineData("positions", "_", "", 1, 0, 3, 3, "Enter the position of the SKU.")]
    [InlineData("positions", "_", "", 33, 2, 3, 3, "Positions must be between 1 and 32.")]
    [InlineData("positions", "_", "", 1, 2, -1, 3, "Positions must be between 1 and 32.")]
    [InlineData("positions", "_", "", 2, 2, 3, 3, "Season and SKU cannot share the same position.")]
    [InlineData("positions", "_", "", 1, 2, 2, 3, "Color and SKU cannot share the same position.")]
    [InlineData("positions", "_", "", 3, 2, 3, 3, "Season and Color cannot share the same position.")]
    public void ValidatesEachMode(string mode, string separator, string pattern, int season, int sku, int color, int prefix, string expected)
    {
        var rule = new NamingRule { Mode = mode, Separator = separator, Pattern = pattern, SeasonPosition = season, SkuPosition = sku, ColorPosition = color, SeasonPrefixLength = prefix };
        Assert.Equal(expected.Length == 0, rule.Validate(out var error));
        // Split(':') keeps only the text before a colon, so a regex error is compared by its fixed
        // prefix, without the parser's detail.
        Assert.Equal(expected, error.Split(':')[0]);
    }

    /// <summary>
    /// Blank token lists fall back to built-in words such as back and front, and words match whole
    /// parts: "backpack" is Other. When both words appear, Front is expected. Custom lists split on
    /// ";" and "|", match in any case and replace the defaults, so "front" is then Other.
    /// </summary>
    [Theory]
    [InlineData("", " ", "m100_back.jpg", PhotoKind.Back)]
    [InlineData("", "", "backpack.jpg", PhotoKind.Other)]
    [InlineData("", "", "M100 Back FRONT", PhotoKind.Front)]
    [InlineData("", "", "backback_back", PhotoKind.Back)]
    [InlineData("vorne", "hinten;rueck|x", "M100-HINTEN", PhotoKind.Back)]
    [InlineData("vorne", "hinten", "m100_front", PhotoKind.Other)]
    public void ClassifiesTheSideByFrontAndBackWords(string front, string back, string text, PhotoKind expected)
    {
        Assert.Equal(expected, new NamingRule { FrontTokens = front, BackTokens = back }.ClassifyKind(text));
    }

    /// <summary>
    /// The codes accepted here have two to four digits next to one or two letters, in either order.
    /// 150cm and M100 are refused by the rule, and null is refused.
    /// </summary>
    [Theory]
    [InlineData("25D", true)]
    [InlineData("24ai", true)]
    [InlineData("AW24", true)]
    [InlineData("SS2025", true)]
    [InlineData("150cm", false)]
    [InlineData("M100", false)]
    [InlineData(null, false)]
    public void RecognisesSeasonCodes(string? value, bool expected)
    {
        Assert.Equal(expected, NamingRule.IsSeasonCode(value));
    }
}
