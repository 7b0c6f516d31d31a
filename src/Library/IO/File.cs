/*
 * Static helpers for files: counting lines by scanning byte ranges on parallel tasks, finding the
 * first line-break sequence after any byte-order mark, turning readers into lazy line sequences,
 * asking the Windows shell for type and display names, and copying, moving, deleting, recycling
 * files and adding access rules. Copy and Move each have a string overload that maps
 * case-insensitive option words onto the enums and calls the enum overload, which does the work.
 * That work runs in a fixed order: validate the options, normalise the sequence-number suffix,
 * check the source, resolve and create the destination folder, settle a name clash, set aside an
 * existing target when overwriting, transfer, then delete or restore the set-aside file in a
 * finally block. Each of these methods captures one exception variable in its retry lambdas, so a
 * failure message shows the last error seen through Standard.Retry. Outcomes come back as Result
 * pairs of destination name and message, while failures are thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace Library.IO {
    /// <summary>
    /// File
    /// </summary>
    public class File : Library.IO.Base {
        /// <summary>
        /// 最大待機時間(ミリ秒)
        /// </summary>
        private static readonly int MAX_TIMEOUT = 3000;

        /// <summary>
        /// 既定のシーケンス番号接尾辞フォーマット（ファイル存在時）
        /// </summary>
        private static readonly string DefaultSequenceNoSuffixFormatWhenFileExists = " ({1})";

        /// <summary>
        /// Matches one brace group such as {0}, {} or {1:000}: any leading digits are dropped and
        /// the rest up to the closing brace is captured as group 1. Copy and Move rewrite each
        /// match to {1&lt;captured&gt;}, so the placeholder becomes argument 1, the sequence
        /// number; e.g. "_{0:000}" becomes "_{1:000}", which gives "a_001.txt" for index 1.
        /// </summary>
        private static readonly Regex mReBrace = new Regex(@"\{\d*([^\}]*)\}");

        /// <summary>
        /// Per-task slice of the file for NumberOfLines; each task writes only its own instance,
        /// and the values are read only after every task has finished, so the fields need no
        /// locking.
        /// </summary>
        private class FileAreaInfo {
            /// <summary>
            /// Byte offset where the slice begins; slices are laid out back to back from 0 in steps
            /// of the common slice size.
            /// </summary>
            public long Start {
                get;set;
            }

            /// <summary>
            /// Number of bytes the task reads; the last slice is trimmed so that all slices
            /// together end exactly at the file length.
            /// </summary>
            public long Size {
                get;set;
            }

            /// <summary>
            /// Final byte read in the slice, 0 when nothing was read; only the last slice's value
            /// decides whether an unterminated last line is counted.
            /// </summary>
            public byte LastByte {
                get;set;
            }

            /// <summary>
            /// Number of LF bytes (0x0A) found in the slice.
            /// </summary>
            public int LineCount {
                get;set;
            }
        }

        /// <summary>
        /// ファイルの行数(LF の数)を返す
        /// ※対応していない文字コードだとその限りじゃない
        /// ※ LF は「改行」「行区切り文字」と言われたりする
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <param name="threadCount">スレッド数[1 ～ ]</param>
        /// <param name="bufferSize">バッファーサイズ[KB][1 ～ ]</param>
        /// <returns>行数</returns>
        public static int NumberOfLines(string fileName, int threadCount = 4, int bufferSize = 4) {
            // スレッド数とバッファーサイズは適当な値に修正しておく
            if (threadCount < 1) {
                threadCount = 1;
            }
            if (bufferSize < 1) {
                bufferSize = 1;
            }

            // The length is taken once before the slices are planned, and each task reads at most
            // its slice size, so bytes appended to the file afterwards are not scanned.
            long fileSize = new FileInfo(fileName).Length;
            // The +1 rounds the slice size up so that threadCount slices cover the file; e.g. 10
            // bytes over 4 threads gives 3-byte slices starting at 0, 3, 6 and 9, 12 bytes in all.
            // A small file can yield fewer slices than threads: 2 bytes over 4 threads gives size
            // 1 and two slices.
            long threadSize = fileSize / threadCount + 1;
            long totalThreadSize = 0;
            bufferSize *= 1024;
            List<FileAreaInfo> fai = new List<FileAreaInfo>();
            // An empty file yields no slices and therefore no tasks; the method then returns 0,
            // because the final-line rule below needs a positive size.
            for (long s = 0;s < fileSize;s += threadSize) {
                fai.Add(new FileAreaInfo() { Start = s, Size = threadSize, LastByte = 0, LineCount = 0 });
                totalThreadSize += threadSize;
            }
            // The loop stops only once the slice starts reach or pass fileSize, so totalThreadSize
            // is never below it and this shrinks the last slice: in the 10-byte example it becomes
            // 3 + (10 - 12) = 1 byte, ending exactly at offset 10.
            if (fileSize != totalThreadSize) {
                fai[fai.Count - 1].Size += fileSize - totalThreadSize;
            }
            List<Exception> exceptions = new List<Exception>();
            List<Task> tasks = new List<Task>();
            foreach (FileAreaInfo fileAreaInfo in fai) {
                // Each slice is counted on its own thread-pool task with its own buffer and
                // FileStream; FileShare.Read lets these streams be open on the same file at once.
                // The lambda captures the foreach variable, which in C# 5 and later is a fresh
                // variable per iteration, so each task works on its own slice.
                tasks.Add(Task.Run(new Action(() => {
                    try {
                        fileAreaInfo.LineCount = 0;
                        byte[] buffer = new byte[bufferSize];
                        using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                            fs.Seek(fileAreaInfo.Start, SeekOrigin.Begin);
                            long remSize = fileAreaInfo.Size;
                            while (0 < remSize) {
                                // The request is capped at the bytes left in the slice, so a task
                                // never reads into the next slice; the cast to int is in range
                                // because the minimum is at most bufferSize.
                                int n = fs.Read(buffer, 0, (int)Math.Min(bufferSize, remSize));
                                for (int i = 0; i < n; i++) {
                                    if (buffer[i] == ((byte)'\n')) {
                                        fileAreaInfo.LineCount++;
                                    }
                                }
                                // Overwritten after every read, so once the loop ends it holds the
                                // final byte of the slice.
                                fileAreaInfo.LastByte = 0 < n ? buffer[n - 1] : (byte)0;
                                remSize -= n;
                            }
                        }
                    } catch (Exception e) {
                        // Several tasks can fail at the same time, so the shared list is locked;
                        // the other slices keep running, and one recorded error is rethrown only
                        // after all tasks end.
                        lock (exceptions) {
                            exceptions.Add(e);
                        }
                    }
                })));
            }
            // Blocks the caller until every task ends; the tasks catch their own exceptions, so
            // failures surface through the list below rather than through this wait.
            Task.WhenAll(tasks).Wait();

            if (0 < exceptions.Count) {
                throw exceptions[0];
            }

            int count = 0;
            byte lastByte = 0;
            // Slices are summed in file order, so after the loop lastByte is the final byte of the
            // last slice, which is the last byte of the file.
            foreach (FileAreaInfo fileAreaInfo in fai) {
                count += fileAreaInfo.LineCount;
                lastByte = fileAreaInfo.LastByte;
            }
            // A last line without a trailing LF still counts as a line: "a\nb" gives 1 + 1 = 2,
            // while "a\n" gives 1 and "\n\n" gives 2.
            if (0 < fileSize && lastByte != 10) {
                count++;
            }
            return count;
        }

        /// <summary>
        /// ファイルの改行コードを検出する。
        /// ※ 検出対象の改行コードは「\r\n」「\n」のみ。
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <param name="bufferSize">バッファサイズ(KB)[ 1 ～ ]</param>
        /// <returns>検出した改行コード</returns>
        public static string DetectLineFeedCode(string fileName, int bufferSize = 4) {
            if (bufferSize < 1) {
                bufferSize = 1;
            }
            // The size is given in KB and is at least 1 KB after the check above, so the buffer
            // length is always a multiple of both 2 and 4.
            bufferSize *= 1024;
            byte[] buffer = new byte[bufferSize];
            byte[] header = new byte[4];
            // Only CR (0x0D) and LF (0x0A) count as line-break bytes; the map both tests
            // membership and turns each byte into the character appended to the result.
            Dictionary<byte, char> lineFeedCodeTo16 = new Dictionary<byte, char>() { { 0x0D, '\r' }, { 0x0A, '\n' } };
            StringBuilder sb = new StringBuilder();
            // Holds the first line-break byte found; it stays 0 until then, and 0 is not a key in
            // the map, so the checks against it are false until the first CR or LF appears.
            byte prevByte = 0x00;

            // ●文字コードチェック
            // ◎ヘッダーからリードして文字コードを検出する
            // ◇サポートする文字コードは下記の 4 種類
            // 　UTF-16BE
            // 　UTF-16LE
            // 　UTF-32BE
            // 　UTF-32LE
            // ◇上記以外はシングルバイト文字(ASCII,ANSI を含む)と見做す
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // Up to four bytes are read for the mark check. After a UTF-32 mark the stream
                // already sits just past the mark, which is why those two branches do not seek.
                int readBytes = fs.Read(header, 0, header.Length);
                int addIndex = -1;
                int checkInterval = -1;
                // The UTF-32LE mark FF FE 00 00 begins with the UTF-16LE mark FF FE, so UTF-32 is
                // checked first; every later check runs only while addIndex is still -1.
                if (3 < readBytes) {
                    if (header[0] == 0xFF && header[1] == 0xFE && header[2] == 0x00 && header[3] == 0x00) {
                        // UTF-32LE
                        addIndex = 0;
                        // Little-endian UTF-32 stores the low byte of each unit first, so offset 0
                        // with a step of 4 lands on the bytes that carry CR and LF.
                        checkInterval = 4;
                    } else if (header[0] == 0x00 && header[1] == 0x00 && header[2] == 0xFE && header[3] == 0xFF) {
                        // UTF-32BE
                        addIndex = 3;
                        // Big-endian UTF-32 stores CR as 00 00 00 0D, so addIndex 3 selects the
                        // low byte of each 4-byte unit.
                        checkInterval = 4;
                    }
                }
                if (addIndex < 0 && 2 < readBytes && header[0] == 0xEF && header[1] == 0xBB && header[2] == 0xBF) {
                    // UTF-8
                    addIndex = 0;
                    checkInterval = 1;
                    // After the three-byte UTF-8 mark every byte is inspected; in UTF-8 the bytes
                    // 0x0D and 0x0A never occur inside multibyte sequences, so a byte-wise scan
                    // finds only real breaks.
                    fs.Seek(3, SeekOrigin.Begin);
                }
                if (addIndex < 0 && 1 < readBytes) {
                    if (header[0] == 0xFF && header[1] == 0xFE) {
                        // UTF-16LE
                        addIndex = 0;
                        // UTF-16LE stores CR as 0D 00, so the even byte of each 2-byte unit is
                        // inspected, starting right after the two-byte mark.
                        checkInterval = 2;
                        fs.Seek(2, SeekOrigin.Begin);
                    } else if (header[0] == 0xFE && header[1] == 0xFF) {
                        // UTF-16BE
                        addIndex = 1;
                        // UTF-16BE stores CR as 00 0D, so the odd byte of each 2-byte unit is
                        // inspected.
                        checkInterval = 2;
                        fs.Seek(2, SeekOrigin.Begin);
                    }
                }
                // Without a recognised mark the four header bytes are file content, so the stream
                // goes back to the start. With a mark, reading goes on right after it, so
                // code-unit alignment is kept.
                if (addIndex < 0) {
                    // Single Byte Character
                    addIndex = 0;
                    checkInterval = 1;
                    fs.Seek(0, SeekOrigin.Begin);
                }

                // ●改行コードチェック
                bool isBreak = false;
                // prevByte survives across buffer reads, so a CR LF pair split between two
                // buffers is still found.
                for (; !isBreak;) {
                    // The outer loop ends either when a break sequence has been settled or when
                    // the file is exhausted; a break in the very last bytes still counts, since
                    // reaching the end only stops reading.
                    int readBytes2 = fs.Read(buffer, 0, buffer.Length);
                    if (readBytes2 == 0) {
                        break;
                    }
                    // Offsets restart at addIndex for each buffer read and advance by the
                    // code-unit width chosen above.
                    for (int i = addIndex; i < readBytes2; i += checkInterval) {
                        // For a CR or LF: if a break byte came just before, the scan ends;
                        // otherwise the byte is appended and remembered. E.g. "ab\r\ncd" gives
                        // "\r\n", "ab\n\ncd" gives "\n" and "ab\rcd" gives "\r".
                        if (lineFeedCodeTo16.ContainsKey(buffer[i])) {
                            if (lineFeedCodeTo16.ContainsKey(prevByte)) {
                                // Two different break bytes in a row form a pair, which also
                                // yields "\n\r" for LF followed by CR; two equal ones end the scan
                                // with just the single character already appended.
                                if (prevByte != buffer[i]) {
                                    sb.Append(lineFeedCodeTo16[buffer[i]]);
                                }
                                isBreak = true;
                                break;
                            }
                            sb.Append(lineFeedCodeTo16[buffer[i]]);
                            prevByte = buffer[i];
                        } else {
                            // The first non-break byte after a break byte ends the scan, so only
                            // the first break sequence in the file is reported.
                            if (lineFeedCodeTo16.ContainsKey(prevByte)) {
                                isBreak = true;
                                break;
                            }
                        }
                    }
                }
            }

            // An empty string means no CR or LF was found at the inspected offsets; an empty file
            // also gives an empty string.
            return sb.ToString();
        }

        /// <summary>
        /// TextReader の readLine を foreach 等でイテレーション出来る様にします。
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static IEnumerable<string> Iterate(TextReader reader) {
            // ReadLine returns null at the end of input, which ends the sequence. The body runs
            // lazily, one line per MoveNext, and the reader is neither opened nor disposed here,
            // so it must stay open until enumeration is done.
            string line;
            while (true) {
                line = reader.ReadLine();
                if (line == null) {
                    break;
                }
                yield return line;
            }
        }

        /// <summary>
        /// StreamReader の ReadLine を foreach 等でイテレーション出来る様にします。
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static IEnumerable<string> Iterate(StreamReader reader) {
            // Stops on EndOfStream instead of a null line. A caller holding a StreamReader binds
            // to this overload, being the more specific one, even though the TextReader overload
            // would also accept the argument.
            while (!reader.EndOfStream) {
                yield return reader.ReadLine();
            }
        }

        /// <summary>
        /// 指定されたファイル種類名を取得する。
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <returns>ファイル種類名</returns>
        public static string GetTypeName(string fileName) {
            // Asks the Windows shell through SHGetFileInfo with the SHGFI_TYPENAME flag for the
            // file-type description text.
            SHFILEINFO shxinfo = new SHFILEINFO();

            //アロケーションと初期化
            shxinfo.szDisplayName = new string('\0', 260);
            // The two strings are pre-sized to 260 and 80 characters, the lengths of the
            // display-name and type-name buffers in the Windows SHFILEINFO structure, before the
            // structure is passed by reference with its marshalled size.
            shxinfo.szTypeName = new string('\0', 80);

            IntPtr ret = SHGetFileInfo(fileName, 0, ref shxinfo, (uint)Marshal.SizeOf(shxinfo), SHGFI.SHGFI_TYPENAME);
            // Only a return value of exactly 1 is taken as success; anything else, including 0,
            // throws with the file name in the message.
            if (ret.ToInt64() != 1) {
                throw new Exception($"Windows API SHGetFileInfo でエラーが発生しました。指定されたファイルが存在しない。指定されたファイルに対するアクセス権が無い。などが考えられます。 {fileName}");
            }

            return shxinfo.szTypeName;
        }

        /// <summary>
        /// 指定されたファイルの表示名を取得する。
        /// </summary>
        /// <param name="fileName">ファイル名</param>
        /// <returns>ファイルの表示名</returns>
        public static string GetDisplayName(string fileName) {
            SHFILEINFO shxinfo = new SHFILEINFO();

            //アロケーションと初期化
            shxinfo.szDisplayName = new string('\0', 260);
            shxinfo.szTypeName = new string('\0', 80);

            // Same call as in GetTypeName but with SHGFI_DISPLAYNAME, so szDisplayName is filled
            // instead; the same success rule of exactly 1 applies.
            IntPtr ret = SHGetFileInfo(fileName, 0, ref shxinfo, (uint)Marshal.SizeOf(shxinfo), SHGFI.SHGFI_DISPLAYNAME);
            if (ret.ToInt64() != 1) {
                throw new Exception($"Windows API SHGetFileInfo でエラーが発生しました。指定されたファイルが存在しない。指定されたファイルに対するアクセス権が無い。などが考えられます。 {fileName}");
            }

            return shxinfo.szDisplayName;
        }

        /// <summary>
        /// ファイルのコピーを行う。
        /// </summary>
        /// <param name="sourceFileName">コピー元ファイル名</param>
        /// <param name="destinationFileName">コピー先ファイル名</param>
        /// <param name="behaviorWhenFileExists">コピー先ファイルが既に存在した場合の挙動</param>
        /// <param name="destinationType">コピー先タイプ</param>
        /// <param name="sequenceNoSuffixFormatWhenFileExists">コピー先ファイル既存時のコピー先ファイル名のシーケンス番号接尾辞の置換形式</param>
        /// <returns>コピー先ファイル名, エラーメッセージ</returns>
        /// <exception cref="Exception"></exception>
        public static Result Copy(string sourceFileName, string destinationFileName, string behaviorWhenFileExists, string destinationType, string sequenceNoSuffixFormatWhenFileExists = null) {
            BehaviorWhenFileExists abehaviorWhenFileExists;
            DestinationType adestinationType;
            // Option words are matched case-insensitively through ToLower; an empty string selects
            // the default, SeqNo here and File below, and any other word throws. A null argument
            // fails at the ToLower call itself.
            switch (behaviorWhenFileExists.ToLower()) {
                case "seqno":
                case "":
                    abehaviorWhenFileExists = BehaviorWhenFileExists.SeqNo;
                    break;
                case "overwrite":
                    abehaviorWhenFileExists = BehaviorWhenFileExists.Overwrite;
                    break;
                case "donothing":
                    abehaviorWhenFileExists = BehaviorWhenFileExists.DoNothing;
                    break;
                case "error":
                    abehaviorWhenFileExists = BehaviorWhenFileExists.Error;
                    break;
                default:
                    throw new Exception($"「移動先ファイル既存時の挙動」に使用できない値が指定されています。 {behaviorWhenFileExists}");
            }
            switch (destinationType.ToLower()) {
                case "file":
                case "":
                    adestinationType = DestinationType.File;
                    break;
                case "folder":
                    adestinationType = DestinationType.Folder;
                    break;
                default:
                    throw new Exception($"「移動先タイプ」に使用できない値が指定されています。 {destinationType}");
            }
            // Forwards to the enum overload, which does all validation and file work; the suffix
            // format passes through unchanged, so null still means the default suffix there.
            return File.Copy(sourceFileName, destinationFileName, abehaviorWhenFileExists, adestinationType, sequenceNoSuffixFormatWhenFileExists);
        }

        /// <summary>
        /// ファイルのコピーを行う。
        /// </summary>
        /// <param name="sourceFileName">コピー元ファイル名</param>
        /// <param name="destinationFileName">コピー先ファイル名</param>
        /// <param name="behaviorWhenFileExists">コピー先ファイルが既に存在した場合の挙動</param>
        /// <param name="destinationType">コピー先タイプ</param>
        /// <param name="sequenceNoSuffixFormatWhenFileExists">コピー先ファイル既存時のコピー先ファイル名のシーケンス番号接尾辞の置換形式</param>
        /// <returns>コピー先ファイル名, エラーメッセージ</returns>
        /// <exception cref="Exception"></exception>
        public static Result Copy(string sourceFileName, string destinationFileName, BehaviorWhenFileExists behaviorWhenFileExists = BehaviorWhenFileExists.SeqNo, DestinationType destinationType = DestinationType.File, string sequenceNoSuffixFormatWhenFileExists = null) {
            // One exception slot shared by every retry lambda below; each failing attempt
            // overwrites it, so messages report the latest failure, and when it is still null the
            // type and message parts come out empty.
            Exception e = null;
            // Set only for Overwrite; tells the later step to move an existing destination aside
            // before copying.
            bool bRenameFile = false;
            // Name that an existing destination was moved to; it stays empty unless that step ran,
            // and the finally block uses its length to decide whether there is anything to delete
            // or restore.
            string destinationBackupFileName = "";

            // 引数が正常かの確認
            if (!Enum.IsDefined(typeof(BehaviorWhenFileExists), behaviorWhenFileExists)) {
                throw new Exception($"「コピー先ファイル既存時の挙動」に使用できない値が指定されています。 {behaviorWhenFileExists.ToString()}");
            }
            if (!Enum.IsDefined(typeof(DestinationType), destinationType)) {
                throw new Exception($"「コピー先タイプ」に使用できない値が指定されています。 {destinationType.ToString()}");
            }

            // sequenceNoSuffixFormatWhenFileExists は C# と ASZ の差を埋める為に {} の表記を変換している
            if (string.IsNullOrEmpty(sequenceNoSuffixFormatWhenFileExists)) {
                sequenceNoSuffixFormatWhenFileExists = DefaultSequenceNoSuffixFormatWhenFileExists;
            } else {
                sequenceNoSuffixFormatWhenFileExists = mReBrace.Replace(sequenceNoSuffixFormatWhenFileExists, (Match m) => {
                    return $"{{1{m.Groups[1].Value}}}";
                });
            }
            // sequenceNoSuffixFormatWhenFileExists に {} が無ければ末尾に既定値を追加する
            if (!mReBrace.IsMatch(sequenceNoSuffixFormatWhenFileExists)) {
                sequenceNoSuffixFormatWhenFileExists += DefaultSequenceNoSuffixFormatWhenFileExists;
            }

            // コピー元ファイル名が空文字 → 即終了
            if (sourceFileName.Length == 0) {
                return new Result("", "コピー元ファイル名が空文字列だった為、ファイルコピーは行いません。");
            }

            // コピー元ファイルが存在しない → エラー
            if (!System.IO.File.Exists(sourceFileName)) {
                throw new Exception($"コピー元ファイルが存在しません。 {sourceFileName}");
            }

            // コピー先タイプに応じて、コピー先ファイル名の末尾にコピー元のファイル名を付加する
            if (destinationType == DestinationType.Folder) {
                // With Folder the destination is treated as a folder and the source's file name is
                // appended: "C:\src\a.txt" to "D:\out" gives "D:\out\a.txt".
                destinationFileName = Path.Combine(destinationFileName, System.IO.Path.GetFileName(sourceFileName));
            }

            // コピー先フォルダーの作成を試みる
            string destinationFolderName = System.IO.Path.GetDirectoryName(destinationFileName);
            if (0 < destinationFolderName.Length && !System.IO.Directory.Exists(destinationFolderName)) {
                // Standard.Retry runs the lambda, which returns false after storing any exception
                // in e; if Retry reports failure the method throws with the last exception's type
                // and message.
                if (!Standard.Retry(() => {
                    try {
                        System.IO.Directory.CreateDirectory(destinationFolderName);
                    } catch (Exception e2) {
                        e = e2;
                        return false;
                    }
                    return true;
                })) {
                    throw new Exception($"コピー先フォルダーの作成に失敗しました。 {destinationFolderName} ({e?.GetType().FullName}: {e?.Message})");
                }
            }

            // コピー先ファイルが存在した場合の挙動に応じての処理
            switch (behaviorWhenFileExists) {
                // The requested name is tried first, then names with rising sequence numbers,
                // until one does not exist; the copy itself does not overwrite, so a name taken in
                // the meantime makes the copy fail.
                case BehaviorWhenFileExists.SeqNo: {
                    // 通し番号付きのファイル名を作成し、上書きを禁止してコピーする
                    string basename = System.IO.Path.GetFileNameWithoutExtension(destinationFileName);
                    string extension = System.IO.Path.GetExtension(destinationFileName);
                    string buffer = "";
                    basename = Path.Combine(destinationFolderName, basename);
                    // Placeholders: {0} is folder plus base name, {1} the sequence number, {2} the
                    // extension with its dot; with the default suffix "out\a.txt" becomes "out\a
                    // (1).txt", then "out\a (2).txt".
                    string format = $"{{0}}{sequenceNoSuffixFormatWhenFileExists}{{2}}";
                    bool isIndexFind = false;

                    // The search is bounded by time, not by count: once 3000 ms (MAX_TIMEOUT) have
                    // passed since this point the loop stops and, with no free name found, the
                    // method throws.
                    Task delayTask = Task.Delay(MAX_TIMEOUT);
                    foreach (int index in Standard.Range(int.MaxValue)) {
                        if (delayTask.IsCompleted) {
                            break;
                        }
                        try {
                            // Index 0 or below tests the requested name itself; a suffix that
                            // string.Format rejects, such as one with an unmatched brace, ends the
                            // search and leads to the throw below.
                            buffer = 0 < index ? string.Format(format, basename, index, extension) : destinationFileName;
                        } catch {
                            break;
                        }
                        if (!System.IO.File.Exists(buffer)) {
                            isIndexFind = true;
                            break;
                        }
                    }
                    if (!isIndexFind) {
                        throw new Exception($"コピー先ファイル名の作成に失敗しました。 {sequenceNoSuffixFormatWhenFileExists}");
                    }

                    destinationFileName = buffer;
                    break;
                }
                // Overwrite does not copy over the target directly: an existing target is first
                // renamed to a backup so that it can be restored if the copy fails.
                case BehaviorWhenFileExists.Overwrite:
                    // 上書きを許可する
                    bRenameFile = true;
                    break;
                // DoNothing returns a Result naming the existing file without copying, and Error
                // throws instead; both test existence once, at this point.
                case BehaviorWhenFileExists.DoNothing:
                    // コピー先ファイルが存在するなら即終了
                    if (System.IO.File.Exists(destinationFileName)) {
                        return new Result(destinationFileName, $"コピー先ファイルが存在する為、ファイルコピーは行いません。 {sourceFileName} → {destinationFileName}");
                    }
                    break;
                case BehaviorWhenFileExists.Error:
                    // コピー先ファイルが存在するならエラー
                    if (System.IO.File.Exists(destinationFileName)) {
                        throw new Exception($"コピー先ファイルが存在します。 {sourceFileName} → {destinationFileName}");
                    }
                    break;
            }

            // Runs only for Overwrite, and only when the target exists at this moment.
            if (bRenameFile && System.IO.File.Exists(destinationFileName)) {
                string basename = System.IO.Path.GetFileNameWithoutExtension(destinationFileName);
                string extension = System.IO.Path.GetExtension(destinationFileName);
                string buffer = "";
                basename = Path.Combine(destinationFolderName, basename);
                bool isIndexFind = false;

                // Backup names take the form "<name> copy (n)<ext>", e.g. "a copy (1).txt"; index
                // 0 is the target itself, which exists, so the first candidate that can be chosen
                // is n = 1, under the same 3000 ms limit.
                Task delayTask = Task.Delay(MAX_TIMEOUT);
                foreach (int index in Standard.Range(int.MaxValue)) {
                    if (delayTask.IsCompleted) {
                        break;
                    }
                    buffer = 0 < index ? $"{basename} copy ({index}){extension}" : destinationFileName;
                    if (!System.IO.File.Exists(buffer)) {
                        isIndexFind = true;
                        break;
                    }
                }
                if (!isIndexFind) {
                    throw new Exception($"コピー先ファイルの退避ファイル名の作成に失敗しました。 {buffer}");
                }

                // Renaming the target to the backup frees its name for File.Copy; if the rename
                // keeps failing the method throws before anything is copied.
                destinationBackupFileName = buffer;

                // リネームを試みる
                if (!Standard.Retry(() => {
                    try {
                        System.IO.File.Move(destinationFileName, destinationBackupFileName);
                    } catch (Exception e2) {
                        e = e2;
                        return false;
                    }
                    return true;
                })) {
                    throw new Exception($"コピー先ファイルの退避リトライに失敗しました。 {sourceFileName} → {destinationFileName} ({e?.GetType().FullName}: {e?.Message})");
                }
            }

            // Starts false so that any exception inside the try leaves it false and the finally
            // block takes the restore path.
            bool isSuccess = false;
            try {
                // コピーを試みる
                isSuccess = Standard.Retry(() => {
                    // The two-argument File.Copy never overwrites and throws when the destination
                    // exists; the lambda turns any exception into a false result for Retry.
                    try {
                        System.IO.File.Copy(sourceFileName, destinationFileName);
                    } catch (Exception e2) {
                        e = e2;
                        return false;
                    }
                    return true;
                });
                if (!isSuccess) {
                    throw new Exception($"ファイルのコピーリトライに失敗しました。 {sourceFileName} → {destinationFileName} ({e?.GetType().FullName}: {e?.Message})");
                }
                // The returned name can differ from the one passed in: Folder appends the source
                // name and SeqNo may add a suffix.
                return new Result(destinationFileName, $"{sourceFileName} から {destinationFileName} へコピーしました。");
            } finally {
                // Cleanup errors are swallowed by the empty catch at the end, so nothing here
                // replaces the result or the exception of the try block.
                try {
                    if (isSuccess) {
                        // After success the backup of the overwritten file is deleted; whether
                        // that deletion succeeds is not checked.
                        if (0 < destinationBackupFileName.Length && System.IO.File.Exists(destinationBackupFileName)) {
                            Standard.Retry(() => {
                                try {
                                    System.IO.File.Delete(destinationBackupFileName);
                                } catch (Exception e2) {
                                    e = e2;
                                    return false;
                                }
                                return true;
                            });
                        }
                    } else {
                        // On failure whatever sits at the destination is deleted, and then the
                        // backup, if any, is moved back, but only when the destination name is
                        // free so that the move cannot collide.
                        if (System.IO.File.Exists(destinationFileName)) {
                            Standard.Retry(() => {
                                try {
                                    System.IO.File.Delete(destinationFileName);
                                } catch {
                                    return false;
                                }
                                return true;
                            });
                        }
                        if (0 < destinationBackupFileName.Length && System.IO.File.Exists(destinationBackupFileName) && !System.IO.File.Exists(destinationFileName)) {
                            Standard.Retry(() => {
                                try {
                                    System.IO.File.Move(destinationBackupFileName, destinationFileName);
                                } catch (Exception e2) {
                                    e = e2;
                                    return false;
                                }
                                return true;
                            });
                        }
                    }
                } catch { }
            }
        }

        /// <summary>
        /// ファイルの移動を行う
        /// </summary>
        /// <param name="sourceFileName">移動元ファイル名</param>
        /// <param name="destinationFileName">移動先ファイル名</param>
        /// <param name="behaviorWhenFileExists">移動先ファイルが既に存在した場合の挙動</param>
        /// <param name="destinationType">移動先タイプ</param>
        /// <param name="moveMethod">移動方式</param>
        /// <param name="sequenceNoSuffixFormatWhenFileExists">移動先ファイル既存時の移動先ファイル名のシーケンス番号接尾辞の置換形式</param>
        /// <returns>移動先ファイル名, エラーメッセージ</returns>
        /// <exception cref="Exception"></exception>
        public static Result Move(string sourceFileName, string destinationFileName, string behaviorWhenFileExists, string destinationType, string moveMethod, string sequenceNoSuffixFormatWhenFileExists = null) {
            BehaviorWhenFileExists abehaviorWhenFileExists;
            DestinationType adestinationType;
            MoveMethod amoveMethod;
            // Option words match case-insensitively; an empty string selects SeqNo and File, and
            // unknown words throw with the offending value.
            switch (behaviorWhenFileExists.ToLower()) {
                case "seqno":
                case "":
                    abehaviorWhenFileExists = BehaviorWhenFileExists.SeqNo;
                    break;
                case "overwrite":
                    abehaviorWhenFileExists = BehaviorWhenFileExists.Overwrite;
                    break;
                case "donothing":
                    abehaviorWhenFileExists = BehaviorWhenFileExists.DoNothing;
                    break;
                case "error":
                    abehaviorWhenFileExists = BehaviorWhenFileExists.Error;
                    break;
                default:
                    throw new Exception($"「移動先ファイル既存時の挙動」に使用できない値が指定されています。 {behaviorWhenFileExists}");
            }
            switch (destinationType.ToLower()) {
                case "file":
                case "":
                    adestinationType = DestinationType.File;
                    break;
                case "folder":
                    adestinationType = DestinationType.Folder;
                    break;
                default:
                    throw new Exception($"「移動先タイプ」に使用できない値が指定されています。 {destinationType}");
            }
            // Empty or "copydelete" selects CopyDelete, the default, and "move" selects Move.
            switch (moveMethod.ToLower()) {
                case "copydelete":
                case "":
                    amoveMethod = MoveMethod.CopyDelete;
                    break;
                case "move":
                    amoveMethod = MoveMethod.Move;
                    break;
                default:
                    throw new Exception($"「移動方式」に使用できない値が指定されています。 {moveMethod}");
            }
            // Hands off to the enum overload with the suffix format unchanged.
            return File.Move(sourceFileName, destinationFileName, abehaviorWhenFileExists, adestinationType, amoveMethod, sequenceNoSuffixFormatWhenFileExists);
        }

        /// <summary>
        /// ファイルの移動を行う
        /// </summary>
        /// <param name="sourceFileName">移動元ファイル名</param>
        /// <param name="destinationFileName">移動先ファイル名</param>
        /// <param name="behaviorWhenFileExists">移動先ファイルが既に存在した場合の挙動</param>
        /// <param name="destinationType">移動先タイプ</param>
        /// <param name="moveMethod">移動方式</param>
        /// <param name="sequenceNoSuffixFormatWhenFileExists">移動先ファイル既存時の移動先ファイル名のシーケンス番号接尾辞の置換形式</param>
        /// <returns>移動先ファイル名, エラーメッセージ</returns>
        /// <exception cref="Exception"></exception>
        public static Result Move(string sourceFileName, string destinationFileName, BehaviorWhenFileExists behaviorWhenFileExists = BehaviorWhenFileExists.SeqNo, DestinationType destinationType = DestinationType.File, MoveMethod moveMethod = MoveMethod.CopyDelete, string sequenceNoSuffixFormatWhenFileExists = null) {
            // Follows the same steps as the enum Copy overload up to the transfer, with one
            // exception slot shared across all retry lambdas; only the backup naming and the
            // transfer step differ.
            Exception e = null;
            bool bRenameFile = false;
            string destinationBackupFileName = "";

            // 引数が正常かの確認
            if (!Enum.IsDefined(typeof(BehaviorWhenFileExists), behaviorWhenFileExists)) {
                throw new Exception($"「移動先ファイル既存時の挙動」に使用できない値が指定されています。 {behaviorWhenFileExists.ToString()}");
            }
            if (!Enum.IsDefined(typeof(DestinationType), destinationType)) {
                throw new Exception($"「移動先タイプ」に使用できない値が指定されています。 {destinationType.ToString()}");
            }
            // Checked like the other two enums, since only a defined member selects one of the
            // transfer branches below.
            if (!Enum.IsDefined(typeof(MoveMethod), moveMethod)) {
                throw new Exception($"「移動方式」に使用できない値が指定されています。 {moveMethod.ToString()}");
            }

            // sequenceNoSuffixFormatWhenFileExists は C# と ASZ の差を埋める為に {} の表記を変換している
            if (string.IsNullOrEmpty(sequenceNoSuffixFormatWhenFileExists)) {
                sequenceNoSuffixFormatWhenFileExists = DefaultSequenceNoSuffixFormatWhenFileExists;
            } else {
                sequenceNoSuffixFormatWhenFileExists = mReBrace.Replace(sequenceNoSuffixFormatWhenFileExists, (Match m) => {
                    return $"{{1{m.Groups[1].Value}}}";
                });
            }
            // sequenceNoSuffixFormatWhenFileExists に {} が無ければ末尾に既定値を追加する
            if (!mReBrace.IsMatch(sequenceNoSuffixFormatWhenFileExists)) {
                sequenceNoSuffixFormatWhenFileExists += DefaultSequenceNoSuffixFormatWhenFileExists;
            }

            // 移動元ファイル名が空文字 → 即終了
            if (sourceFileName.Length == 0) {
                return new Result("", "移動元ファイル名が空文字列だった為、ファイル移動は行いません。");
            }

            // 移動元ファイルが存在しない → エラー
            if (!System.IO.File.Exists(sourceFileName)) {
                throw new Exception($"移動元ファイルが存在しません。 {sourceFileName}");
            }

            // コピー先タイプに応じて、コピー先ファイル名の末尾にコピー元のファイル名を付加する
            if (destinationType == DestinationType.Folder) {
                // With Folder the source's file name is appended to the destination, which is
                // treated as a folder.
                destinationFileName = Path.Combine(destinationFileName, System.IO.Path.GetFileName(sourceFileName));
            }

            // コピー先フォルダーの作成を試みる
            string destinationFolderName = System.IO.Path.GetDirectoryName(destinationFileName);
            // Creation of a missing destination folder goes through Standard.Retry exactly as in
            // Copy, throwing with the last exception if it never succeeds.
            if (0 < destinationFolderName.Length && !System.IO.Directory.Exists(destinationFolderName)) {
                if (!Standard.Retry(() => {
                    try {
                        System.IO.Directory.CreateDirectory(destinationFolderName);
                    } catch (Exception e2) {
                        e = e2;
                        return false;
                    }
                    return true;
                })) {
                    throw new Exception($"コピー先フォルダーの作成に失敗しました。 {destinationFolderName} ({e?.GetType().FullName}: {e?.Message})");
                }
            }

            switch (behaviorWhenFileExists) {
                case BehaviorWhenFileExists.SeqNo: {
                    // 通し番号付きのファイル名を作成し、上書きを禁止して移動する
                    string basename = System.IO.Path.GetFileNameWithoutExtension(destinationFileName);
                    string extension = System.IO.Path.GetExtension(destinationFileName);
                    string buffer = "";
                    basename = Path.Combine(destinationFolderName, basename);
                    // Same candidate names as in Copy: {0} is folder plus base name, {1} the
                    // number and {2} the extension with its dot.
                    string format = $"{{0}}{sequenceNoSuffixFormatWhenFileExists}{{2}}";
                    bool isIndexFind = false;

                    // Candidate search stops after 3000 ms, after which the method throws if no
                    // free name was found.
                    Task delayTask = Task.Delay(MAX_TIMEOUT);
                    foreach (int index in Standard.Range(int.MaxValue)) {
                        if (delayTask.IsCompleted) {
                            break;
                        }
                        try {
                            buffer = 0 < index ? string.Format(format, basename, index, extension) : destinationFileName;
                        } catch {
                            break;
                        }
                        if (!System.IO.File.Exists(buffer)) {
                            isIndexFind = true;
                            break;
                        }
                    }
                    if (!isIndexFind) {
                        throw new Exception($"移動先ファイル名の作成に失敗しました。 {sequenceNoSuffixFormatWhenFileExists}");
                    }

                    destinationFileName = buffer;
                    break;
                }
                // Overwrite moves an existing target aside first so that it can be restored if the
                // move fails.
                case BehaviorWhenFileExists.Overwrite:
                    // 上書きを許可する
                    bRenameFile = true;
                    break;
                case BehaviorWhenFileExists.DoNothing:
                    // 移動先ファイルが存在するなら即終了
                    if (System.IO.File.Exists(destinationFileName)) {
                        return new Result(destinationFileName, $"移動先ファイルが存在する為、ファイル移動は行いません。 {sourceFileName} → {destinationFileName}");
                    }
                    break;
                case BehaviorWhenFileExists.Error:
                    // 移動先ファイルが存在するならエラー
                    if (System.IO.File.Exists(destinationFileName)) {
                        throw new Exception($"移動先ファイルが存在します。 {sourceFileName} → {destinationFileName}");
                    }
                    break;
            }

            // 移動先ファイルが存在した場合の挙動に応じての処理
            if (bRenameFile && System.IO.File.Exists(destinationFileName)) {
                // 通し番号付きのファイル名を作成し、上書きを許可し移動する
                string basename = System.IO.Path.GetFileNameWithoutExtension(destinationFileName);
                string extension = System.IO.Path.GetExtension(destinationFileName);
                string buffer = "";
                basename = Path.Combine(destinationFolderName, basename);
                bool isIndexFind = false;

                // Backup names are "<name> move (n)<ext>", starting in effect from n = 1 because
                // index 0 is the target itself, which exists.
                Task delayTask = Task.Delay(MAX_TIMEOUT);
                foreach (int index in Standard.Range(int.MaxValue)) {
                    if (delayTask.IsCompleted) {
                        break;
                    }
                    buffer = 0 < index ? $"{basename} move ({index}){extension}" : destinationFileName;
                    if (!System.IO.File.Exists(buffer)) {
                        isIndexFind = true;
                        break;
                    }
                }
                if (!isIndexFind) {
                    throw new Exception($"移動先ファイルの退避ファイル名の作成に失敗しました。 {buffer}");
                }

                // Renaming the target frees its name; the two-argument File.Move and File.Copy
                // below do not overwrite, so the existing file must be out of the way first.
                destinationBackupFileName = buffer;

                // リネームを試みる
                if (!Standard.Retry(() => {
                    try {
                        System.IO.File.Move(destinationFileName, destinationBackupFileName);
                    } catch (Exception e2) {
                        e = e2;
                        return false;
                    }
                    return true;
                })) {
                    throw new Exception($"移動先ファイルの退避リトライに失敗しました。 {sourceFileName} → {destinationFileName} ({e?.GetType().FullName}: {e?.Message})");
                }
            }

            // Stays false on any exception in the try, sending the finally block down the restore
            // path.
            bool isSuccess = false;
            try {
                // 移動を試みる
                if (moveMethod == MoveMethod.Move) {
                    // A single File.Move through Retry; if Retry reports failure the method throws
                    // with the last exception.
                    isSuccess = Standard.Retry(() => {
                        try {
                            System.IO.File.Move(sourceFileName, destinationFileName);
                        } catch (Exception e2) {
                            e = e2;
                            return false;
                        }
                        return true;
                    });
                    if (!isSuccess) {
                        throw new Exception($"ファイルの移動リトライに失敗しました。 {sourceFileName} → {destinationFileName} ({e?.GetType().FullName}: {e?.Message})");
                    }
                } else {
                    // CopyDelete copies first and deletes the source only after the copy has
                    // succeeded, so the source is never removed while no copy exists.
                    isSuccess = Standard.Retry(() => {
                        try {
                            System.IO.File.Copy(sourceFileName, destinationFileName);
                        } catch (Exception e2) {
                            e = e2;
                            return false;
                        }
                        return true;
                    });
                    if (!isSuccess) {
                        throw new Exception($"ファイルのコピーリトライに失敗しました。 {sourceFileName} → {destinationFileName} ({e?.GetType().FullName}: {e?.Message})");
                    }
                    // If the source cannot be deleted, isSuccess is false again and the finally
                    // block deletes the new copy at the destination and restores any backup,
                    // leaving the source where it was.
                    isSuccess = Standard.Retry(() => {
                        try {
                            System.IO.File.Delete(sourceFileName);
                        } catch (Exception e2) {
                            e = e2;
                            return false;
                        }
                        return true;
                    });
                    if (!isSuccess) {
                        throw new Exception($"ファイルの削除リトライに失敗しました。 {sourceFileName} → {destinationFileName} ({e?.GetType().FullName}: {e?.Message})");
                    }
                }
                // The returned name may carry the folder-appended source name or a sequence
                // suffix.
                return new Result(destinationFileName, $"{sourceFileName} から {destinationFileName} へ移動しました。");
            } finally {
                try {
                    // Cleanup matches Copy's: delete the backup after success; after failure
                    // remove the destination, then move the backup back when the name is free. Any
                    // cleanup error is swallowed.
                    if (isSuccess) {
                        if (0 < destinationBackupFileName.Length && System.IO.File.Exists(destinationBackupFileName)) {
                            Standard.Retry(() => {
                                try {
                                    System.IO.File.Delete(destinationBackupFileName);
                                } catch (Exception e2) {
                                    e = e2;
                                    return false;
                                }
                                return true;
                            });
                        }
                    } else {
                        if (System.IO.File.Exists(destinationFileName)) {
                            Standard.Retry(() => {
                                try {
                                    System.IO.File.Delete(destinationFileName);
                                } catch {
                                    return false;
                                }
                                return true;
                            });
                        }
                        if (0 < destinationBackupFileName.Length && System.IO.File.Exists(destinationBackupFileName) && !System.IO.File.Exists(destinationFileName)) {
                            Standard.Retry(() => {
                                try {
                                    System.IO.File.Move(destinationBackupFileName, destinationFileName);
                                } catch (Exception e2) {
                                    e = e2;
                                    return false;
                                }
                                return true;
                            });
                        }
                    }
                } catch { }
            }
        }

        /// <summary>
        /// ファイルの削除を行う。
        /// </summary>
        /// <param name="sourceFileName">消去元ファイル名</param>
        public static void Delete(string sourceFileName) {
            Exception e = null;
            // The existence check sits inside the retried lambda, so a missing file, or one that
            // vanishes between attempts, counts as success and nothing is thrown.
            if (!Standard.Retry(() => {
                if (!System.IO.File.Exists(sourceFileName)) {
                    return true;
                }
                try {
                    System.IO.File.Delete(sourceFileName);
                } catch (Exception e2) {
                    e = e2;
                    return false;
                }
                return true;
            })) {
                throw new Exception($"ファイルの削除リトライに失敗しました。 {sourceFileName} ({e?.GetType().FullName}: {e?.Message})");
            }
        }

        /// <summary>
        /// ファイルを消去する。
        /// </summary>
        /// <param name="handle">[参考] null を指定する</param>
        /// <param name="sourceFileName">消去元ファイル名</param>
        /// <param name="allowUndo">ごみ箱使用可否</param>
        public static void Remove(IntPtr handle, string sourceFileName, bool allowUndo = true) {
            // The shell is asked to delete without a progress dialog, confirmation prompts or
            // error dialogs, acting only on files when wildcards are used; FOF_ALLOWUNDO sends the
            // file to the Recycle Bin instead of deleting it outright.
            FOFlags flags = FOFlags.FOF_SILENT | FOFlags.FOF_NOCONFIRMATION | FOFlags.FOF_FILESONLY | FOFlags.FOF_NOCONFIRMMKDIR | FOFlags.FOF_NOERRORUI;
            if (allowUndo) {
                flags |= FOFlags.FOF_ALLOWUNDO;
            }

            // pFrom is a list of NUL-terminated names closed by an extra NUL; the appended '\0'
            // ends this single name and the terminator added when the string is marshalled closes
            // the list. pTo stays null since a delete has no target.
            SHFILEOPSTRUCT FileOpStruct = new SHFILEOPSTRUCT() {
                hwnd = handle,
                wFunc = FOFunc.FO_DELETE,
                pFrom = sourceFileName + '\0',
                pTo = null,
                fFlags = flags,
                fAnyOperationsAborted = false,
                hNameMappings = System.IntPtr.Zero,
                lpszProgressTitle = "Remove File"
            };

            // Any non-zero return code is treated as failure; the code itself is not included in
            // the message.
            if (SHFileOperation(ref FileOpStruct) != 0) {
                throw new Exception($"Windows API SHFileOperation でエラーが発生しました。指定されたファイルが存在しない。指定されたファイルに対するアクセス権が無い。などが考えられます。 {sourceFileName}");
            }
        }

        /// <summary>
        /// ファイルを消去する。
        /// </summary>
        /// <param name="sourceFileName">消去元ファイル名</param>
        /// <param name="allowUndo">ごみ箱使用可否</param>
        public static void Remove(string sourceFileName, bool allowUndo = true) {
            // IntPtr.Zero means no owner window for any shell UI.
            File.Remove(System.IntPtr.Zero, sourceFileName, allowUndo);
        }

        /// <summary>
        /// 指定されたユーザー名/グループ名に指定されたアクセス権を付与する。
        /// ※ ワイルドカード(*?)を使用することが出来る
        /// </summary>
        /// <param name="userOrGroup">付与対象のユーザー名かグループ名</param>
        /// <param name="rights">付与するアクセス権の列挙型 FileSystemRights</param>
        /// <param name="fileName">対象のファイル</param>
        public static void AddRightsToAccessControl(string userOrGroup, FileSystemRights rights, string fileName) {
            // One Allow rule is built once and reused for each matching file; no inheritance or
            // propagation flags are set, which suits files, as they have no children.
            var rule = new FileSystemAccessRule(userOrGroup, rights, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow);
            // Handles one file: a file missing at that moment is skipped, otherwise its ACL is
            // read, searched and written back only when a rule was added.
            Action<string> _AddRightsToAccessControl = (_fileName) => {
                FileSecurity sec = null;
                if (System.IO.File.Exists(_fileName)) {
                    sec = System.IO.File.GetAccessControl(_fileName);
                } else {
                    return;
                }
                bool isGroupOrUserNameExists = false;
                bool isRightsExists = false;
                // Both explicit and inherited rules are read, with identities translated to
                // account names compared case-insensitively; a rule counts as covering only if it
                // alone holds every requested right bit. E.g. asking for ReadAndExecute when the
                // account's only rule grants Read means the new rule is added.
                foreach (FileSystemAccessRule r in sec.GetAccessRules(true, true, typeof(NTAccount))) {
                    try {
                        if (((NTAccount)r.IdentityReference).Value.ToLower() == userOrGroup.ToLower()) {
                            isGroupOrUserNameExists = true;
                            if ((r.FileSystemRights & rights) == rights) {
                                isRightsExists = true;
                                break;
                            }
                        }
                    } catch { }
                }
                var isDirty = false;
                // If the account has rules but none covers the rights, AddAccessRule adds the
                // rights to that account's Allow rules. If the account has no rule at all, the
                // new rule is added.
                if (isGroupOrUserNameExists) {
                    if (!isRightsExists) {
                        sec?.AddAccessRule(rule);
                        isDirty = true;
                    }
                } else {
                    sec?.AddAccessRule(rule);
                    isDirty = true;
                }
                // SetAccessControl runs only when a rule was added, so files that are already
                // covered are not rewritten.
                if (isDirty && sec != null) {
                    System.IO.File.SetAccessControl(_fileName, sec);
                }
                return;
            };

            // The name part may hold * and ? wildcards and serves as the EnumerateFiles pattern in
            // the top directory only; a name with no folder part searches the current directory,
            // e.g. "*.log" gives folder "." and pattern "*.log". A pattern that matches nothing
            // changes nothing and raises no error.
            string directoryName = System.IO.Path.GetDirectoryName(fileName);
            string basename = System.IO.Path.GetFileName(fileName);
            if (directoryName.Length == 0) {
                directoryName = ".";
            }
            foreach (string targetFileName in System.IO.Directory.EnumerateFiles(directoryName, basename, System.IO.SearchOption.TopDirectoryOnly)) {
                _AddRightsToAccessControl(targetFileName);
            }
        }

        /// <summary>
        /// Returned by Copy and Move: the destination name actually used (empty when the source
        /// name was empty, the existing file for DoNothing) and a message describing what was or
        /// was not done; failures are thrown, not returned.
        /// </summary>
        public class Result {
            /// <summary>
            /// 移動先ファイル名
            /// </summary>
            public string DestinationFileName {
                get;
            }

            /// <summary>
            /// エラーメッセージ
            /// </summary>
            public string Message {
                get;
            }

            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="destinationFileName">移動先ファイル名</param>
            /// <param name="message">エラーメッセージ</param>
            public Result(string destinationFileName, string message) {
                // Both values are fixed at construction, since the properties are get-only.
                DestinationFileName = destinationFileName;
                Message = message;
            }
        }

        /// <summary>
        /// コピー先ファイル既存時の挙動列挙型
        /// </summary>
        public enum BehaviorWhenFileExists {
            /// <summary>
            /// シーケンス番号
            /// </summary>
            SeqNo,

            /// <summary>
            /// 上書き
            /// </summary>
            Overwrite,

            /// <summary>
            /// 何もしない
            /// </summary>
            DoNothing,

            /// <summary>
            /// 例外発生
            /// </summary>
            Error,
        }

        /// <summary>
        /// コピー先タイプ列挙型
        /// </summary>
        public enum DestinationType {
            /// <summary>
            /// ファイル
            /// </summary>
            File,

            /// <summary>
            /// フォルダー
            /// </summary>
            Folder,
        }

        /// <summary>
        /// 移動方式列挙型
        /// </summary>
        public enum MoveMethod {
            /// <summary>
            /// 移動(同一物理ドライブ以外の間で移動すると実質コピー処理)
            /// </summary>
            Move,

            /// <summary>
            /// コピー後にコピー元を削除
            /// </summary>
            CopyDelete
        }
    }
}
