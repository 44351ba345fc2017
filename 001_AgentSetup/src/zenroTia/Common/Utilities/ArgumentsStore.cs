/*
 * Turns a flat argument array into a case-insensitive key/value map, pairing each token that
 * starts with the key prefix with the token right after it. Parsing happens once in the
 * constructor. Afterwards, derived classes read through GetValue or ContainsKey, which accept a
 * key with or without the prefix.
 */
using System;
using System.Collections.Generic;

namespace zenroTia.Common.Utilities
{
    public class ArgumentsStore
    {
        private const string defaultKeyLeadingPattern = @"-";

        private readonly string keyLeadingPattern;
        /// <summary>
        /// Keys are stored exactly as typed, prefix included, and compared ignoring case, so
        /// "-domain" and "-Domain" are one entry.
        /// </summary>
        private Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        protected ArgumentsStore(string[] args, string keyLeadingPattern)
        {
            // A null or empty pattern falls back to "-"; a null or empty args array leaves the map
            // empty.
            this.keyLeadingPattern = !String.IsNullOrEmpty(keyLeadingPattern) ? keyLeadingPattern : defaultKeyLeadingPattern;

            if (args != null && args.Length > 0)
                Initialize(args);
        }

        protected ArgumentsStore(string[] args)
        {
            this.keyLeadingPattern = defaultKeyLeadingPattern;

            if (args != null)
            {
                if (args.Length > 0)
                {
                    Initialize(args);
                }
            }
        }

        protected string KeyLeadingPattern { get { return this.keyLeadingPattern; } }

        /// <summary>
        /// Walks the tokens in pairs: "-Domain corp -UserName bob" stores "-Domain"→"corp" and
        /// "-UserName"→"bob". A token without the prefix in key position is skipped, and a key that
        /// is the last token is dropped. The first of duplicate keys wins, and a value that itself
        /// starts with the prefix is still taken as the value.
        /// </summary>
        private void Initialize(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string key = string.Empty;
                string value = string.Empty;

                if (!string.IsNullOrEmpty(args[i]))
                {
                    if (HasKeyLeadingPattern(args[i]))
                    {
                        if (i + 1 < args.Length)
                        {
                            key = args[i];
                            value = args[i + 1];

                            if (!values.ContainsKey(key))
                            {
                                values.Add(key, value);
                            }

                            //due to switch value increment
                            i = i + 1;
                        }
                    }
                }
            }
        }

        protected virtual bool ContainsKey(string key)
        {
            string finalKey;
            return DoesKeyExist(key, out finalKey);
        }

        /// <summary>
        /// Returns the stored value, which may be an empty string, or null when no form of the key
        /// matches.
        /// </summary>
        protected virtual string GetValue(string key)
        {
            string finalKey;

            if (DoesKeyExist(key, out finalKey))
            {
                //need not be null condition, since
                //the word itself can be taken for file path.
                return values[finalKey];
            }

            return null;
        }

        private bool HasKeyLeadingPattern(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            return key.StartsWith(keyLeadingPattern);
        }

        private string LoseKeyLeadingPattern(string key)
        {
            if (!HasKeyLeadingPattern((key)))
            {
                return key;
            }

            return key.Substring(keyLeadingPattern.Length);
        }

        private string GainKeyLeadingPattern(string key)
        {
            if (HasKeyLeadingPattern(key))
            {
                return key;
            }

            return keyLeadingPattern + key;
        }

        /// <summary>
        /// Tries three spellings in order: the key as given, with the prefix added, and with the
        /// prefix removed, so GetValue("Domain") finds a stored "-Domain" on the second try. With
        /// no match, or a null or empty key, finalKey is set to the input and the method returns
        /// false.
        /// </summary>
        private bool DoesKeyExist(string key, out string finalKey)
        {
            if(!string.IsNullOrEmpty(key))
            {
                if (values.ContainsKey(key))
                {
                    finalKey = key;
                    return true;
                }

                string keyWithGainedLeadingPattern = GainKeyLeadingPattern(key);

                if (values.ContainsKey(keyWithGainedLeadingPattern))
                {
                    finalKey = keyWithGainedLeadingPattern;
                    return true;
                }

                string keyWithLostLeadingPattern = LoseKeyLeadingPattern(key);

                if (values.ContainsKey(keyWithLostLeadingPattern))
                {
                    finalKey = keyWithLostLeadingPattern;
                    return true;
                }
            }

            finalKey = key;
            return false;
        }
    }
}
