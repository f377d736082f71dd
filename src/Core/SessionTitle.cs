using System.Text.RegularExpressions;

namespace MegaMudManager.Core
{
    /// <summary>
    /// What a session window's title says about it, pulled out so the session's
    /// tab, and anything else that has to name it, can do it in one place.
    ///
    /// MegaMUD titles its session "&lt;character&gt; (&lt;class&gt;) [&lt;config&gt;]
    /// - MegaMUD" once you are logged in. The character's name is the thing the
    /// player knows a session by; before anyone has logged in there is nothing but
    /// the program's own name in the title.
    ///
    /// Pure text in, strings out - no window handles - so the part that matters is
    /// unit-tested without a desktop.
    /// </summary>
    /// <param name="Character">The logged-in character, or null before login.</param>
    /// <param name="ClassName">The character's class, e.g. "Magic User".</param>
    /// <param name="Config">MegaMUD's configuration name from the brackets, or null.</param>
    /// <param name="Raw">The title as it was. Kept whole, so nothing is ever lost
    /// to the interpretation.</param>
    public sealed record SessionTitle(string Character, string ClassName, string Config, string Raw)
    {
        // "<character> (<class>) [<config>] - MegaMUD". Spacing shifts between
        // MegaMUD builds, so the shape is matched rather than the wording.
        private static readonly Regex WithCharacter = new(
            @"(?<char>[^(\[\]]+?)\s*\((?<class>[^)]+)\)\s*\[(?<config>[^\]]+)\]",
            RegexOptions.Compiled);

        // Logged out: only the configuration in brackets.
        private static readonly Regex ConfigOnly = new(
            @"\[(?<config>[^\]]+)\]",
            RegexOptions.Compiled);

        // The program's name is not a character; anything that looks like the
        // program's own name is dropped.
        private static bool IsProgramName(string? text) =>
            text != null && (text.Contains("megamud", StringComparison.OrdinalIgnoreCase)
                          || text.Contains("megammud", StringComparison.OrdinalIgnoreCase));

        /// <summary>The character's name, or null when the "name" is MegaMUD's own.</summary>
        public string? CharacterName => IsProgramName(Character) ? null : Character;

        /// <summary>The configuration's name, or null when the "name" is MegaMUD's own.</summary>
        public string? ConfigName => IsProgramName(Config) ? null : Config;

        // A health percentage in front of the character's name ("45% Name"),
        // which is not part of the name.
        private static readonly Regex HealthPrefix = new(@"^\s*\d+%\s*", RegexOptions.Compiled);

        /// <summary>
        /// Reads a MegaMUD title. Never throws and never loses the input: a title we
        /// do not recognise comes back with everything null except <c>Raw</c>, and
        /// the caller falls back to it - which is just a tab that is always right.
        /// </summary>
        public static SessionTitle Parse(string? raw)
        {
            var title = raw ?? "";

            // The full shape is tried first, since ConfigOnly would also match a logged-in title
            // and lose the character.
            var match = WithCharacter.Match(title);
            if (match.Success)
            {
                var character = match.Groups["char"].Value.Trim();
                // A caption of the form "Prefix - Name": keep only the name.
                var dash = character.LastIndexOf(" - ", StringComparison.Ordinal);
                // Because this is LastIndexOf, "A - B - Name" keeps only "Name". The 3 skips the "
                // - " separator.
                if (dash >= 0) character = character[(dash + 3)..].Trim();

                // A leading health percentage is taken off, so the character's
                // name is what the session is matched by.
                character = HealthPrefix.Replace(
                    character, "").Trim();

                // A name that ends up empty after the dash and health prefix are removed is stored
                // as null, so HasCharacter is false even though the title had the full shape.
                return new SessionTitle(
                    Character: character.Length == 0 ? null : character,
                    ClassName: match.Groups["class"].Value.Trim(),
                    Config: match.Groups["config"].Value.Trim(),
                    Raw: title);
            }

            // Logged out: "MegaMUD - [Default Configuration]" once a configuration
            // is chosen, just "MegaMUD" before that.
            var configOnly = ConfigOnly.Match(title);
            // With only a bracketed configuration, Character and ClassName stay null. TabLabel
            // then falls back to Config.
            return configOnly.Success
                ? new SessionTitle(null, null, configOnly.Groups["config"].Value.Trim(), title)
                : new SessionTitle(null, null, null, title);
        }

        /// <summary>True once a character is actually logged in.</summary>
        public bool HasCharacter => !string.IsNullOrEmpty(CharacterName);

        /// <summary>
        /// The tab label: the character once logged in, otherwise the configuration,
        /// otherwise "MegaMUD".
        /// </summary>
        public string TabLabel =>
            HasCharacter ? (string.IsNullOrEmpty(ClassName) ? Character! : $"{Character} ({ClassName})")
            : !string.IsNullOrEmpty(Config) ? Config!
            : "MegaMUD";

        /// <summary>
        /// Everything the title carried, for a logout record: the character and the
        /// configuration on one line, falling back to the tab label when there is
        /// no configuration.
        /// </summary>
        public string Description =>
            HasCharacter && !string.IsNullOrEmpty(Config) ? $"{TabLabel} - {Config}" : TabLabel;
    }
}
