/*
 * Calls Library.IO's file, folder and log helpers directly and checks their results with
 * System.IO. Each test works on files that Write puts into a fresh folder. Write creates missing
 * parent folders and writes UTF-8 without a byte order mark unless another encoding is passed, so
 * the tests control the exact bytes on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using LibraryFile = Library.IO.File;
using Folder = Library.IO.Folder;
using Log = Library.IO.Log;
using SearchOption = Library.IO.SearchOption;

namespace pictureTool.Tests {
    /// <summary>
    /// Library's file functions through its own calls.
    /// </summary>
    public class LibraryTests {
        static string Write(string folder, string name, string text, Encoding encoding = null) {
            string fileName = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            File.WriteAllText(fileName, text, encoding ?? new UTF8Encoding(false));
            return fileName;
        }

        [Theory]
        [InlineData("a\nb\n", 4, 2)]
        [InlineData("a\nb", 4, 2)]
        [InlineData("", 4, 0)]
        [InlineData("x\ny\nz", 64, 3)]
        public void NumberOfLines(string text, int threads, int expected) {
            // A last line counts with or without a trailing line feed, and an empty file counts 0.
            // Even 64 threads on a 5-byte file must give 3.
            Assert.Equal(expected, LibraryFile.NumberOfLines(Write(Tool.NewFolder(), "t.txt", text), threads, 1));
        }

        [Fact]
        public void NumberOfLinesAcrossBuffers() {
            // 1000 lines of 11 bytes make 11,000 bytes split among 3 threads, so no line may be
            // lost or counted twice.
            string text = string.Concat(Enumerable.Repeat("0123456789\n", 1000));
            Assert.Equal(1000, LibraryFile.NumberOfLines(Write(Tool.NewFolder(), "t.txt", text), 3, 1));
        }

        [Theory]
        [InlineData("a\r\nb\r\n", "utf-8", "\r\n")]
        [InlineData("a\nb\n", "utf-8", "\n")]
        [InlineData("a\r\nb", "utf-16", "\r\n")]
        [InlineData("a b c", "utf-8", "")]
        public void DetectLineFeedCode(string text, string encoding, string expected) {
            // UnicodeEncoding(false, true) writes little-endian UTF-16 with a byte order mark, so
            // detection must handle two-byte characters. Text with no line break must give an
            // empty string.
            Encoding e = encoding == "utf-16" ? new UnicodeEncoding(false, true) : (Encoding)new UTF8Encoding(false);
            Assert.Equal(expected, LibraryFile.DetectLineFeedCode(Write(Tool.NewFolder(), "t.txt", text, e)));
        }

        [Fact]
        public void IterateReadsEveryLine() {
            string fileName = Write(Tool.NewFolder(), "t.txt", "one\ntwo\nthree");
            using (var reader = new StreamReader(fileName)) {
                // Iterate takes any TextReader, whether a file reader or an in-memory one, and
                // returns the lines without their line breaks.
                Assert.Equal(new[] { "one", "two", "three" }, LibraryFile.Iterate(reader).ToArray());
            }
            using (TextReader reader = new StringReader("x\ny")) {
                Assert.Equal(new[] { "x", "y" }, LibraryFile.Iterate(reader).ToArray());
            }
        }

        [Fact]
        public void CopyWhenTheDestinationExists() {
            string folder = Tool.NewFolder();
            string source = Write(folder, "src.txt", "new");
            string destination = Write(folder, "out/dst.txt", "old");

            var seqNo = LibraryFile.Copy(source, destination);
            // By default a taken name gets " (1)" before the extension. A custom format such as
            // "_{0:D3}" gives "_001" instead.
            Assert.Equal(Path.Combine(folder, "out", "dst (1).txt"), seqNo.DestinationFileName);
            Assert.Equal("new", File.ReadAllText(seqNo.DestinationFileName));
            Assert.Equal(Path.Combine(folder, "out", "dst_001.txt"), LibraryFile.Copy(source, destination, LibraryFile.BehaviorWhenFileExists.SeqNo, LibraryFile.DestinationType.File, "_{0:D3}").DestinationFileName);

            var doNothing = LibraryFile.Copy(source, destination, LibraryFile.BehaviorWhenFileExists.DoNothing);
            // DoNothing leaves the old content in place and gives its reason in Message, while
            // Error throws.
            Assert.StartsWith("コピー先ファイルが存在する為", doNothing.Message);
            Assert.Equal("old", File.ReadAllText(destination));

            Assert.Throws<Exception>(() => LibraryFile.Copy(source, destination, LibraryFile.BehaviorWhenFileExists.Error));

            // This overload takes the rule and the destination type as words.
            LibraryFile.Copy(source, destination, "overwrite", "file");
            Assert.Equal("new", File.ReadAllText(destination));
            // Overwriting creates no new file: the folder holds only the original and the two
            // numbered copies.
            Assert.Equal(new[] { "dst (1).txt", "dst.txt", "dst_001.txt" }, Directory.GetFiles(Path.Combine(folder, "out")).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void CopyToAFolderAndRejectAnUnknownWord() {
            string folder = Tool.NewFolder();
            string source = Write(folder, "src.txt", "text");
            // An empty rule word is accepted. Copy creates the missing folder and keeps the
            // source's name inside it.
            var result = LibraryFile.Copy(source, Path.Combine(folder, "made"), "", "Folder");
            Assert.Equal(Path.Combine(folder, "made", "src.txt"), result.DestinationFileName);
            Assert.Equal("text", File.ReadAllText(result.DestinationFileName));
            // An unknown rule word throws, and so does a missing source file.
            Assert.Throws<Exception>(() => LibraryFile.Copy(source, folder, "sometimes", "folder"));
            Assert.Throws<Exception>(() => LibraryFile.Copy(Path.Combine(folder, "missing.txt"), folder, "", "folder"));
        }

        [Theory]
        [InlineData(LibraryFile.MoveMethod.Move)]
        [InlineData(LibraryFile.MoveMethod.CopyDelete)]
        public void Move(LibraryFile.MoveMethod method) {
            string folder = Tool.NewFolder();
            string source = Write(folder, "src.txt", "new");
            string destination = Write(folder, "dst.txt", "old");
            // Both move methods must leave only dst.txt, holding the source's content.
            var result = LibraryFile.Move(source, destination, LibraryFile.BehaviorWhenFileExists.Overwrite, LibraryFile.DestinationType.File, method);
            Assert.Equal(destination, result.DestinationFileName);
            Assert.False(File.Exists(source));
            Assert.Equal("new", File.ReadAllText(destination));
            Assert.Equal(new[] { "dst.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName).ToArray());
        }

        [Fact]
        public void DeleteFileAndFolder() {
            string folder = Tool.NewFolder();
            string fileName = Write(folder, "sub/inner/a.txt", "a");
            LibraryFile.Delete(fileName);
            Assert.False(File.Exists(fileName));
            // Deleting a file that is already gone doesn't throw, but the second Folder.Delete on
            // a removed folder does. The first Folder.Delete removes nested contents too.
            LibraryFile.Delete(fileName);
            Folder.Delete(Path.Combine(folder, "sub"));
            Assert.False(Directory.Exists(Path.Combine(folder, "sub")));
            Assert.Throws<Exception>(() => Folder.Delete(Path.Combine(folder, "sub")));
        }

        [Fact]
        public void GetFilesWithWildcardAndAllFolders() {
            string folder = Tool.NewFolder();
            Write(folder, "a.txt", "");
            Write(folder, "b.png", "");
            Write(folder, "sub/c.txt", "");
            // A wildcard in the path searches that folder only. The pattern form with AllFolders
            // also finds sub/c.txt.
            Assert.Equal(new[] { Path.Combine(folder, "a.txt") }, Folder.GetFiles(Path.Combine(folder, "*.txt")).ToArray());
            Assert.Equal(new[] { "a.txt", "c.txt" }, Folder.GetFiles(folder, "*.txt", SearchOption.AllFolders).Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void LogWritesElapsedTimesToAFile() {
            string fileName = Path.Combine(Tool.NewFolder(), "log.txt");
            var log = new Log(fileName, true);
            log.ElapsedWriteLine("step {0}", 1);
            log.WriteLine("plain {0}", 2);
            log.Dispose();
            string[] lines = File.ReadAllLines(fileName);
            // The elapsed entry starts with two times inside << >>. The expected lines below have
            // an empty line between the two entries.
            Assert.Matches(@"^<< \d\d:\d\d:\d\d\.\d+ \d\d:\d\d:\d\d\.\d+ >> step 1$", lines[0]);
            Assert.Equal(new[] { "", "plain 2" }, lines.Skip(1).ToArray());
        }
    }
}
