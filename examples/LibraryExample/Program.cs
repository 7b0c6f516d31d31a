/*
 * Writes a three-line CRLF text file into the folder named by the single argument, then runs the
 * Library.IO file, folder and log helpers against it in turn, printing each result. Later steps
 * depend on earlier ones: the move expects the file made by the second copy, and the copies folder
 * is emptied before it is removed. The access-control calls run last inside a try block, so a
 * failure is printed instead of ending the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using Library.IO;
using File = Library.IO.File;
using SearchOption = Library.IO.SearchOption;

namespace LibraryExample {
    /// <summary>
    /// Calls each Library function once on files it makes in the folder given, and prints what came back.
    /// </summary>
    class Program {
        static void Main(string[] args) {
            // Any argument count other than one throws before anything is created.
            string folder = args.Length == 1 ? args[0] : throw new ArgumentException("usage: LibraryExample.exe FOLDER");
            Directory.CreateDirectory(folder);
            string text = Library.IO.Path.Combine(folder, "text.txt");
            // No trailing line break is written, so the file holds exactly "one", "two" and
            // "three".
            System.IO.File.WriteAllText(text, "one\r\ntwo\r\nthree");

            Console.WriteLine("NumberOfLines: {0}", File.NumberOfLines(text));
            // CR and LF are replaced by letters so the console shows the detected code, for
            // example "\r\n" prints as CRLF.
            Console.WriteLine("DetectLineFeedCode: {0}", File.DetectLineFeedCode(text).Replace("\r", "CR").Replace("\n", "LF"));
            using (var reader = new StreamReader(text)) {
                Console.WriteLine("Iterate: {0}", string.Join(", ", File.Iterate(reader)));
            }

            string copies = Library.IO.Path.Combine(folder, "copies");
            Console.WriteLine("Copy: {0}", File.Copy(text, copies, File.BehaviorWhenFileExists.SeqNo, File.DestinationType.Folder).DestinationFileName);
            // The same copy is made twice into one folder with SeqNo, and the move below expects
            // this second copy to be named "text (1).txt".
            Console.WriteLine("Copy: {0}", File.Copy(text, copies, File.BehaviorWhenFileExists.SeqNo, File.DestinationType.Folder).DestinationFileName);
            string moved = File.Move(Library.IO.Path.Combine(copies, "text (1).txt"), Library.IO.Path.Combine(folder, "moved.txt")).DestinationFileName;
            Console.WriteLine("Move: {0}", moved);
            File.Delete(moved);
            Console.WriteLine("Delete: {0} exists {1}", moved, System.IO.File.Exists(moved));

            Console.WriteLine("GetFiles: {0}", string.Join(", ", Folder.GetFiles(folder, "*.txt", SearchOption.AllFolders)));
            Console.WriteLine("GetFileInfos: {0}", string.Join(", ", Folder.GetFileInfos(folder, "*", SearchOption.TargetFile | SearchOption.TargetFolder).Select(f => $"{f.BaseName} ({f.Attributes}, {f.Size} bytes)")));
            Console.WriteLine("GetTypeName: {0} / {1}", File.GetTypeName(text), File.GetTypeName(copies));
            Console.WriteLine("GetDisplayName: {0}", File.GetDisplayName(text));

            // The remaining copy is removed first so that copies is empty when the folder itself
            // is removed.
            File.Remove(Library.IO.Path.Combine(copies, "text.txt"));
            Folder.Remove(copies);
            Console.WriteLine("Remove: {0} exists {1}", copies, Directory.Exists(copies));

            string logFile = Library.IO.Path.Combine(folder, "example.log");
            var log = new Log(logFile, true);
            log.ElapsedWriteLine("start {0}", folder);
            log.ElapsedWriteLine("end");
            // The log is disposed before its file is read back on the next line.
            log.Dispose();
            Console.WriteLine("Log: {0}", System.IO.File.ReadAllText(logFile).Trim().Replace("\n", " | "));

            string trash = Library.IO.Path.Combine(folder, "to-delete");
            Directory.CreateDirectory(Library.IO.Path.Combine(trash, "inner"));
            Folder.Delete(trash);
            Console.WriteLine("Folder.Delete: {0} exists {1}", trash, Directory.Exists(trash));

            try {
                File.AddRightsToAccessControl("Everyone", FileSystemRights.Read, text);
                Folder.AddRightsToAccessControl("Everyone", FileSystemRights.Read, folder);
                Console.WriteLine("AddRightsToAccessControl: done");
            } catch (Exception e) {
                Console.WriteLine("AddRightsToAccessControl: {0}: {1}", e.GetType().FullName, e.Message);
            }
        }
    }
}
