/*
 * Turns the head of a raw HTTP request into a method, a path, a query string and headers. Queries
 * and headers are looked up later by name, and anything absent yields "".
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace QuaneTix
{
    /// <summary>スマホから届いたHTTPリクエストの頭の部分（リクエスト行とヘッダー）。</summary>
    internal class Request
    {
        public string Method = "";
        /// <summary>? より前のところ</summary>
        public string Path = "";
        string query = "";
        readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Takes the text before the blank line; null when the request line is not
        /// "METHOD target HTTP/...".
        /// </summary>
        public static Request Parse(string head)
        {
            // Only CRLF separates lines; lines[0] is the request line.
            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var first = lines[0].Split(' ');
            // The line must split into exactly three parts on single spaces. "GARBLED /state" has
            // two, so it returns null.
            if (first.Length != 3 || first[0] == "" || first[1] == "" || !first[2].StartsWith("HTTP/")) return null;
            // The first '?' splits the target: "/state?pin=0042" gives the path "/state" and the
            // query "pin=0042".
            int i = first[1].IndexOf('?');
            var q = new Request
            {
                Method = first[0],
                Path = i < 0 ? first[1] : first[1].Substring(0, i),
                query = i < 0 ? "" : first[1].Substring(i + 1),
            };
            for (int n = 1; n < lines.Length; n++)
            {
                int c = lines[n].IndexOf(':');
                // Lines with no colon, or with one at the very start, are skipped. A repeated
                // header keeps its last value, and names match ignoring case, so "user-agent" is
                // found as "User-Agent".
                if (c > 0) q.headers[lines[n].Substring(0, c).Trim()] = lines[n].Substring(c + 1).Trim();
            }
            return q;
        }

        /// <summary>?の後ろの値（%と+をもとに戻す）。なければ ""</summary>
        public string Param(string name)
        {
            // Names and values are both URL-decoded, so pin=%30%3042 reads as "0042". The first
            // match wins, and a name with no '=' gives "".
            foreach (var part in query.Split('&'))
            {
                int e = part.IndexOf('=');
                if (WebUtility.UrlDecode(e < 0 ? part : part.Substring(0, e)) == name)
                    return e < 0 ? "" : WebUtility.UrlDecode(part.Substring(e + 1));
            }
            return "";
        }

        /// <summary>ヘッダーの値（名前の大文字小文字は問わない）。なければ ""</summary>
        public string Header(string name)
        {
            string v;
            return headers.TryGetValue(name, out v) ? v : "";
        }
    }
}
