using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RaldeVia.Tests
{
    // The host's capture as it runs here: BitBlt of the screen DC (the X screen through the Windows
    // API stand-in), tile comparison, PNG/JPEG blocks.
    // Windows live on the host fixture's UI thread: Mono's X11 driver stalls with forms on two threads.
    [Collection("host")]
    public class ScreenCapturerTests
    {
        private readonly HostFixture _host;
        public ScreenCapturerTests(HostFixture host) { _host = host; }

        // Two 64x64 tiles of the capture grid: tiles (5,3) and (6,3).
        private static readonly Rectangle Place = new Rectangle(320, 192, 128, 64);

        [Fact]
        public void ShownPictureComesBackAndUnchangedScreenGivesNoBlocks()
        {
            Form form = null;
            Panel right = null;
            _host.OnUi(() =>
            {
                form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Place, TopMost = true, ShowInTaskbar = false, BackColor = Color.Red };
                right = new Panel { Dock = DockStyle.Right, Width = 64, BackColor = Color.Blue };
                form.Controls.Add(right);
                form.Show();
            });
            using (ScreenCapturer capturer = new ScreenCapturer(Screen.PrimaryScreen.Bounds))
            {
                WaitFor(Place.X + 10, Place.Y + 10, Color.Red);

                // The first frame is the whole screen, as one JPEG block.
                List<EncodedRect> first = capturer.Capture(false, 80);
                Near(Color.Red, At(first, Place.X + 10, Place.Y + 10));
                Near(Color.Blue, At(first, Place.X + 100, Place.Y + 50));
                Settle(capturer);

                // Swapped colours: the two tiles come back as one lossless block (windows that other
                // tests left open may add blocks of their own elsewhere).
                _host.OnUi(() => { form.BackColor = Color.Blue; right.BackColor = Color.Lime; });
                WaitFor(Place.X + 100, Place.Y + 10, Color.Lime);
                List<EncodedRect> change = capturer.Capture(false, 80);
                Assert.Contains(change, b => new Rectangle(b.X, b.Y, b.W, b.H) == Place && b.Codec == 2);
                Assert.Equal(Color.Blue.ToArgb(), At(change, Place.X + 5, Place.Y + 60).ToArgb());
                Assert.Equal(Color.Lime.ToArgb(), At(change, Place.Right - 1, Place.Y).ToArgb());
                Settle(capturer);
            }
            _host.OnUi(() => form.Close());
        }

        // The colour of screen pixel (x, y) in the decoded blocks.
        private static Color At(List<EncodedRect> blocks, int x, int y)
        {
            Assert.NotNull(blocks);
            foreach (EncodedRect r in blocks)
                if (new Rectangle(r.X, r.Y, r.W, r.H).Contains(x, y))
                    using (Bitmap bmp = new Bitmap(new MemoryStream(r.Data)))
                        return bmp.GetPixel(x - r.X, y - r.Y);
            throw new Xunit.Sdk.XunitException("no block holds " + x + "," + y);
        }

        // An unchanged screen gives no blocks. A caret blinking in a window left by another test may
        // change it now and then, so a few tries are allowed.
        private static void Settle(ScreenCapturer capturer)
        {
            for (int i = 0; i < 20; i++)
            {
                if (capturer.Capture(false, 80).Count == 0) return;
                Thread.Sleep(100);
            }
            Assert.Fail("the screen never came back without changes");
        }

        private static void Near(Color expected, Color actual)
        {
            Assert.True(Math.Abs(expected.R - actual.R) + Math.Abs(expected.G - actual.G) + Math.Abs(expected.B - actual.B) < 60,
                "expected about " + expected + ", got " + actual);
        }

        // Pumps messages until the screen shows the colour at (x, y), read through a 1x1 capturer.
        private static void WaitFor(int x, int y, Color colour)
        {
            Stopwatch sw = Stopwatch.StartNew();
            using (ScreenCapturer probe = new ScreenCapturer(new Rectangle(x, y, 1, 1)))
                while (true)
                {
                    if (At(probe.Capture(true, 80), 0, 0).ToArgb() == colour.ToArgb()) return;
                    Assert.True(sw.ElapsedMilliseconds < 10000, "the picture did not appear on the screen");
                    Thread.Sleep(30);
                }
        }
    }
}
