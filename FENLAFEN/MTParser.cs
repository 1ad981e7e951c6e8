/*
 * Converts between bytes and uppercase hex text without separators. It also reads BER-TLV data
 * into a flat list of tag, length and value entries, which getTagValue searches by tag. Hex
 * decoding is delegated to AudioReader.
 */
using System;
using System.Collections.Generic;
using FENLAFEN.Audio;

namespace FENLAFEN
{
    public class MTParser
    {
        public static String getHexString(byte[] data)
        {
            if (data == null)
            {
                return "";
            }
            // BitConverter gives "0A-1B"; removing the dashes yields "0A1B".
            return BitConverter.ToString(data).Replace("-", "");
        }

        public static byte[] getByteArrayFromHexString(String text)
        {
            if (String.IsNullOrEmpty(text))
            {
                // Null or empty text gives an empty array without calling the decoder.
                return new byte[0];
            }
            return AudioReader.hexStringToByteArray(text);
        }

        /// <summary>
        /// Parses BER-TLV data into entries with the keys "tag", "len" and "value" (hex). A
        /// constructed tag (bit 0x20 of its first byte) is listed, then the tags it holds, which
        /// are parsed with it as their parent. With hasLengthHeader the first two bytes are a
        /// length and are skipped. Parsing stops at data that ends inside a tag.
        /// </summary>
        public static List<Dictionary<string, string>> parseEMVData(byte[] data, bool hasLengthHeader, string parentTag)
        {
            List<Dictionary<string, string>> tlvList = new List<Dictionary<string, string>>();
            if (data == null)
            {
                return tlvList;
            }

            int index = hasLengthHeader ? 2 : 0;
            while (index < data.Length)
            {
                int tagStart = index;
                bool constructed = (data[index] & 0x20) != 0;
                // When the low five bits are all set, the tag continues through every following
                // byte that has bit 0x80 set. So 9F 02 is a two-byte tag and DF DF 54 a three-byte
                // tag.
                if ((data[index++] & 0x1F) == 0x1F)
                {
                    while (index < data.Length && (data[index++] & 0x80) != 0)
                    {
                    }
                }
                if (index >= data.Length)
                {
                    break;
                }
                byte[] tag = new byte[index - tagStart];
                Array.Copy(data, tagStart, tag, 0, tag.Length);

                // A first length byte below 0x80 is the length itself. Otherwise its low seven
                // bits count the big-endian length bytes that follow, so 81 C8 gives 200 and 82 01
                // 00 gives 256.
                int length = data[index++];
                if ((length & 0x80) != 0)
                {
                    int lengthBytes = length & 0x7F;
                    length = 0;
                    for (int i = 0; i < lengthBytes && index < data.Length; i++)
                    {
                        length = (length << 8) | data[index++];
                    }
                }
                // A value that runs past the end stops parsing; the entries already read are kept.
                if (length > data.Length - index)
                {
                    break;
                }

                byte[] value = new byte[length];
                Array.Copy(data, index, value, 0, length);
                index += length;

                Dictionary<string, string> tlv = new Dictionary<string, string>();
                tlv["tag"] = getHexString(tag);
                tlv["len"] = length.ToString();
                tlv["value"] = getHexString(value);
                tlvList.Add(tlv);

                // Children are inserted right after their parent entry, so the list follows the
                // data's order, depth first.
                if (constructed)
                {
                    tlvList.AddRange(parseEMVData(value, false, tlv["tag"]));
                }
            }
            return tlvList;
        }

        public static String getTagValue(List<Dictionary<string, string>> tlvList, String tag)
        {
            if (tlvList != null)
            {
                foreach (Dictionary<string, string> tlv in tlvList)
                {
                    // The first match in list order wins, so a parent entry comes before a nested
                    // entry with the same tag. Tags compare case-insensitively, and "" means
                    // either no match or an empty value.
                    if (String.Equals(tlv["tag"], tag, StringComparison.OrdinalIgnoreCase))
                    {
                        return tlv["value"];
                    }
                }
            }
            return "";
        }
    }
}
