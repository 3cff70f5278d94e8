/*
 * Holds static code sets and rule predicates over integer codes and values, plus helpers for the
 * "_V1" suffix and for picking tile-id arrays from a character of a string.
 */
using System;
using System.Collections.Generic;

namespace MapData
{
    public static class TileRules
    {
        public const int SentinelCode = 99;
        public const long LongLimit = 2000000000L;
        public const string CodeShort = "00004";
        public const string CodeLong = "00006";
        public const string Suffix = "_V1";
        public const uint VersionNumber = 2u;
        public const int LengthA = 12;
        public const int LengthB = 10;
        public const int LengthC = 16;
        public const int LengthD = 20;

        public static readonly HashSet<int> KnownCodes = new HashSet<int> { 99, 602, 800, 801, 2189, 2190, 5002, 5003 };
        public static readonly HashSet<int> RangeCodes = new HashSet<int> { 700, 2168, 2169, 2170, 2171, 2172, 2173 };
        public static readonly HashSet<int> ExtendedCodes = new HashSet<int> { 600, 601, 602, 603, 604, 800, 801, 901, 902, 903, 904, 2189, 2190 };

        public static readonly uint[] DefaultTileIds = { 0xAD, 0xAE };

        public static readonly uint[] FallbackTileIds = { 0x01, 0x02 };

        public static readonly uint[] ExtendedTileIds = { 0xAD, 0xAE, 0xB1 };

        /// <summary>
        /// Code 99 passes for any v. Code 602 and codes outside KnownCodes fail. For the rest, v
        /// 0x34 and 0x5c fail, and 0x66 passes only with 2189 or 2190. Example: (800, 0x66) is
        /// false and (2189, 0x66) is true.
        /// </summary>
        public static bool IsAllowedPair(int cn, int v) {
            if (cn == 99) return true;
            if (cn == 602 || !KnownCodes.Contains(cn)) return false;
            
            if (v == 0x34 || v == 0x5c) return false;
            if (v == 0x66 && cn != 2189 && cn != 2190) return false;
            return true;
        }

        /// <summary>
        /// True only when v is 0x3e and the code is 2189, 2190, 5002 or 5003, the known codes left
        /// after removing 99, 602, 800 and 801.
        /// </summary>
        public static bool IsRestricted(int cn, int v) {
            bool match = v == 0x3e;
            if (match && (cn == 800 || cn == 801)) match = false;
            return match && IsAllowedPair(cn, v) && cn != 99;
        }

        /// <summary>
        /// Returns 0 for unknown codes and for 602, 230 for 800 or 801 when tb is set, and 120
        /// otherwise, including for 99.
        /// </summary>
        public static int GetCode(int v, bool tb) {
            if (!KnownCodes.Contains(v) || v == 602) return 0;
            if ((v == 800 || v == 801) && tb) return 230;
            return 120;
        }

        public static bool IsKnown(int v) => KnownCodes.Contains(v) && v != 602 && v != 99;

        public static bool IsInRange2162To2167(int v) => v >= 2162 && v <= 2167;

        public static string AddSuffix(string v) => v + Suffix;

        /// <summary>
        /// Requires a leading 'R', a trailing "_V1" and a length of at least five, so "R_V1" fails
        /// and "Rx_V1" passes.
        /// </summary>
        public static bool HasSuffix(string v) => !string.IsNullOrEmpty(v) && v.Length > Suffix.Length + 1 && v[0] == 'R' && v.EndsWith(Suffix, StringComparison.Ordinal);
        
        /// <summary>
        /// Assumes the suffix is present, so call it after HasSuffix; inputs shorter than three
        /// characters throw.
        /// </summary>
        public static string StripSuffix(string v) => v.Substring(0, v.Length - Suffix.Length);

        public static bool IsSmall(int v) => (v >= 0 && v <= 2) || (v >= 1000 && v <= 1002);

        public static bool IsInRange2162To2173(int v) => v >= 2162 && v <= 2173;

        public static bool IsInRange2168To2173(int v) => v >= 2168 && v <= 2173;

        /// <summary>
        /// Returns false for null or for strings too short to have index i.
        /// </summary>
        public static bool HasSecondDigit(string v, int i = 1) => v != null && v.Length > i && (v[i] == '2' || v[i] == '3');

        /// <summary>
        /// Returns shared static arrays, so writing to an element changes the result for every
        /// caller.
        /// </summary>
        public static uint[] GetTileIds(string v, int i = 1) {
            if (!HasSecondDigit(v, i)) return FallbackTileIds;
            return DefaultTileIds;
        }

        public static uint[] GetExtendedTileIds(string v, int i = 1) {
            if (!HasSecondDigit(v, i)) return FallbackTileIds;
            return ExtendedTileIds;
        }
    }
}
