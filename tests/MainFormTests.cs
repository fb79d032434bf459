/*
 * Tests the main window joined to a running server, with settings in a new temp directory so the
 * PIN and mode start fresh. Each request is followed by Application.DoEvents, so work queued with
 * BeginInvoke (the Seen label and the mark) has run before the asserts.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace QuaneTix.Tests
{
    /// <summary>The main window joined to a started server, as Program.Main does it (needs a display).</summary>
    public class MainFormTests : IDisposable
    {
        readonly Settings cfg;
        readonly Server server;
        readonly MainForm form;

        public MainFormTests()
        {
            var dir = Path.Combine(Path.GetTempPath(), "quanetix-form-" + Guid.NewGuid());
            Environment.SetEnvironmentVariable("SOLSAVIK_SLIDEREMOTE_DIR", dir);
            cfg = Settings.Load();
            server = new Server { PinCode = cfg.PinCode };
            Assert.True(server.Start(0));
            form = new MainForm(cfg, server);
            form.Show();
        }

        public void Dispose()
        {
            server.Stop();
            form.Close();
        }

        string Send(string head)
        {
            var r = Http.Send(server.Port, head);
            Application.DoEvents();
            return r;
        }

        [Fact]
        public void State_and_commands_answer_through_the_form()
        {
            // No PowerPoint under Mono: the page is told it is connected, with no slide.
            Assert.EndsWith("\r\n\r\n{}", Send("GET /state?pin=" + cfg.PinCode + " HTTP/1.1"));
            Assert.EndsWith("\r\n\r\n{}", Send("POST /cmd?c=next&pin=" + cfg.PinCode + " HTTP/1.1"));
        }

        [Fact]
        public void State_json_escapes_quotes_backslashes_and_line_breaks()
        {
            Assert.Equal("{\"title\":\"a \\\"b\\\" c:\\\\d.pptx\",\"slide\":3,\"total\":12," +
                         "\"notes\":\"one\\ntwo\\nthree\\u0001\",\"w\":1920,\"h\":1080}",
                MainForm.Json("a \"b\" c:\\d.pptx", 3, 12, "one\rtwo\r\nthree\u0001", new Size(1920, 1080)));
        }

        [Fact]
        public void Window_names_the_phone_that_connected()
        {
            // The header name is lower case and still matches. The window shows the caller's
            // address and only the text inside the first parentheses.
            Send("GET /state?pin=" + cfg.PinCode + " HTTP/1.1\r\nuser-agent: Mozilla/5.0 (iPhone; CPU iPhone OS 17_0) Safari");
            Assert.Contains("127.0.0.1", form.Seen.Text);
            Assert.Contains("（iPhone; CPU iPhone OS 17_0）", form.Seen.Text);
        }

        [Fact]
        public void Pointer_mark_follows_the_phone_in_the_chosen_shape()
        {
            var screen = Screen.PrimaryScreen.Bounds;
            Send("POST /ptr?x=0.5&y=0.25&pin=" + cfg.PinCode + " HTTP/1.1");
            Assert.True(form.Pointer.Visible);
            // With no slide window, the mark is placed on the primary screen. On 1920 by 1080, x
            // 0.5 and y 0.25 put the arrow tip at (960, 270).
            Assert.Equal(new Point(screen.Left + screen.Width / 2, screen.Top + screen.Height / 4), form.Pointer.Location);

            // Checking Page goes through Choose, which saves, so a fresh Load already reads
            // "page".
            form.Page.Checked = true;
            Assert.Equal("page", Settings.Load().Mode);
            Send("POST /ptr?x=0.5&y=0.25&pin=" + cfg.PinCode + " HTTP/1.1");
            Assert.Equal(screen.Left, form.Pointer.Left);
            // The bar runs from the screen's left edge to px, so its width is half the screen
            // width.
            Assert.Equal(screen.Width / 2, form.Pointer.Width);

            // A negative x hides the mark instead of moving it.
            Send("POST /ptr?x=-1&y=0&pin=" + cfg.PinCode + " HTTP/1.1");
            Assert.False(form.Pointer.Visible);
        }
    }
}
