/*
 * Splits a raw swipe buffer into its three tracks, then takes PAN, name and expiration from track
 * 1, or from track 2 when track 1 lacks them. The tracks are found in sequence with a shared
 * index, so each search starts after the previous track's end sentinel.
 */
using System;
using System.Text;

namespace FENLAFEN
{
    // A swipe's tracks as ASCII text, in ISO 7813 layout: track 1 "%B" PAN "^" NAME "^" YYMM ... "?",
    // track 2 ";" PAN "=" YYMM ... "?", track 3 a further ";" ... "?".
    public class MTCardData : IMTCardData
    {
        public MTCardData(byte[] data)
        {
            Data = data;
            Track1 = Track2 = Track3 = PAN = Name = Expiration = "";

            String text = Encoding.ASCII.GetString(data).TrimEnd('\0');
            int index = 0;
            Track1 = getTrack(text, '%', ref index);
            Track2 = getTrack(text, ';', ref index);
            // When track 1 is missing, index stays 0, so the first ';' track in the buffer becomes
            // Track2 and the next one Track3.
            Track3 = getTrack(text, ';', ref index);

            String[] fields = Track1.Split('^');
            // For "%B4111^DOE/JOHN^2512101?" the fields are "%B4111", "DOE/JOHN" and "2512101?".
            // That gives PAN "4111", Name "DOE/JOHN" and Expiration "2512".
            if (fields.Length > 2 && fields[0].Length > 2)
            {
                PAN = fields[0].Substring(2);
                Name = fields[1];
                Expiration = getPrefix(fields[2], 4);
            }
            else
            {
                fields = Track2.Split('=');
                if (fields.Length > 1)
                {
                    // This drops the leading ';', so ";4111=2512?" gives PAN "4111" and Expiration
                    // "2512". An empty Track2 splits into a single field and skips this branch.
                    PAN = fields[0].Substring(1);
                    Expiration = getPrefix(fields[1], 4);
                }
            }
        }

        public byte[] Data { get; private set; }

        public String Track1 { get; private set; }

        public String Track2 { get; private set; }

        public String Track3 { get; private set; }

        public String PAN { get; private set; }

        public String Name { get; private set; }

        public String Expiration { get; private set; }

        // The next track from index on, from its start sentinel to its end sentinel '?'; "" when
        // there is none.
        private static String getTrack(String text, char startSentinel, ref int index)
        {
            int start = text.IndexOf(startSentinel, index);
            int end = start < 0 ? -1 : text.IndexOf('?', start);
            if (end < 0)
            {
                return "";
            }
            index = end + 1;
            return text.Substring(start, index - start);
        }

        private static String getPrefix(String text, int length)
        {
            return text.Length >= length ? text.Substring(0, length) : "";
        }
    }
}
