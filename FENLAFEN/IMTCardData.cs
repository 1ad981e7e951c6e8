/*
 * A read-only view of one swipe: the raw bytes plus the tracks and fields parsed from them.
 */
using System;

namespace FENLAFEN
{
    public interface IMTCardData
    {
        byte[] Data { get; }

        String Track1 { get; }

        String Track2 { get; }

        String Track3 { get; }

        String PAN { get; }

        String Name { get; }

        String Expiration { get; }
    }
}
