/*
 * Builds a whole HTTP/1.1 reply as bytes: an ASCII status line and headers, then the raw body,
 * always ending the headers with Connection: close. Text is a shortcut for a UTF-8 string body
 * without no-store.
 */
using System.Linq;
using System.Text;

namespace QuaneTix
{
    /// <summary>スマホに返すHTTPの返事（1回返したら接続を閉じる）。</summary>
    internal static class Response
    {
        public static byte[] Make(int code, string type, byte[] body, bool noStore)
        {
            string reason;
            switch (code)
            {
                case 200: reason = "OK"; break;
                case 400: reason = "Bad Request"; break;
                case 403: reason = "Forbidden"; break;
                case 404: reason = "Not Found"; break;
                // Any other code gets an empty reason, for example "HTTP/1.1 500 " followed by
                // CRLF.
                default: reason = ""; break;
            }
            // Content-Length counts bytes of the encoded body, not characters, so multi-byte UTF-8
            // text is measured correctly.
            var head = "HTTP/1.1 " + code + " " + reason + "\r\n" +
                       "Content-Type: " + type + "\r\n" +
                       "Content-Length: " + body.Length + "\r\n" +
                       (noStore ? "Cache-Control: no-store\r\n" : "") +
                       "Connection: close\r\n\r\n";
            return Encoding.ASCII.GetBytes(head).Concat(body).ToArray();
        }

        public static byte[] Text(int code, string text, string type)
        {
            return Make(code, type, Encoding.UTF8.GetBytes(text), false);
        }
    }
}
