/*
 * Loads the user-interface texts for the current UI culture from an embedded resource into a
 * key-to-text dictionary. When the culture has no texts, it logs this and falls back to English.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace IXVEVO.BRCU
{
    public class LocaleMessages
    {
        public Dictionary<string, string> Dictionary { get; private set; }

        public LocaleMessages(Logger logger)
        {
            CultureInfo culture = CultureInfo.CurrentUICulture;
            // The choice uses only the two-letter language, so fr-FR and fr-CA both read
            // Messages.fr.txt.
            Stream texts = typeof(LocaleMessages).Assembly.GetManifestResourceStream("Messages." + culture.TwoLetterISOLanguageName + ".txt");
            if (texts == null)
            {
                logger.Log("LocaleMessages", new Exception("No texts for the culture '" + culture.Name + "'; English is used."));
                texts = typeof(LocaleMessages).Assembly.GetManifestResourceStream("Messages.en.txt");
            }

            Dictionary = new Dictionary<string, string>();
            using (StreamReader reader = new StreamReader(texts))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int split = line.IndexOf('=');
                    if (split > 0)
                    {
                        // Splits at the first '=', so values may hold '='. Lines with no '=' or a
                        // leading one are skipped, and a repeated key keeps its last value.
                        Dictionary[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                }
            }
        }
    }
}
