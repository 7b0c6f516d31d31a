/*
 * Helpers for end-to-end tests of pictureTool. NewFolder gives each test its own empty temporary
 * folder. Make writes generated images into that folder, and Run starts pictureTool.exe with the
 * folder as its working directory and returns the exit code with the captured standard output.
 * Load reads a resulting image back for checking.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

namespace pictureTool.Tests {
    /// <summary>
    /// Runs pictureTool.exe as a user does and makes the images it reads.
    /// </summary>
    static class Tool {
        public static string NewFolder() {
            // The "N" GUID format is 32 hex digits with no hyphens, so parallel tests never share
            // a folder; nothing here deletes it afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "pictureTool.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static (int Code, string Output) Run(string folder, params string[] args) {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pictureTool.exe");
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // Outside Windows the exe is started through mono, so its path becomes the first
            // argument. Each argument is wrapped in double quotes so spaces survive, but quotes
            // inside an argument are not escaped.
            var arguments = (windows ? new string[0] : new[] { exe }).Concat(args).Select(a => "\"" + a + "\"");
            var psi = new ProcessStartInfo(windows ? exe : "mono", string.Join(" ", arguments)) {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Pins the child's locale to C with UTF-8, in line with the UTF-8 decoding of its
            // output set above.
            psi.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (var process = Process.Start(psi)) {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe while the parent waits.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// Writes a 24-bit image whose pixels come from color(x, y), in the format of the extension.
        /// </summary>
        public static string Make(string folder, string name, int width, int height, Func<int, int, Color> color, PixelFormat pixelFormat = PixelFormat.Format24bppRgb) {
            string fileName = Path.Combine(folder, name);
            using (var bitmap = new Bitmap(width, height, pixelFormat)) {
                for (int y = 0; y < height; y++) {
                    for (int x = 0; x < width; x++) {
                        // The color callback is called once per pixel, row by row from the top.
                        bitmap.SetPixel(x, y, color(x, y));
                    }
                }
                // Any extension other than ".bmp", in any case, is saved as PNG, so "x.jpg" still
                // gets PNG bytes.
                bitmap.Save(fileName, Path.GetExtension(name).ToLower() == ".bmp" ? ImageFormat.Bmp : ImageFormat.Png);
            }
            return fileName;
        }

        public static Bitmap Load(string folder, string name) {
            // Decoding from an in-memory copy leaves the file itself unlocked, so a test can
            // delete or overwrite it afterwards.
            using (var stream = new MemoryStream(File.ReadAllBytes(Path.Combine(folder, name)))) {
                return new Bitmap(stream);
            }
        }
    }
}
