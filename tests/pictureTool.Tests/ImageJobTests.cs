/*
 * Runs pictureTool on a generated picture and checks the output's pixel size, the colours at
 * chosen pixels, the files written, and the exit code for each kind of bad argument. Input makes a
 * fresh folder holding in.png and a yellow 300 × 250 bg.png. Output runs the tool with -i in.png
 * -o and the given switches, asserts exit code 0 and loads the result. AssertColor compares
 * colours with a small tolerance. TwoFrameGif builds a GIF byte by byte so that per-frame output
 * can be tested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace pictureTool.Tests {
    /// <summary>
    /// One test per pictureTool image operation, on a 200 x 100 input (96 dpi): rows 0 to 9 green, then the
    /// left half blue and the right half red, with a grey (128) block at x 150 to 199, y 80 to 99.
    /// </summary>
    public class ImageJobTests {
        static string Input() {
            string folder = Tool.NewFolder();
            Tool.Make(folder, "in.png", 200, 100, (x, y) =>
                y < 10 ? Color.Lime : (150 <= x && 80 <= y) ? Color.FromArgb(128, 128, 128) : x < 100 ? Color.Blue : Color.Red);
            Tool.Make(folder, "bg.png", 300, 250, (x, y) => Color.Yellow);
            return folder;
        }

        static Bitmap Output(string folder, string args, string name = "out.png") {
            // The switches are split on spaces with empty entries dropped, so "" adds no switch. A
            // non-zero exit code fails the test with the tool's output as the message.
            var (code, output) = Tool.Run(folder, new[] { "-i", "in.png", "-o", name }.Concat(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
            Assert.True(code == 0, output);
            return Tool.Load(folder, name);
        }

        static void AssertColor(string expected, Color actual) {
            // expected is six hex digits, RRGGBB; e.g. "4c4c4c" gives 0x4C = 76 for each channel.
            int rgb = Convert.ToInt32(expected, 16);
            int[] want = { rgb >> 16, (rgb >> 8) & 0xFF, rgb & 0xFF };
            int[] got = { actual.R, actual.G, actual.B };
            // Each channel may be off by up to 8. The message names both colours, so a failing
            // case shows what came out.
            Assert.True(want.Zip(got, (w, g) => Math.Abs(w - g) <= 8).All(ok => ok), $"expected {expected}, got {actual}");
        }

        /// <summary>
        /// Worked sizes: -t takes x, y, width and height, so 10%,20%,50%,50% gives 50% of 200 = 100
        /// by 50% of 100 = 50. 1mm at -r 254 is 10 px, so 3mm,4mm gives 30 × 40. A5 (210 × 148 mm)
        /// at 20 dpi gives 165.4 × 116.5, which becomes 165 × 117. 1 inch at -r 192 is 192 px, but
        /// with -rst after the 1 inch is measured at the input's 96 dpi, giving 96. -tm removes 40
        /// and 20 px and -m adds them.
        /// </summary>
        [Theory]
        [InlineData("-t 10,20,30,40", 30, 40)]
        [InlineData("-t 1mm,2mm,3mm,4mm -r 254", 30, 40)]
        [InlineData("-t 10%,20%,50%,50%", 100, 50)]
        [InlineData("-tm 10,20", 160, 80)]
        [InlineData("-s *,50", 100, 50)]
        [InlineData("-w 50", 50, 25)]
        [InlineData("-h 20", 40, 20)]
        [InlineData("-s 60,60 -fa", 60, 30)]
        [InlineData("-s 30,60 -awh", 60, 30)]
        [InlineData("-p 10", 200, 100)]
        [InlineData("-m 10,20", 240, 120)]
        [InlineData("-bs A5,landscape -r 20", 165, 117)]
        [InlineData("-s 1inch,* -r 192", 192, 96)]
        [InlineData("-s 1inch,* -r 192 -rst after", 96, 48)]
        [InlineData("-bi bg.png", 300, 250)]
        [InlineData("-rf 90", 100, 200)]
        public void SizesInPixels(string args, int width, int height) {
            using (var bitmap = Output(Input(), args)) {
                Assert.Equal(new Size(width, height), bitmap.Size);
            }
        }

        /// <summary>
        /// The rotation cases fit a clockwise turn: the green top rows end up at the right edge,
        /// and (50,195) maps back to (195,49), which is red. -rf x mirrors (10,50) from (189,50);
        /// -rf y mirrors (50,95) from (50,4). -gs turns red into 0.299 × 255 ≈ 76 (4c). -gc 2.0
        /// raises grey 128 to 255 × (128/255)^0.5 ≈ 180 (b4). With -pp right,0,bottom,0 on a 300 ×
        /// 200 canvas the picture sits at (100,100), so (110,150) reads the input's (10,50).
        /// Centred, it sits at (50,50).
        /// </summary>
        [Theory]
        [InlineData("-t 90,20,20,10", 15, 5, "ff0000")]
        [InlineData("-rf 90", 95, 5, "00ff00")]
        [InlineData("-rf 90", 50, 195, "ff0000")]
        [InlineData("-rf x", 10, 50, "ff0000")]
        [InlineData("-rf y", 50, 95, "00ff00")]
        [InlineData("-p 10 -bcp ff00ff", 15, 50, "ff00ff")]
        [InlineData("-p 10 -bcp ff00ff", 30, 50, "0000ff")]
        [InlineData("-m 10 -bcm ffff00", 5, 50, "ffff00")]
        [InlineData("-m 10 -bcm ffff00", 15, 50, "0000ff")]
        [InlineData("-bs 300,200 -pp right,0,bottom,0 -bc 00ffff", 50, 50, "00ffff")]
        [InlineData("-bs 300,200 -pp right,0,bottom,0 -bc 00ffff", 110, 150, "0000ff")]
        [InlineData("-bs 300,200 -pp horizontal,center,vertical,center", 60, 55, "00ff00")]
        [InlineData("-bs 300,200 -pp horizontal,center,vertical,center", 25, 25, "ffffff")]
        [InlineData("-bi bg.png -pp right,0,bottom,0", 50, 50, "ffff00")]
        [InlineData("-bi bg.png -pp right,0,bottom,0", 150, 200, "0000ff")]
        [InlineData("-gs", 120, 50, "4c4c4c")]
        [InlineData("-gc 2.0", 190, 90, "b4b4b4")]
        public void ColorsAtKnownPixels(string args, int x, int y, string expected) {
            using (var bitmap = Output(Input(), args)) {
                AssertColor(expected, bitmap.GetPixel(x, y));
            }
        }

        [Fact]
        public void BackgroundColorFillsTransparency() {
            string folder = Tool.NewFolder();
            // Format32bppArgb keeps the alpha channel, so the left half of in.png really is
            // transparent.
            Tool.Make(folder, "in.png", 20, 20, (x, y) => x < 10 ? Color.Transparent : Color.Red, PixelFormat.Format32bppArgb);
            // The plain run writes to plain.png so that the second run's out.png is still new and
            // needs no -y.
            using (var plain = Output(folder, "", "plain.png"))
            using (var filled = Output(folder, "-bc 0000ff")) {
                Assert.Equal(0, plain.GetPixel(5, 5).A);
                AssertColor("0000ff", filled.GetPixel(5, 5));
                AssertColor("ff0000", filled.GetPixel(15, 5));
            }
        }

        [Fact]
        public void SplitPageWritesTwoHalves() {
            string folder = Input();
            // -sp writes each half to its own numbered file and no out.png. The second half's
            // (20,50) reads the input's (120,50).
            Assert.Equal(0, Tool.Run(folder, "-i", "in.png", "-o", "out.png", "-sp").Code);
            using (var first = Tool.Load(folder, "out_1.png"))
            using (var second = Tool.Load(folder, "out_2.png")) {
                Assert.Equal(new Size(100, 100), first.Size);
                AssertColor("0000ff", first.GetPixel(50, 50));
                AssertColor("ff0000", second.GetPixel(20, 50));
            }
            Assert.False(File.Exists(Path.Combine(folder, "out.png")));
        }

        [Fact]
        public void EachGifFrameGoesToItsOwnFile() {
            string folder = Tool.NewFolder();
            File.WriteAllBytes(Path.Combine(folder, "in.gif"), TwoFrameGif(8, 6));
            // -os writes each GIF frame to its own numbered file.
            var (code, output) = Tool.Run(folder, "-i", "in.gif", "-o", "out.tif", "-os", "-r", "96");
            Assert.True(code == 0, output);
            using (var first = Tool.Load(folder, "out_1.tif"))
            using (var second = Tool.Load(folder, "out_2.tif")) {
                AssertColor("ff0000", first.GetPixel(3, 3));
                AssertColor("00ff00", second.GetPixel(3, 3));
            }
        }

        [Fact]
        public void OverwriteAndOutputFolder() {
            string folder = Input();
            Assert.Equal(0, Tool.Run(folder, "-i", "in.png", "-o", "out.png").Code);
            // The same command again exits with 8 because out.png now exists; -y allows the
            // overwrite. Exit code 6 is for a missing output folder, and -omf creates that folder.
            Assert.Equal(8, Tool.Run(folder, "-i", "in.png", "-o", "out.png").Code);
            Assert.Equal(0, Tool.Run(folder, "-i", "in.png", "-o", "out.png", "-y").Code);
            Assert.Equal(6, Tool.Run(folder, "-i", "in.png", "-o", "new/out.png").Code);
            Assert.Equal(0, Tool.Run(folder, "-i", "in.png", "-o", "new/out.png", "-omf").Code);
            Assert.True(File.Exists(Path.Combine(folder, "new", "out.png")));
        }

        [Fact]
        public void LowerJpegQualityGivesASmallerFile() {
            string folder = Tool.NewFolder();
            Tool.Make(folder, "in.png", 64, 64, (x, y) => Color.FromArgb(x * 4, y * 4, (x * y) % 256));
            Assert.Equal(0, Tool.Run(folder, "-i", "in.png", "-o", "low.jpg", "-q", "10").Code);
            Assert.Equal(0, Tool.Run(folder, "-i", "in.png", "-o", "high.jpg", "-q", "95").Code);
            // The input varies in both directions, so JPEG quality changes the file size.
            Assert.True(new FileInfo(Path.Combine(folder, "low.jpg")).Length < new FileInfo(Path.Combine(folder, "high.jpg")).Length);
        }

        [Fact]
        public void DebugPrintsTheParameters() {
            string folder = Input();
            var (code, output) = Tool.Run(folder, "-i", "in.png", "-o", "out.png", "-r", "150", "-s", "50%,*", "-debug");
            Assert.Equal(0, code);
            Assert.Contains("パラメーター 解像度\n\nhorizontal [150]\n", output);
            Assert.Contains("パラメーター サイズ", output);
            Assert.Contains("画像処理終了", output);
        }

        [Theory]
        [InlineData(2, "-z")]
        [InlineData(3, "-i")]
        [InlineData(3, "-o out.png")]
        [InlineData(4, "-i in.png")]
        [InlineData(5, "-i none*.png -o out.png")]
        [InlineData(6, "-i in.png -o missing/out.png")]
        [InlineData(7, "-i in.png -o out.png -z missing/r.txt")]
        [InlineData(8, "-i in.png -o in.png")]
        [InlineData(9, "-i in.png -o out.png -r high")]
        [InlineData(10, "-i in.png -o out.png -rst later")]
        [InlineData(11, "-i in.png -o out.png -bc fff")]
        [InlineData(12, "-i in.png -o out.png -t 1,2,3")]
        [InlineData(13, "-i in.png -o out.png -tm 1cm")]
        [InlineData(14, "-i in.png -o out.png -s 10")]
        [InlineData(15, "-i in.png -o out.png -w wide")]
        [InlineData(16, "-i in.png -o out.png -h 5cm")]
        [InlineData(17, "-i in.png -o out.png -rf 45")]
        [InlineData(18, "-i in.png -o out.png -p 1,2,3,4,5")]
        [InlineData(19, "-i in.png -o out.png -m x")]
        [InlineData(20, "-i in.png -o out.png -bs A6")]
        [InlineData(21, "-i in.png -o out.png -bi")]
        [InlineData(22, "-i in.png -o out.png -bi missing.png")]
        [InlineData(23, "-i in.png -o out.png -pp middle")]
        [InlineData(24, "-i in.png -o out.png -gc 0")]
        [InlineData(25, "-i in.png -o out.png -cra best")]
        [InlineData(26, "-i in.png -o out.png -ba best")]
        [InlineData(27, "-i in.png -o out.png -bt 1.5")]
        [InlineData(28, "-i in.png -o out.png -cd 2")]
        [InlineData(29, "-i in.png -o out.png -q 101")]
        [InlineData(30, "-i in.png -o out.png -c zip")]
        [InlineData(32, "-i in.png -o out.webp")]
        [InlineData(35, "-i in.png -o out.png -t 0,0,0,10")]
        public void ErrorCodes(int expected, string args) {
            string folder = Input();
            // The arguments are split on single spaces. Whatever the failure, no out.png may be
            // left behind.
            var (code, output) = Tool.Run(folder, args.Split(' '));
            Assert.True(expected == code, output);
            Assert.False(File.Exists(Path.Combine(folder, "out.png")));
        }

        /// <summary>
        /// A GIF of two frames, the first red and the second green. Each LZW code is 3 bits wide: a
        /// clear code before every two pixels keeps the table from growing.
        /// </summary>
        static byte[] TwoFrameGif(int width, int height) {
            var gif = new List<byte>(Encoding.ASCII.GetBytes("GIF89a"));
            gif.AddRange(new byte[] { (byte)width, 0, (byte)height, 0, 0xF1, 0, 0, 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255 });
            foreach (int color in new[] { 1, 2 }) {
                gif.AddRange(new byte[] { 0x21, 0xF9, 4, 0, 10, 0, 0, 0, 0x2C, 0, 0, 0, 0, (byte)width, 0, (byte)height, 0, 0, 2 });
                var codes = new List<int>();
                // Each pass covers two pixels, so width * height should be even; 8 × 6 gives 24
                // passes.
                for (int i = 0; i < width * height; i += 2) {
                    codes.AddRange(new[] { 4, color, color });
                }
                codes.Add(5);
                var data = new List<byte>();
                int bits = 0, count = 0;
                foreach (int code in codes) {
                    // Codes are packed least significant bit first: each 3-bit code goes above the
                    // count bits still pending, and every full byte is written out, keeping fewer
                    // than 8 bits pending.
                    bits |= code << count;
                    for (count += 3; count >= 8; count -= 8, bits >>= 8) {
                        data.Add((byte)bits);
                    }
                }
                // Flushes the pending bits. For 8 × 6, the 73 codes take 219 bits, which makes 27
                // full bytes in the loop plus this one, 28 in all.
                data.Add((byte)bits);
                // A single length byte comes before the data, so the data must fit in 255 bytes.
                // The 0 written after it ends the frame's data.
                gif.Add((byte)data.Count);
                gif.AddRange(data);
                gif.Add(0);
            }
            gif.Add(0x3B);
            return gif.ToArray();
        }
    }
}
