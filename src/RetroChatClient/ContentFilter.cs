/*
 * Decides whether a chat message should be blocked for listed words or for links to listed sites,
 * and can mask listed words. ContainsBlockedContent splits the message into words and undoes digit
 * and symbol substitutions in each. It tests each word against the word list both exactly and as a
 * substring, then checks multi-word entries against the whole message. Finally it scans URL-shaped
 * tokens for listed domain fragments. Both sets are static and can grow at runtime through
 * AddProfanity and AddAdultDomain.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace RetroChatClient
{
    public static class ContentFilter
    {
        /// <summary>
        /// The set's comparer makes lookups case-insensitive. Entries containing a space never
        /// match a single split word, so only the whole-message pass can catch them.
        /// </summary>
        private static readonly HashSet<string> profanityList = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "fuck", "shit", "damn", "bitch", "ass", "asshole", "bastard", "cunt",
            "dick", "pussy", "cock", "whore", "slut", "fag", "nigger", "retard",
            "penis", "piss", "crap", "motherfucker", "goddamn", "nigga", "cuck", "sped",
            "vagina", "rape", "hitler", "heil", "reich", "blackie", "sexdoll", "erection",
            "smd", "emp", "eyo", "tranny", "wetback", "kill yourself", "dyke", "pillowbiter", "kys"
        };

        /// <summary>
        /// Entries are matched as substrings of a lowercased URL, so a short entry also matches any
        /// URL that merely contains it.
        /// </summary>
        private static readonly HashSet<string> adultDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "pornhub", "xvideos", "xhamster", "redtube", "youporn", "xnxx", "porn", "xxx",
            "sex", "adult", "nude", "nsfw", "onlyfans", "chaturbate", "cam4", "livejasmin",
            "stripchat", "bongacams", "rule34", "wpd", "watchpeopledie", "liveleak"
        };

        private static readonly Regex urlRegex = new Regex(
            @"(https?://|www\.)[^\s]+",
            RegexOptions.IgnoreCase | RegexOptions.Compiled
        );

        public static bool ContainsBlockedContent(string message, out string reason)
        {
            reason = null;
            // A null or blank message is never blocked, and reason stays null.
            if (string.IsNullOrWhiteSpace(message)) return false;

            string[] words = message.Split(new[] { ' ', '.', ',', '?', ';', ':', '\n', '\r' },
                StringSplitOptions.RemoveEmptyEntries);

            foreach (string word in words)
            {
                // Trailing and leading '!' are trimmed before the substitution step, because
                // StripLeetSpeak would otherwise turn each '!' into 'i'.
                string cleanWord = StripLeetSpeak(word.Trim('!'));

                if (profanityList.Contains(cleanWord))
                {
                    reason = "Message contains profanity";
                    return true;
                }

                if (ContainsProfanityWithSubstitutions(cleanWord))
                {
                    reason = "Message contains profanity";
                    return true;
                }
            }

            // Spaces survive StripLeetSpeak, so multi-word entries can still be found inside the
            // cleaned whole message.
            string cleanMessage = StripLeetSpeak(message);
            if (profanityList.Any(bad => bad.Contains(' ') && cleanMessage.IndexOf(bad, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                reason = "Message contains profanity";
                return true;
            }

            MatchCollection urlMatches = urlRegex.Matches(message);
            foreach (Match match in urlMatches)
            {
                // The URL is lowercased because string.Contains is case-sensitive, unlike the
                // set's comparer.
                string url = match.Value.ToLower();
                foreach (string domain in adultDomains)
                {
                    if (url.Contains(domain))
                    {
                        reason = "Message contains blocked link";
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Splits on spaces only and keeps each word's first character, replacing the rest with
        /// asterisks. A listed five-character word becomes its first letter plus four asterisks.
        /// Unlike ContainsBlockedContent, this does only an exact lookup, after removing non-word
        /// characters.
        /// </summary>
        public static string CensorProfanity(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return message;

            string[] words = message.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                string cleanWord = StripLeetSpeak(words[i]);
                string alphaOnly = Regex.Replace(cleanWord, @"[^\w]", "");
                
                if (profanityList.Contains(alphaOnly))
                {
                    if (words[i].Length > 0)
                    {
                        words[i] = words[i][0] + new string('*', Math.Max(1, words[i].Length - 1));
                    }
                }
            }
            return string.Join(" ", words);
        }

        /// <summary>
        /// No replacement yields a character that a later replacement changes, so the order of
        /// these calls does not affect the result.
        /// </summary>
        private static string StripLeetSpeak(string word)
        {
            return word
                .Replace("@", "a")
                .Replace("4", "a")
                .Replace("3", "e")
                .Replace("1", "i")
                .Replace("!", "i")
                .Replace("0", "o")
                .Replace("$", "s")
                .Replace("5", "s")
                .Replace("7", "t")
                .Replace("+", "t");
        }

        private static bool ContainsProfanityWithSubstitutions(string word)
        {
            // \w keeps letters, digits and underscores. The lowercasing is needed for the
            // case-sensitive string.Contains below.
            string alphaOnly = Regex.Replace(word, @"[^\w]", "").ToLower();
            
            foreach (string bad in profanityList)
            {
                // Only entries longer than 3 characters are matched as substrings, so short
                // entries do not trip inside ordinary longer words.
                if (bad.Length > 3 && alphaOnly.Contains(bad))
                    return true;
                    
                // Digits that StripLeetSpeak leaves unmapped (2, 6, 8, 9) are removed. The
                // remainder must then match an entry exactly and be longer than 2 characters.
                string withoutDigits = Regex.Replace(alphaOnly, @"\d", "");
                if (withoutDigits.Length > 2 && profanityList.Contains(withoutDigits))
                    return true;
            }
            
            return false;
        }

        public static void AddProfanity(string word)
        {
            if (!string.IsNullOrWhiteSpace(word))
            {
                // The word is trimmed before adding. The HashSet ignores duplicates, comparing
                // without regard to case.
                profanityList.Add(word.Trim());
            }
        }

        public static void AddAdultDomain(string domain)
        {
            if (!string.IsNullOrWhiteSpace(domain))
            {
                adultDomains.Add(domain.Trim());
            }
        }
    }
}
