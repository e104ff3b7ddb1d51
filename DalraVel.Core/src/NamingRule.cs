using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalraVel.Core
{
    /// <summary>
    /// Describes how a photo file name carries its SKU, colours, side and season. Apparel product
    /// photographers each settled on their own convention; a rule is what turns that convention back
    /// into fields DalraVel can search and display. Three modes are available:
    /// <list type="bullet">
    /// <item><description><b>Fields</b> take a season code, when one of the first three parts has
    /// that shape, then the SKU and the colour in order; the remaining parts name the side.</description></item>
    /// <item><description><b>Positions</b> name which part of the stem is the season, the SKU and the
    /// colour by number, and treat everything after the last of them as the side.</description></item>
    /// <item><description><b>Regex</b> lets the user supply a pattern with <c>model</c> and, optionally,
    /// <c>colour</c>, <c>kind</c> and <c>season</c> groups.</description></item>
    /// </list>
    /// </summary>
    public sealed class NamingRule
    {
        public const string ModeFields = "fields";
        public const string ModePositions = "positions";
        public const string ModeRegex = "regex";

        public const string DefaultSeparator = "_";
        public const string DefaultFrontTokens = "fronte, front";
        public const string DefaultBackTokens = "retro, back";
        public const int DefaultSeasonPrefixLength = 3;

        /// <summary>
        /// Position meaning that the part is not present in the file name.
        /// </summary>
        public const int NoPosition = 0;

        /// <summary>Mode name saved by older versions; it is read as the position mode.</summary>
        public const string LegacySeparatorMode = "separator";

        /// <summary>A new rule with the default settings.</summary>
        public static NamingRule Default
        {
            get
            {
                // Each call returns a new instance, so changing one never alters another's
                // settings or its cached regex.
                return new NamingRule();
            }
        }

        public string Mode { get; set; } = ModeFields;

        public string Separator { get; set; } = DefaultSeparator;

        public string Pattern { get; set; } = string.Empty;

        /// <summary>Comma separated tokens that count as the front, for example <c>fronte, front</c>.</summary>
        public string FrontTokens { get; set; } = DefaultFrontTokens;

        /// <summary>Comma separated tokens that count as the back of the garment.</summary>
        public string BackTokens { get; set; } = DefaultBackTokens;

        /// <summary>Letters kept when a full season code is shortened for the grouped view.</summary>
        public int SeasonPrefixLength { get; set; } = DefaultSeasonPrefixLength;

        /// <summary>Whether the file name carries a season code at all.</summary>
        public bool HasSeason { get; set; } = true;

        /// <summary>Whether the file name carries a colour code at all.</summary>
        public bool HasColor { get; set; } = true;

        /// <summary>1 based position of the season token in the position mode; 0 when absent.</summary>
        public int SeasonPosition { get; set; } = 1;

        /// <summary>1 based position of the SKU token in the position mode; 0 when absent.</summary>
        public int SkuPosition { get; set; } = 2;

        /// <summary>1 based position of the colour token in the position mode; 0 when absent.</summary>
        public int ColorPosition { get; set; } = 3;

        /// <summary>Reads one file back into searchable fields, using this rule.</summary>
        public PhotoRecord Parse(string fullPath)
        {
            // FileInfo does not require the file to exist; a missing file parses with length 0 and
            // DateTime.MinValue.
            return Parse(new FileInfo(fullPath));
        }

        /// <summary>Reads one file back into searchable fields, using this rule.</summary>
        public PhotoRecord Parse(FileInfo fileInfo)
        {
            ArgumentNullException.ThrowIfNull(fileInfo);

            string stem = Path.GetFileNameWithoutExtension(fileInfo.Name);
            string? season = null;
            string? model = null;
            string? color = null;
            string? kindToken = null;

            if (string.Equals(Mode, ModeRegex, StringComparison.OrdinalIgnoreCase))
            {
                ParseWithRegex(stem, out season, out model, out color, out kindToken);
            }
            else if (UsesPositions(Mode))
            {
                ParseWithPositions(stem, out season, out model, out color, out kindToken);
            }
            else
            {
                ParseWithFields(stem, out season, out model, out color, out kindToken);
            }

            // Example: season "25D", model "M100" and separator "_" give "25D_M100"; with no
            // season the full SKU is the model, or the stem when no model was found.
            string fullSku = season == null || model == null
                ? (model ?? stem)
                : season + NormalizedSeparator + model;

            long length = 0;
            DateTime modified = DateTime.MinValue;
            if (fileInfo.Exists)
            {
                length = fileInfo.Length;
                modified = fileInfo.LastWriteTimeUtc;
            }

            return new PhotoRecord(
                fileInfo.Name,
                fileInfo.FullName,
                season,
                fullSku,
                model,
                color,
                ClassifyKind(kindToken ?? fileInfo.Name),
                length,
                modified);
        }

        /// <summary>Works out which side of a garment a piece of text refers to.</summary>
        public PhotoKind ClassifyKind(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return PhotoKind.Other;
            }

            string lowered = text.ToLowerInvariant();
            // Front tokens are tried first, so a name holding both a front and a back word is
            // classed as the front.
            foreach (string token in SplitTokens(FrontTokens, DefaultFrontTokens))
            {
                if (ContainsToken(lowered, token))
                {
                    return PhotoKind.Front;
                }
            }

            foreach (string token in SplitTokens(BackTokens, DefaultBackTokens))
            {
                if (ContainsToken(lowered, token))
                {
                    return PhotoKind.Back;
                }
            }

            return PhotoKind.Other;
        }

        /// <summary>Checks the rule for mistakes that would make every parse fail.</summary>
        public bool Validate(out string error)
        {
            if (string.Equals(Mode, ModeRegex, StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(Pattern))
                {
                    error = "Enter a regular expression pattern.";
                    return false;
                }

                try
                {
                    var validation = new Regex(Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
                    string[] groups = validation.GetGroupNames();
                    bool hasModel = false;
                    foreach (string group in groups)
                    {
                        if (string.Equals(group, "model", StringComparison.OrdinalIgnoreCase))
                        {
                            hasModel = true;
                            break;
                        }
                    }

                    if (!hasModel)
                    {
                        error = "The pattern must contain a (?<model>...) group.";
                        return false;
                    }
                }
                catch (ArgumentException ex)
                {
                    error = "Invalid regular expression: " + ex.Message;
                    return false;
                }
            }
            else if (UsesPositions(Mode))
            {
                if (string.IsNullOrEmpty(Separator))
                {
                    error = "Enter a separator character.";
                    return false;
                }

                if (SkuPosition < 1)
                {
                    error = "Enter the position of the SKU.";
                    return false;
                }

                // A season or colour position of 0 means absent and passes; above 32 is refused.
                if (SeasonPosition < 0 || ColorPosition < 0 || SeasonPosition > 32 || SkuPosition > 32 || ColorPosition > 32)
                {
                    error = "Positions must be between 1 and 32.";
                    return false;
                }

                if (SeasonPosition > 0 && SeasonPosition == SkuPosition)
                {
                    error = "Season and SKU cannot share the same position.";
                    return false;
                }

                if (ColorPosition > 0 && ColorPosition == SkuPosition)
                {
                    error = "Color and SKU cannot share the same position.";
                    return false;
                }

                if (SeasonPosition > 0 && ColorPosition > 0 && SeasonPosition == ColorPosition)
                {
                    error = "Season and Color cannot share the same position.";
                    return false;
                }
            }
            else if (string.IsNullOrEmpty(Separator))
            {
                error = "Enter a separator character.";
                return false;
            }

            if (SeasonPrefixLength < 1 || SeasonPrefixLength > 32)
            {
                error = "Season prefix length must be between 1 and 32.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        public NamingRule Clone()
        {
            return new NamingRule
            {
                Mode = Mode,
                Separator = Separator,
                Pattern = Pattern,
                FrontTokens = FrontTokens,
                BackTokens = BackTokens,
                SeasonPrefixLength = SeasonPrefixLength,
                HasSeason = HasSeason,
                HasColor = HasColor,
                SeasonPosition = SeasonPosition,
                SkuPosition = SkuPosition,
                ColorPosition = ColorPosition
            };
        }

        private string NormalizedSeparator
        {
            get
            {
                // Only the first character of the separator is used; an empty one falls back to
                // the underscore.
                return string.IsNullOrEmpty(Separator) ? DefaultSeparator : Separator.Substring(0, 1);
            }
        }

        /// <summary>Whether the mode stores tokens at fixed positions rather than relying on fields.</summary>
        public static bool UsesPositions(string? mode)
        {
            return string.Equals(mode, ModePositions, StringComparison.OrdinalIgnoreCase)
                || string.Equals(mode, LegacySeparatorMode, StringComparison.OrdinalIgnoreCase);
        }

        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
        private static readonly Regex SeasonShape = new Regex(
            @"^(?:\d{2}[A-Za-z]{1,2}|(?:SS|AW|FW|PE|AI|HS|CR)\d{2}(?:\d{2})?)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            RegexTimeout);

        /// <summary>
        /// Whether a part of a file name has the shape of a season code, such as "25D", "24AI" or
        /// "AW24". Case is ignored, as in every other check in this class. Measurements such as 150cm
        /// do not match.
        /// </summary>
        public static bool IsSeasonCode(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            try
            {
                return SeasonShape.IsMatch(value);
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
        }

        private void ParseWithFields(string stem, out string? season, out string? model, out string? color, out string? kindToken)
        {
            season = null;
            model = null;
            color = null;
            kindToken = null;

            string[] parts = stem.Split(NormalizedSeparator[0], FrameworkPolyfills.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return;
            }

            // The season is recognised by its shape among the first three parts, so that it is not
            // taken as the SKU.
            int seasonIndex = -1;
            if (HasSeason)
            {
                // Only the first three parts are searched, so a season-shaped part later in the
                // name is read as a normal part.
                int searched = Math.Min(3, parts.Length);
                for (int index = 0; index < searched; index++)
                {
                    if (IsSeasonCode(parts[index]))
                    {
                        seasonIndex = index;
                        season = parts[index];
                        break;
                    }
                }
            }

            int lastParsed = seasonIndex;
            // The model is the first part that is not the season, even when that part sits before
            // the season.
            for (int index = 0; index < parts.Length; index++)
            {
                if (index == seasonIndex)
                {
                    continue;
                }

                model = parts[index];
                lastParsed = index;
                break;
            }

            if (HasColor)
            {
                // The colour comes from after the model, skipping the season; when HasColor is
                // false these parts join the kind token.
                for (int index = lastParsed + 1; index < parts.Length; index++)
                {
                    if (index == seasonIndex)
                    {
                        continue;
                    }

                    color = parts[index];
                    lastParsed = index;
                    break;
                }
            }

            if (lastParsed + 1 < parts.Length)
            {
                kindToken = string.Join(NormalizedSeparator, parts.Skip(lastParsed + 1).ToArray());
            }
        }

        private void ParseWithPositions(string stem, out string? season, out string? model, out string? color, out string? kindToken)
        {
            season = null;
            model = null;
            color = null;
            kindToken = null;

            string[] parts = stem.Split(NormalizedSeparator[0], FrameworkPolyfills.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return;
            }

            season = ValueAt(parts, SeasonPosition);
            model = ValueAt(parts, SkuPosition);
            color = ValueAt(parts, ColorPosition);

            // Everything after the highest configured position is the kind text; example:
            // positions 1, 2, 3 on "25D_M100_RED_front" leave "front".
            int used = Math.Max(Math.Max(SeasonPosition, SkuPosition), ColorPosition);
            if (used > 0 && used < parts.Length)
            {
                kindToken = string.Join(NormalizedSeparator, parts.Skip(used).ToArray());
            }
        }

        private static string? ValueAt(string[] parts, int position)
        {
            if (position <= 0 || position > parts.Length)
            {
                return null;
            }

            string value = parts[position - 1];
            // RemoveEmptyEntries already drops empty parts, so this check is only a guard.
            return value.Length == 0 ? null : value;
        }

        private void ParseWithRegex(string stem, out string? season, out string? model, out string? color, out string? kindToken)
        {
            season = null;
            model = null;
            color = null;
            kindToken = null;

            Regex? regex = GetCompiledRegex();
            if (regex == null)
            {
                return;
            }

            Match match;
            try
            {
                // The 250 ms timeout limits a user pattern that backtracks badly; a timed-out name
                // parses as an unmatched one.
                match = regex.Match(stem);
            }
            catch (RegexMatchTimeoutException)
            {
                return;
            }

            if (!match.Success)
            {
                return;
            }

            season = GroupValue(match, "season");
            model = GroupValue(match, "model");
            // Both spellings of the colour group are accepted, and "color" wins when both match.
            color = GroupValue(match, "color") ?? GroupValue(match, "colour");
            kindToken = GroupValue(match, "kind");
        }

        private Regex? _compiled;
        private string? _compiledPattern;

        private Regex? GetCompiledRegex()
        {
            if (string.IsNullOrWhiteSpace(Pattern))
            {
                return null;
            }

            // The compiled regex is reused until Pattern changes; the cache is unguarded, so one
            // rule should not parse on several threads at once.
            if (_compiled != null && string.Equals(_compiledPattern, Pattern, StringComparison.Ordinal))
            {
                return _compiled;
            }

            try
            {
                _compiled = new Regex(Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexTimeout);
                _compiledPattern = Pattern;
                return _compiled;
            }
            catch (ArgumentException)
            {
                // An invalid pattern is not cached, so each parse tries to build it again and gets
                // no match.
                _compiled = null;
                _compiledPattern = null;
                return null;
            }
        }

        private static string? GroupValue(Match match, string name)
        {
            // Validate accepts the group names in any case, so a group named in another case is
            // read too.
            Group group = match.Groups.Cast<Group>().FirstOrDefault(candidate => candidate.Success && string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase)) ?? match.Groups[name];
            return group.Success && group.Value.Length > 0 ? group.Value : null;
        }

        private static bool ContainsToken(string text, string token)
        {
            if (token.Length == 0)
            {
                return false;
            }

            int start = 0;
            while (start <= text.Length - token.Length)
            {
                int index = text.IndexOf(token, start, StringComparison.Ordinal);
                if (index < 0)
                {
                    return false;
                }

                // A match must stand apart from letters and digits, so "back" matches in
                // "m100_back" but not in "backpack".
                bool leftBounded = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
                int end = index + token.Length;
                bool rightBounded = end >= text.Length || !char.IsLetterOrDigit(text[end]);
                if (leftBounded && rightBounded)
                {
                    return true;
                }

                // Searching resumes one character on, so a later bounded occurrence can still be
                // found.
                start = index + 1;
            }

            return false;
        }

        private static List<string> SplitTokens(string? value, string fallback)
        {
            // A blank token list uses the defaults, so the front and back words can never be
            // turned off entirely.
            string source = string.IsNullOrWhiteSpace(value) ? fallback : value;
            // Commas, semicolons, bars, spaces and tabs all separate tokens, so one token cannot
            // contain a space.
            string[] raw = source.Split(new[] { ',', ';', '|', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            var list = new List<string>(raw.Length);
            foreach (string item in raw)
            {
                string token = item.Trim().ToLowerInvariant();
                if (token.Length > 0)
                {
                    list.Add(token);
                }
            }

            return list;
        }
    }
}
