/*
 * Maps a two-letter language code, given as ASCII bytes, to an entry in a fixed table of ten
 * languages with display names. Lookup is a linear scan with a case-insensitive comparison, so
 * "EN" finds English. Instances exist only inside the private table, so equal codes always return
 * the same object.
 */
using System;
using System.Text;

namespace FENLAFEN
{
    public class EMVLanguage
    {
        private static readonly EMVLanguage[] LANGUAGES =
        {
            new EMVLanguage("en", "English"),
            new EMVLanguage("de", "German"),
            new EMVLanguage("fr", "French"),
            new EMVLanguage("es", "Spanish"),
            new EMVLanguage("it", "Italian"),
            new EMVLanguage("pt", "Portuguese"),
            new EMVLanguage("nl", "Dutch"),
            new EMVLanguage("zh", "Chinese"),
            new EMVLanguage("ja", "Japanese"),
            new EMVLanguage("ko", "Korean")
        };

        private String m_code;

        private EMVLanguage(String code, String name)
        {
            m_code = code;
            Name = name;
        }

        public String Name { get; private set; }

        // The language of an ISO 639-1 code such as "en", given as its ASCII bytes; null when the
        // code is not in the table.
        public static EMVLanguage GetLanguage(byte[] code)
        {
            // Each byte becomes one character, so a padding byte or a code longer than two letters
            // makes every comparison fail and the result is null.
            String text = Encoding.ASCII.GetString(code);
            foreach (EMVLanguage language in LANGUAGES)
            {
                if (String.Equals(language.m_code, text, StringComparison.OrdinalIgnoreCase))
                {
                    return language;
                }
            }
            return null;
        }
    }
}
