using System;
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
            return BitConverter.ToString(data).Replace("-", "");
        }

        public static byte[] getByteArrayFromHexString(String text)
        {
            if (String.IsNullOrEmpty(text))
            {
                return new byte[0];
            }
            return AudioReader.hexStringToByteArray(text);
        }
    }
}
