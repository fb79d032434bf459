/*
 * Drives a real server, which has PIN "0042" and a fixed "{}" state, with raw requests. The tests
 * cover the page, the PIN, method and path rules, and the lockout. The last test calls Guard
 * directly with fixed times so no waiting is needed.
 */
using System;
using Xunit;

namespace QuaneTix.Tests
{
    public class ServerTests : IDisposable
    {
        readonly Server server = new Server { PinCode = "0042", State = () => "{}" };

        public ServerTests() { Assert.True(server.Start(0)); }
        public void Dispose() { server.Stop(); }

        string Send(string head) { return Http.Send(server.Port, head); }

        [Fact]
        public void Page_is_served_without_a_pin_and_not_cached()
        {
            var r = Send("GET / HTTP/1.1");
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", r);
            Assert.Contains("Cache-Control: no-store\r\n", r);
            Assert.Contains("Connection: close\r\n", r);
            Assert.Contains("<title>ネコスライドリモコン</title>", r);
        }

        [Fact]
        public void Pin_method_and_path_rules()
        {
            // With no pin, the status is 403; a wrong pin gets the body "pin".
            Assert.EndsWith("403 Forbidden", Send("GET /state HTTP/1.1").Split('\r')[0]);
            Assert.EndsWith("\r\n\r\npin", Send("GET /state?pin=0043 HTTP/1.1"));
            // %30%30 decodes to "00", so the PIN matches even when it is not the first parameter.
            Assert.StartsWith("HTTP/1.1 200", Send("GET /state?c=x&pin=%30%3042 HTTP/1.1"));
            // A right PIN on /cmd with GET is refused with "post".
            Assert.EndsWith("\r\n\r\npost", Send("GET /cmd?pin=0042&c=next HTTP/1.1"));
            Assert.StartsWith("HTTP/1.1 404 Not Found", Send("GET /state/x?pin=0042 HTTP/1.1"));
            // The two-part request line fails parsing and gets a 400 with the body "bad" and no
            // no-store header.
            Assert.EndsWith("400 Bad Request\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: 3\r\nConnection: close\r\n\r\nbad",
                Send("GARBLED /state"));
        }

        [Fact]
        public void Empty_pin_never_matches()
        {
            // Even an empty sent pin against an empty PIN is refused, since Pin.Same needs a
            // non-empty value.
            server.PinCode = "";
            Assert.EndsWith("\r\n\r\npin", Send("GET /state?pin= HTTP/1.1"));
        }

        [Fact]
        public void Five_wrong_pins_lock_the_address()
        {
            for (int i = 0; i < 4; i++) Send("GET /state?pin=1111 HTTP/1.1");
            Assert.StartsWith("HTTP/1.1 200", Send("GET /state?pin=0042 HTTP/1.1"));
            // This is the fifth wrong PIN, on another path, so it locks the address; even the
            // right PIN then gets "wait".
            Assert.EndsWith("\r\n\r\npin", Send("POST /ptr?pin=1111 HTTP/1.1"));
            Assert.EndsWith("\r\n\r\nwait", Send("GET /state?pin=0042 HTTP/1.1"));
        }

        [Fact]
        public void Lock_lasts_30_seconds_and_counting_starts_again()
        {
            var guard = new Guard();
            var t = new DateTime(2026, 1, 1);
            for (int i = 0; i < 5; i++) guard.Fail("a", t);
            // The lock still holds at 29.9 seconds, and it is per name, so "b" is free. At exactly
            // 30 seconds it ends.
            Assert.True(guard.Locked("a", t.AddSeconds(29.9)));
            Assert.False(guard.Locked("b", t));
            Assert.False(guard.Locked("a", t.AddSeconds(30)));
            // The count was reset when the lock began, so four new failures stay below five.
            for (int i = 0; i < 4; i++) guard.Fail("a", t.AddSeconds(31));
            Assert.False(guard.Locked("a", t.AddSeconds(31)));
        }
    }
}
