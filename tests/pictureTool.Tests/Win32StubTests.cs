/*
 * Tests Library.IO's folder listing, removal and naming functions against a real temporary tree.
 * Fill builds the same small tree for each test: two files at the top, one in "sub" and one in
 * "sub/deep". Names turns a listing into sorted relative paths so results can be compared as
 * arrays. Each fact checks expected names, sizes, trash contents or thrown messages.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using LibraryFile = Library.IO.File;
using Folder = Library.IO.Folder;
using SearchOption = Library.IO.SearchOption;

namespace pictureTool.Tests {
    /// <summary>
    /// Library's functions that call kernel32 and shell32, served by the stand-ins in stubs/win32.
    /// </summary>
    public class Win32StubTests {
        static string Fill() {
            string folder = Tool.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub", "deep"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "12345");
            // Files other than a.txt are empty; only a.txt has content, five bytes, which the size
            // check relies on.
            File.WriteAllText(Path.Combine(folder, "b.png"), "");
            File.WriteAllText(Path.Combine(folder, "sub", "c.txt"), "");
            File.WriteAllText(Path.Combine(folder, "sub", "deep", "d.txt"), "");
            return folder;
        }

        static string[] Names(string folder, string pattern, SearchOption option) {
            // Substring(folder.Length + 1) drops the folder and its separator, leaving paths such
            // as "sub/c.txt". The ordering makes the check independent of enumeration order.
            return Folder.GetFileInfos(folder, pattern, option).Select(f => f.FileName.Substring(folder.Length + 1)).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void GetFileInfosListsTheFolder() {
            string folder = Fill();
            Assert.Equal(new[] { "a.txt", "b.png" }, Names(folder, "*", SearchOption.TargetFile));
            Assert.Equal(new[] { "sub" }, Names(folder, "*", SearchOption.TargetFolder));
            // "*.TXT" matches the lower-case ".txt" files, so matching ignores case. AllFolders
            // adds files from "sub" and "sub/deep".
            Assert.Equal(new[] { "a.txt", "sub/c.txt", "sub/deep/d.txt" }, Names(folder, "*.TXT", SearchOption.TargetFile | SearchOption.AllFolders));
            // Patterns are split on ';' with spaces trimmed: "a.*" gives a.txt, "*.png" gives
            // b.png, and "c*" gives sub/c.txt.
            Assert.Equal(new[] { "a.txt", "b.png", "sub/c.txt" }, Names(folder, "a.* ; *.png;c*", SearchOption.AllFolders | SearchOption.EnableMultiPattern));

            // A file path with no pattern yields exactly one entry describing that file.
            var info = Folder.GetFileInfos(Path.Combine(folder, "a.txt")).Single();
            Assert.Equal(5, info.Size);
            Assert.True(info.IsFile);
            // Allows one second of difference between the two timestamp readings.
            Assert.Equal(File.GetLastWriteTimeUtc(Path.Combine(folder, "a.txt")), info.LastWriteTimeUtc, TimeSpan.FromSeconds(1));
        }

        [Fact]
        public void GetFileInfosOfAMissingFolderGivesTheSystemMessage() {
            // ToList runs the whole listing inside the lambda, so an error raised during
            // enumeration is still caught by Assert.Throws.
            var e = Assert.Throws<Exception>(() => Folder.GetFileInfos(Path.Combine(Tool.NewFolder(), "missing"), "*").ToList());
            Assert.Equal("No such file or directory", e.Message);
        }

        [Fact]
        public void RemoveSendsToTheTrashOrDeletes() {
            string folder = Fill();
            string data = Path.Combine(folder, "data");
            // Points the trash at data/Trash inside the test folder. The variable is process-wide,
            // so the finally block clears it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try {
                LibraryFile.Remove(Path.Combine(folder, "a.txt"));
                Folder.Remove(Path.Combine(folder, "sub"));
                // Passing false deletes the file outright instead of moving it to the trash.
                LibraryFile.Remove(Path.Combine(folder, "b.png"), false);
                Assert.Equal(new[] { "data" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).ToArray());
                Assert.Equal("12345", File.ReadAllText(Path.Combine(data, "Trash", "files", "a.txt")));
                Assert.True(File.Exists(Path.Combine(data, "Trash", "files", "sub", "deep", "d.txt")));
                // The .trashinfo file records the original full path on a "Path=" line.
                Assert.Contains("Path=" + Path.Combine(folder, "sub") + "\n", File.ReadAllText(Path.Combine(data, "Trash", "info", "sub.trashinfo")));
                Assert.False(File.Exists(Path.Combine(data, "Trash", "files", "b.png")));

                Directory.CreateDirectory(Path.Combine(folder, "gone", "inner"));
                Folder.Remove(Path.Combine(folder, "gone"), false);
                Assert.False(Directory.Exists(Path.Combine(folder, "gone")));
                // a.txt is already gone, so removing it again throws.
                Assert.Throws<Exception>(() => LibraryFile.Remove(Path.Combine(folder, "a.txt")));
            } finally {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            }
        }

        [Fact]
        public void TypeAndDisplayNames() {
            string folder = Fill();
            // The type name is the upper-cased extension followed by " File"; folders get "File
            // folder".
            Assert.Equal("TXT File", LibraryFile.GetTypeName(Path.Combine(folder, "a.txt")));
            Assert.Equal("File folder", LibraryFile.GetTypeName(Path.Combine(folder, "sub")));
            Assert.Equal("c.txt", LibraryFile.GetDisplayName(Path.Combine(folder, "sub", "c.txt")));
            Assert.Equal("sub", LibraryFile.GetDisplayName(Path.Combine(folder, "sub")));
            Assert.Throws<Exception>(() => LibraryFile.GetTypeName(Path.Combine(folder, "missing")));
        }
    }
}
