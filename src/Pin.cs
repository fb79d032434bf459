/*
 * Makes the four-digit PIN and compares PINs.
 */
using System;

namespace QuaneTix
{
    /// <summary>スマホに入力してもらう4けたの番号。</summary>
    internal static class Pin
    {
        /// <summary>0000〜9999（先頭の0も残す）</summary>
        public static string Make(Random r)
        {
            // Next(10000) gives 0 to 9999, and D4 pads the result, so 42 becomes "0042".
            return r.Next(10000).ToString("D4");
        }

        /// <summary>両方あって同じときだけ true（空の番号は決して合わない）</summary>
        public static bool Same(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && a == b;
        }
    }
}
