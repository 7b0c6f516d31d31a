/*
 * Runs pictureTool to check whole-program behaviour: printing usage and the exit-code list,
 * rejecting arguments it doesn't take, the order in which inputs are processed, and the result
 * file written with -z.
 */
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace pictureTool.Tests {
    public class ProgramTests {
        [Theory]
        [InlineData()]
        [InlineData("-?")]
        [InlineData("-HELP")]
        public void HelpPrintsUsage(params string[] args) {
            var (code, output) = Tool.Run(Tool.NewFolder(), args);
            Assert.Equal(0, code);
            Assert.Contains("使い方", output);
            Assert.Contains("-i 入力画像ファイル名", output);
        }

        [Fact]
        public void ExitCodesAreListed() {
            var (code, output) = Tool.Run(Tool.NewFolder(), "-ec");
            Assert.Equal(0, code);
            Assert.Contains("トリミング範囲が存在しません。", output);
        }

        [Theory]
        [InlineData("-unknown", "-unknown")]
        [InlineData("stray.png", "-stray.png")]
        public void UnknownSwitchAndStrayArgumentGiveCode1(string arg, string named) {
            var (code, output) = Tool.Run(Tool.NewFolder(), "-i", "in.png", arg, "-o", "out.png");
            Assert.Equal(1, code);
            // A stray non-switch argument is reported with a dash in front, just like an unknown
            // switch, and both give exit code 1.
            Assert.Contains("対象外のスイッチが指定されています。 " + named, output);
        }

        [Fact]
        public void InputsKeepSwitchOrderAndNaturalOrderWithinEach() {
            string folder = Tool.NewFolder();
            foreach (string name in new[] { "n10.png", "n2.png", "n1.png", "B.png", "a.png" }) {
                Tool.Make(folder, name, 4, 4, (x, y) => Color.Red);
            }
            // Within each -i pattern, files come in natural order with case ignored (n1, n2, n10;
            // a before B), while the two patterns keep the order they were given in. Five inputs
            // give outputs with the suffixes _1 to _5.
            var (code, output) = Tool.Run(folder, "-i", "n*.png", "-i", "?.png", "-o", "out.png", "-debug");
            Assert.Equal(0, code);
            Assert.Contains("[n1.png]\n[n2.png]\n[n10.png]\n[a.png]\n[B.png]\n", output);
            for (int i = 1; i <= 5; i++) {
                Assert.True(File.Exists(Path.Combine(folder, $"out_{i}.png")));
            }
        }

        [Fact]
        public void ResultFileHoldsCodeAndMessageInShiftJis() {
            string folder = Tool.NewFolder();
            // -zmf creates the missing result folder. The file holds the exit code and then the
            // message, each followed by CR LF.
            var (code, _) = Tool.Run(folder, "-i", "missing.png", "-o", "out.png", "-z", "result/r.txt", "-zmf");
            Assert.Equal(5, code);
            string text = File.ReadAllText(Path.Combine(folder, "result", "r.txt"), Encoding.GetEncoding("shift_jis"));
            Assert.Equal("5\r\n入力画像ファイルが存在しません。 'missing.png'\r\n", text);
        }
    }
}
