/*
 * Each test draws a small gradient PNG into a new folder, runs the tool on it, and reads the
 * output back through Analyse, which collects every distinct channel value and the mean
 * brightness. The assertions check which channel values appear and, for one-bit output, that the
 * input's mean brightness survives within 0.1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace pictureTool.Tests {
    /// <summary>
    /// -cra and -ba on gradients: the output takes only the levels they promise and keeps the input's brightness.
    /// </summary>
    public class ColorReductionTests {
        /// <summary>
        /// Six evenly spaced values, 51 apart. Default -cra output must use exactly these.
        /// </summary>
        static readonly int[] SixLevels = { 0, 51, 102, 153, 204, 255 };

        static (string Folder, double Mean) Gray() {
            string folder = Tool.NewFolder();
            // A horizontal grey ramp from 0 at x = 0 to 160 at x = 63 (63 * 160 / 63). Its mean
            // brightness is below one half, so one-bit output must be mostly black.
            Tool.Make(folder, "in.png", 64, 32, (x, y) => Color.FromArgb(x * 160 / 63, x * 160 / 63, x * 160 / 63));
            return (folder, Analyse(folder, "in.png").Mean);
        }

        static (string Folder, string Out) Colour(params string[] args) {
            string folder = Tool.NewFolder();
            // All three channels vary. Green wraps around, e.g. x 63 and y 31 give (252 + 93) %
            // 256 = 89.
            Tool.Make(folder, "in.png", 64, 32, (x, y) => Color.FromArgb(x * 4, (x * 4 + y * 3) % 256, 255 - x * 4));
            var (code, output) = Tool.Run(folder, new[] { "-i", "in.png", "-o", "out.png" }.Concat(args).ToArray());
            Assert.True(code == 0, output);
            return (folder, "out.png");
        }

        static (SortedSet<int> Levels, double Mean) Analyse(string folder, string name) {
            var levels = new SortedSet<int>();
            double sum = 0;
            using (var bitmap = Tool.Load(folder, name)) {
                for (int y = 0; y < bitmap.Height; y++) {
                    for (int x = 0; x < bitmap.Width; x++) {
                        Color c = bitmap.GetPixel(x, y);
                        // R, G and B go into one set, so it records the values any channel used,
                        // not the values of each channel.
                        levels.UnionWith(new int[] { c.R, c.G, c.B });
                        // GetBrightness is the HSL lightness on a 0 to 1 scale, averaged over all
                        // pixels below.
                        sum += c.GetBrightness();
                    }
                }
                return (levels, sum / bitmap.Width / bitmap.Height);
            }
        }

        [Theory]
        [InlineData("od")]
        [InlineData("fsd")]
        [InlineData("sld")]
        [InlineData("sd")]
        [InlineData("ad")]
        public void ManyLevelsTakeSixLevelsPerChannel(string algorithm) {
            var (folder, name) = Colour("-cra", algorithm);
            // The SortedSet enumerates in ascending order, so it compares item by item with the
            // sorted array.
            Assert.Equal(SixLevels, Analyse(folder, name).Levels);
        }

        [Fact]
        public void DepthFourTakesTwoLevelsPerChannel() {
            var (folder, name) = Colour("-cra", "fsd", "-cd", "4");
            Assert.Equal(new[] { 0, 255 }, Analyse(folder, name).Levels);
        }

        [Theory]
        [InlineData("-cra", "od", "-cd", "1")]
        [InlineData("-cra", "fsd", "-cd", "1")]
        [InlineData("-cra", "sld", "-cd", "1")]
        [InlineData("-cra", "sd", "-cd", "1")]
        [InlineData("-cra", "ad", "-cd", "1")]
        [InlineData("-ba", "rd")]
        [InlineData("-ba", "od")]
        [InlineData("-ba", "edd")]
        public void OneBitKeepsTheBrightness(params string[] args) {
            var (folder, mean) = Gray();
            var (code, output) = Tool.Run(folder, new[] { "-i", "in.png", "-o", "out.png" }.Concat(args).ToArray());
            Assert.True(code == 0, output);
            var result = Analyse(folder, "out.png");
            Assert.Equal(new[] { 0, 255 }, result.Levels);
            // Dithering may place the white pixels anywhere, but their share must match the
            // input's brightness to within 0.1 on the 0 to 1 scale.
            Assert.InRange(result.Mean, mean - 0.1, mean + 0.1);
        }

        [Fact]
        public void SetThresholdDarkensAsTheThresholdRises() {
            var (folder, _) = Colour();
            var means = new List<double>();
            foreach (string threshold in new[] { "0.2", "0.8" }) {
                // -y is needed because the second pass writes st.png again, and an existing output
                // is otherwise an error (see OverwriteAndOutputFolder).
                var (code, output) = Tool.Run(folder, "-i", "in.png", "-o", "st.png", "-ba", "st", "-bt", threshold, "-y");
                Assert.True(code == 0, output);
                using (var bitmap = Tool.Load(folder, "st.png")) {
                    Color c = bitmap.GetPixel(40, 10);
                    // Set-threshold output must be grey, with all three channels equal.
                    Assert.True(c.R == c.G && c.G == c.B, c.ToString());
                }
                means.Add(Analyse(folder, "st.png").Mean);
            }
            // A higher threshold turns more pixels black, so the mean at 0.8 must be lower than
            // the mean at 0.2.
            Assert.True(means[1] < means[0], string.Join(" ", means));
        }
    }
}
