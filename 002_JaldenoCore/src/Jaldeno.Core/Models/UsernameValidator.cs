using System;
using System.Text.RegularExpressions;

namespace Jaldeno.Core.Models
{
    /// <summary>
    /// Validated username for the global leaderboard. Canonical rules:
    /// 3-15 chars, alphanumeric + underscore + dash, must start and end
    /// with an alphanumeric character, no reserved names.
    /// "Cover" patterns (name contains reserved substring) are blocked.
    /// </summary>
    public static class UsernameValidator
    {
        public const int MinLength = 3;
        public const int MaxLength = 15;

        /// <summary>
        /// One alphanumeric at each end plus 1 to 13 middle characters gives 3 to 15 total,
        /// matching MinLength and MaxLength. Change {1,13} whenever those constants change. \z also
        /// rejects a trailing newline.
        /// </summary>
        private static readonly Regex UsernameRegex = new Regex(
            @"\A[a-zA-Z0-9][a-zA-Z0-9_-]{1,13}[a-zA-Z0-9]\z",
            RegexOptions.Compiled);

        private static readonly string[] ReservedNames = new[]
        {
            "player1", "player2", "bot", "admin", "system",
            "jaldeno", "you", "opponent",
            "jaldenoofficiel", "jaldenoofficial"
        };

        private static readonly string[] ReservedSubstrings = new[]
        {
            "jaldeno",
        };

        /// <summary>
        /// Letter-only words that must not start or end any run of letters
        /// within the username.
        /// </summary>
        private static readonly string[] ReservedWords = new[]
        {
            "admin", "modo", "moderat", "staff", "support"
        };

        /// <summary>Match runs of lowercase letters.</summary>
        private static readonly Regex LetterBlocks = new Regex(@"[a-z]+", RegexOptions.Compiled);

        /// <summary>
        /// Returns a machine-readable error code for the given username, or
        /// <see cref="UsernameError.None"/> when valid.
        /// </summary>
        public static UsernameError ValidateCode(string? username)
        {
            // The length checks run before the regex, so short or long names get a specific code
            // instead of InvalidCharacters.
            if (string.IsNullOrEmpty(username))
                return UsernameError.Required;

            if (username.Length < MinLength)
                return UsernameError.TooShort;

            if (username.Length > MaxLength)
                return UsernameError.TooLong;

            if (!UsernameRegex.IsMatch(username))
                return UsernameError.InvalidCharacters;

            // Lowercasing makes every reserved check case-insensitive, so "Admin" is blocked like
            // "admin".
            string lower = username.ToLowerInvariant();

            foreach (var reserved in ReservedNames)
            {
                if (lower == reserved)
                    return UsernameError.Reserved;
            }

            // The "jaldeno" substring also covers the reserved names that contain it, such as
            // "jaldenoofficiel" or "xjaldeno".
            foreach (var substring in ReservedSubstrings)
            {
                if (lower.Contains(substring))
                    return UsernameError.Reserved;
            }

            // Block if any letter-run inside the username starts or ends with a reserved word.
            foreach (Match block in LetterBlocks.Matches(lower))
            {
                foreach (var reservedWord in ReservedWords)
                {
                    if (block.Value.StartsWith(reservedWord, StringComparison.Ordinal)
                        || block.Value.EndsWith(reservedWord, StringComparison.Ordinal))
                        return UsernameError.Reserved;
                }
            }

            return UsernameError.None;
        }

        // French-flavored messages shown to users.
        public static string? FrenchMessage(UsernameError error) => error switch
        {
            UsernameError.None => null,
            UsernameError.Required => "Le pseudo est requis.",
            UsernameError.TooShort => $"Le pseudo doit contenir au moins {MinLength} caractères.",
            UsernameError.TooLong => $"Le pseudo ne peut pas dépasser {MaxLength} caractères.",
            UsernameError.InvalidCharacters => "Le pseudo doit commencer et finir par une lettre ou un chiffre, et ne peut contenir que des lettres, chiffres, tirets et underscores.",
            UsernameError.Reserved => "Ce pseudo est réservé.",
            UsernameError.Taken => "Ce pseudo est déjà pris.",
            _ => null,
        };

        /// <summary>
        /// Reverse-lookup: maps an existing French message back to its <see cref="UsernameError"/> code.
        /// Returns <see cref="UsernameError.None"/> if the message doesn't match any known one.
        /// Used by leaderboard endpoints that preserve a legacy JSON error shape.
        /// </summary>
        public static UsernameError ParseFrenchMessage(string? message)
        {
            if (string.IsNullOrEmpty(message))
                return UsernameError.None;

            var trimmed = message.Trim();
            // Matching is exact on the trimmed text. The TooShort and TooLong messages embed the
            // length constants, so changing those constants stops older stored messages from
            // parsing. Taken is never produced by ValidateCode but can still be parsed back.
            foreach (UsernameError code in new[]
            {
                UsernameError.Required, UsernameError.TooShort, UsernameError.TooLong,
                UsernameError.InvalidCharacters, UsernameError.Reserved, UsernameError.Taken,
            })
            {
                if (trimmed == FrenchMessage(code)) return code;
            }
            return UsernameError.None;
        }

        public static (bool isValid, string? error) Validate(string? username)
        {
            var code = ValidateCode(username);
            return code == UsernameError.None
                ? (true, null)
                : (false, FrenchMessage(code));
        }
    }
}
