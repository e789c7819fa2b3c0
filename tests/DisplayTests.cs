/*
 * Calls Helper.Show and Helper.Hide for each qr_display_type and checks what comes out. For serial
 * types 1, 3 and 4 the plugin writes to the plugin end of a socat pty pair, and the test reads
 * exactly the expected bytes from the device end. For type 2 the plugin posts to the server's
 * /api/qr/show and /api/qr/hide, so the test checks Server.Screen and the page at /. Dispose puts
 * the display type back to 0 and closes the pty pair after each test.
 */
using System;
using System.Linq;
using System.Text;
using Resto.Front.Api.YandexPayPlugin.Properties;
using Xunit;

namespace Resto.Front.Api.YandexPayPlugin.Tests
{
    public class DisplayTests : IDisposable
    {
        private const string Qr = "http://localhost/pay/7f3a";
        private readonly PtyPair pty = new PtyPair();

        private void ShowAndHide(int displayType, byte[] shown, byte[] hidden)
        {
            Settings.Default.qr_display_type = displayType;
            Settings.Default.qr_display_com = pty.Port;
            Helper.Show(Qr, 970);
            // Read loops until exactly shown.Length bytes arrive, or until the device port's 5000
            // ms ReadTimeout throws. A missing or short write fails the test instead of hanging
            // it, and any extra byte would end up in the hide comparison.
            Assert.Equal(shown, pty.Read(shown.Length));
            Helper.Hide();
            Assert.Equal(hidden, pty.Read(hidden.Length));
        }

        [Fact]
        public void SerialDisplayGetsTextLines()
        {
            ShowAndHide(1, Encoding.UTF8.GetBytes("qr=" + Qr + "\n"), Encoding.UTF8.GetBytes("img=\n\n"));
        }

        [Fact]
        public void MertechGetsFramesWithTheUtf8Length()
        {
            byte[] text = Encoding.UTF8.GetBytes(Qr);
            // The frame is 0x02 0xF2 0x02 0x00, then the payload length in one byte, then the
            // UTF-8 bytes, then 0x02 0xF2 0x03. Qr is 25 bytes, so the length byte is 0x19.
            byte[] frame = new byte[] { 0x02, 0xF2, 0x02, 0x00, (byte)text.Length }.Concat(text).Concat(new byte[] { 0x02, 0xF2, 0x03 }).ToArray();
            ShowAndHide(3, frame, new byte[] { 0x02, 0xF0, 0x03, 0x43, 0x4C, 0x53, 0x03 });
        }

        [Fact]
        public void Qr3GetsBracketedCommands()
        {
            ShowAndHide(4, Encoding.UTF8.GetBytes("[QR]" + Qr + "\r\n"), Encoding.UTF8.GetBytes("[CQ]\r\n[OFF]\r\n"));
        }

        [Fact]
        public void WebScreenShowsTheQrImageAndSum()
        {
            Settings.Default.qr_display_type = 2;
            Helper.Show(Qr, 970);
            var data = StandIns.Server.Screen["data"];
            // The sum 970 is the second argument given to Show.
            Assert.Equal((Settings.Default.before_qr_text, 970m), ((string)data["text"], (decimal)data["sum"]));
            string image = (string)data["qr"];
            Assert.StartsWith("data:image/gif;base64,", image);
            // Substring(22) skips the 22-character "data:image/gif;base64," prefix. Any GIF starts
            // with the bytes "GIF8".
            Assert.Equal("GIF8", Encoding.ASCII.GetString(Convert.FromBase64String(image.Substring(22)), 0, 4));
            // The page at / HTML-encodes the text, so it is decoded before the comparison.
            Assert.Contains(Settings.Default.before_qr_text, System.Net.WebUtility.HtmlDecode(StandIns.Open(StandIns.Server.Address)));

            Helper.Hide();
            Assert.Null(StandIns.Server.Screen);
        }

        public void Dispose()
        {
            Settings.Default.qr_display_type = 0;
            pty.Dispose();
        }
    }
}
