/*
 * Provides Windows folder utilities: deleting folders with retries or through the shell, granting
 * an access rule across a folder tree, and lazily enumerating directory entries.
 * EnumerateFileInfos walks a folder with FindFirstFile/FindNextFile, matches each entry name
 * against wildcard patterns turned into case-insensitive regexes, and recurses depth-first into
 * subfolders when AllFolders is set, returning FileInfo snapshots built from the native find data.
 * EnumerateFiles relies on Directory.EnumerateFiles instead. Both families poll a shared Cancel
 * object's Request flag between entries so a caller can stop a long walk. Log appends lines to a
 * UTF-8 file, or writes them to the console, optionally prefixed with total and lap times.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;
using System.Security;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Library.IO
{
	/// <summary>
	/// Bit flags that are combined with |, so HasFlag tests each option on its own; TopFolderOnly
	/// is zero, meaning no recursion and no explicit target.
	/// </summary>
	[Flags]
	public enum SearchOption
	{
		TopFolderOnly = 0x000000,
		AllFolders = 0x000001,
		/// <summary>
		/// When neither TargetFile nor TargetFolder is set, EnumerateFileInfos falls back to files,
		/// so TopFolderOnly alone lists the files of one folder.
		/// </summary>
		TargetFile = 0x000002,
		TargetFolder = 0x000004,
		/// <summary>
		/// Lets searchPattern hold several wildcards separated by semicolons, such as "*.cs;
		/// *.txt".
		/// </summary>
		EnableMultiPattern = 0x000008,
	}

	public class Folder : Base
	{
		/// <summary>
		/// Owns a FindFirstFile search handle so FindClose runs when the using block in
		/// EnumerateFileInfos ends or the iterator is disposed early; both 0 and -1 count as
		/// invalid, and -1 is what a failed FindFirstFile returns.
		/// </summary>
		private sealed class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid
		{
			/// <summary>
			/// constructor for SafeHandleMinusOneIsInvalid
			/// </summary>
			[SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
			internal SafeFindHandle()
				: base(true)
			{
			}

			/// <summary>
			/// releases the search handle
			/// </summary>
			protected override bool ReleaseHandle()
			{
				return FindClose(this.handle);
			}

			/// <summary>
			/// Win32 FindClose
			/// </summary>
			[DllImport("kernel32.dll"), ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
			private static extern bool FindClose(IntPtr handle);
		}
		/// <summary>
		/// Tells FormatMessage to look the error code up in the system message table, which turns a
		/// Win32 error number into readable text.
		/// </summary>
		private const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
		/// <summary>
		/// Matches one regex metacharacter at a time so each can be prefixed with a backslash and
		/// then treated literally.
		/// </summary>
		private static readonly Regex mReEscape = new Regex(@"([\.\$\^\{\[\(\|\)\*\+\?\\])");

		[DllImport("kernel32.dll", ExactSpelling = false, CharSet = CharSet.Unicode, EntryPoint = "FindFirstFileW", SetLastError = true)]
		private static extern SafeFindHandle FindFirstFile(string fileName, ref WIN32_FIND_DATA findData);

		[DllImport("kernel32.dll", ExactSpelling = false, CharSet = CharSet.Unicode, EntryPoint = "FindNextFileW", SetLastError = true)]
		private static extern bool FindNextFile(SafeFindHandle hndFindFile, ref WIN32_FIND_DATA findData);

		[DllImport("Kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "FormatMessageW", SetLastError = true)]
		private static extern int FormatMessage(
			int dwFlags,
			IntPtr lpSource,
			int dwMessageId,
			int dwLanguageId,
			StringBuilder lpBuffer,
			int nSize,
			IntPtr Arguments
			);
		/// <summary>
		/// An immutable snapshot of one directory entry taken at enumeration time; it is not
		/// refreshed if the file changes later.
		/// </summary>
		[Serializable]
		public class FileInfo
		{
			public FileAttributes Attributes { get; }
			public DateTime CreationTime => CreationTimeUtc.ToLocalTime();
			public DateTime CreationTimeUtc { get; }
			public DateTime LastAccessTime => LastAccessTimeUtc.ToLocalTime();
			public DateTime LastAccessTimeUtc { get; }
			public DateTime LastWriteTime => LastWriteTimeUtc.ToLocalTime();
			public DateTime LastWriteTimeUtc;
			public long Size { get; }
			public string FolderName { get; }
			public string FileName { get; }
			public string BaseName { get; }
			public bool IsFile => !Attributes.HasFlag(FileAttributes.Directory);
			public bool IsFolder => Attributes.HasFlag(FileAttributes.Directory);
			public override string ToString() => FileName;
			/// <summary>
			/// dir is the folder that was searched, so FileName becomes the full path while
			/// BaseName keeps only the entry name.
			/// </summary>
			internal FileInfo(string dir, WIN32_FIND_DATA findData)
			{
				Attributes = findData.fileAttributes;
				CreationTimeUtc = ConvertDateTime(findData.creationTime_highDateTime, findData.creationTime_lowDateTime);
				LastAccessTimeUtc = ConvertDateTime(findData.lastAccessTime_highDateTime, findData.lastAccessTime_lowDateTime);
				LastWriteTimeUtc = ConvertDateTime(findData.lastWriteTime_highDateTime, findData.lastWriteTime_lowDateTime);
				Size = CombineHighLowInts(findData.fileSizeHigh, findData.fileSizeLow);
				FolderName = dir;
				FileName = Path.Combine(dir, findData.fileName);
				BaseName = findData.fileName;
			}
			private static long CombineHighLowInts(uint high, uint low)
			{
				// Rebuilds a 64-bit value from two 32-bit halves; for example high=1 and low=5
				// give 4294967296 + 5 = 4294967301.
				return (((long)high) << 0x20) | low;
			}
			private static DateTime ConvertDateTime(uint high, uint low)
			{
				// FILETIME counts 100-nanosecond ticks since 1601 UTC, which is what
				// FromFileTimeUtc expects once the halves are joined.
				return DateTime.FromFileTimeUtc(CombineHighLowInts(high, low));
			}
		}
		/// <summary>
		/// Field order and the fixed-length name buffers must match the native find-data structure
		/// exactly, because the marshaller copies it by position.
		/// </summary>
		[Serializable, BestFitMapping(false), StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		internal struct WIN32_FIND_DATA
		{
			public FileAttributes fileAttributes;
			public uint creationTime_lowDateTime;
			public uint creationTime_highDateTime;
			public uint lastAccessTime_lowDateTime;
			public uint lastAccessTime_highDateTime;
			public uint lastWriteTime_lowDateTime;
			public uint lastWriteTime_highDateTime;
			public uint fileSizeHigh;
			public uint fileSizeLow;
			public uint reserved0;
			public uint reserved1;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string fileName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
			public string alternateFileName;
		}
		/// <summary>
		/// Deletes the folder and everything under it, handing the attempt to Standard.Retry as a
		/// lambda that reports success as true.
		/// </summary>
		public static void Delete(string sourceFolderName)
		{
			Exception exception = null;

			bool success = Standard.Retry(() =>
			{
				try
				{
					Directory.Delete(sourceFolderName, true);
				}
				catch (Exception ex)
				{
					// Keeps the exception from the latest failed attempt so the final error
					// message can show its type and text.
					exception = ex;
					return false;
				}
				return true;
			});

			if (!success)
			{
				// The null-conditional calls still format a message when no exception was
				// captured.
				throw new Exception(string.Format("フォルダーの削除リトライに失敗しました。 {0} ({1}: {2})", sourceFolderName, exception?.GetType().FullName, exception?.Message));
			}
		}
		/// <summary>
		/// Deletes through the shell instead of Directory.Delete, so with allowUndo the folder goes
		/// to the Recycle Bin, and the flags suppress every confirmation and error dialog.
		/// </summary>
		public static void Remove(IntPtr handle, string sourceFolderName,bool allowUndo = true)
		{
			FOFlags flags = FOFlags.FOF_SILENT | FOFlags.FOF_NOCONFIRMATION | FOFlags.FOF_NOCONFIRMMKDIR | FOFlags.FOF_NOERRORUI;
			if (allowUndo)
			{
				flags |= FOFlags.FOF_ALLOWUNDO;
			}

			// pFrom is a list of paths ended by an extra null character, so the appended "\0"
			// together with the marshalled terminator closes the list.
			SHFILEOPSTRUCT FileOp = new SHFILEOPSTRUCT() {
				hwnd = handle,
				wFunc = FOFunc.FO_DELETE,
				pFrom = sourceFolderName + "\0",
				pTo = null,
				fFlags = flags,
				fAnyOperationsAborted = false,
				hNameMappings = IntPtr.Zero, 
				lpszProgressTitle = "Remove Folder" //進捗ダイアログのタイトルを指定  
			};

			var ret = SHFileOperation(ref FileOp);
			// SHFileOperation returns zero on success; any other value is turned into an exception
			// that names the folder.
			if (0 != ret)
			{
				throw new Exception(string.Format("Windows API SHFileOperation でエラーが発生しました。指定されたフォルダーが存在しない。指定されたフォルダーに対するアクセス権が無い。などが考えられます。 {0}", sourceFolderName));
			}
		}

		/// <summary>
		/// Passes IntPtr.Zero, so the shell operation has no owner window.
		/// </summary>
		public static void Remove(string sourceFileName, bool allowUndo = true)
		{
			Remove(IntPtr.Zero,sourceFileName,allowUndo);
		}
		/// <summary>
		/// Grants rights to userOrGroup on folderName, on each subfolder and on each file below it,
		/// writing an ACL only where the rights are not already present.
		/// </summary>
		public static void AddRightsToAccessControl(string userOrGroup, FileSystemRights rights, string folderName)
		{
			// Container and object inheritance make the rule apply to new subfolders and files
			// created later.
			FileSystemAccessRule folderAccessRule = 
				new FileSystemAccessRule(
					userOrGroup,
					rights,
					InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
					PropagationFlags.None,
					AccessControlType.Allow
				);


			// Runs once for each folder; a folder that no longer exists is skipped without error.
			Action< string> work = (_folderName) =>
			{
				DirectorySecurity acl = null;
				if (Directory.Exists(_folderName))
				{
					acl = Directory.GetAccessControl(_folderName);
				}
				else
				{
					return;
				}

				bool userOrGroupFound = false;
				bool rightsFound = false;

				// Includes inherited rules and resolves SIDs to account names so they can be
				// compared with userOrGroup as text.
				foreach (FileSystemAccessRule accessRule in acl.GetAccessRules(true, true, typeof(NTAccount)))
				{
					try
					{
						if (accessRule.IdentityReference.Value.ToLower() == userOrGroup.ToLower())
						{
							userOrGroupFound = true;

							// A single rule must hold every requested bit; for example, a rule
							// with FullControl satisfies a request for ReadAndExecute, but two
							// rules that each hold half of the bits do not.
							if ((accessRule.FileSystemRights & rights) == rights)
							{
								rightsFound = true;
								break;
							}
						}
					}
					catch
					{
						//とりあえずスルーしている
					}
				}

				bool changed = false;

				if (userOrGroupFound)
				{
					if (!rightsFound)
					{
						// AddAccessRule adds the rights to the identity's existing allow rules
						// instead of replacing them.
						acl?.AddAccessRule(folderAccessRule);
						changed = true;
					}
				}
				else
				{
					acl?.AddAccessRule(folderAccessRule);
					changed = true;
				}

				// The ACL is written back only when a rule was added, which avoids a needless
				// write on folders that already grant the rights.
				if (changed && acl != null)
				{
					Directory.SetAccessControl(_folderName, acl);
				}
			};

			if (Directory.Exists(folderName))
			{
				work(folderName);

				// Each subfolder gets its own ACL check, because the recursive enumeration yields
				// every descendant folder.
				foreach (var directory in Directory.EnumerateDirectories(folderName,"*",System.IO.SearchOption.AllDirectories))
				{
					work(directory);
				}

				foreach(var file in Directory.EnumerateFiles(folderName,"*",System.IO.SearchOption.AllDirectories))
				{
					// Files are passed to File.AddRightsToAccessControl rather than to the folder
					// lambda.
					File.AddRightsToAccessControl(userOrGroup, rights, file);
				}
			}
		}

		private static Regex searchPatternStringToRegex(string pattern)
		{
			// Escapes the pattern, then turns the escaped * into .* and the escaped ? into a
			// single dot; for example "*.txt" becomes "^(?i).*\.txt$", which matches "A.TXT" but
			// not "a.txt.bak".
			return new Regex("^(?i)" + mReEscape.Replace(pattern, @"\$1").Replace("\\*", ".*").Replace(@"\?", ".") + "$");
		}
		//エラーは Exceptionに置きなおす
		//検出するファイルそのものを変更すると、検出される深さ優先順位が変わるので、それはしないでおく
		public static IEnumerable<FileInfo> EnumerateFileInfos(string path, string searchPattern, SearchOption searchOption = SearchOption.TargetFile, Cancel cancel = null)
		{
			// Recursive calls receive this same instance, so one Request stops the whole tree
			// walk.
			if (cancel == null) cancel = new Cancel();

			if (cancel.Request) yield break;

			WIN32_FIND_DATA findData = new WIN32_FIND_DATA();
			// FindFirstFile already returns the first entry in findData, so the do-while processes
			// that entry before calling FindNextFile.
			using (SafeFindHandle safeFileHandle = FindFirstFile(Path.Combine(path, @"*"), ref findData))
			{
				
				bool targetIsFile = searchOption.HasFlag(SearchOption.TargetFile);
				bool targetIsFolder = searchOption.HasFlag(SearchOption.TargetFolder);
				bool searchAllDirectories = searchOption.HasFlag(SearchOption.AllFolders);
				bool enableMultiPattern = searchOption.HasFlag(SearchOption.EnableMultiPattern);
				// Supplying neither target flag is treated as TargetFile.
				if (!targetIsFile && !targetIsFolder) targetIsFile = true;

				List<Regex> patterns = new List<Regex>();
				if (enableMultiPattern)
				{
					// Spaces around each semicolon are trimmed and empty pieces are dropped; if
					// every piece is empty, no pattern exists and nothing is yielded.
					foreach(var pat in Regex.Split(searchPattern,@"\s*;\s*"))
					{
						if (!string.IsNullOrEmpty(pat))
						{
							patterns.Add(searchPatternStringToRegex(pat));
						}
					}
				}
				else
				{
					patterns.Add(searchPatternStringToRegex(searchPattern));
				}

				do
				{


					// Checked inside the loop but only reachable on the first pass, because
					// FindNextFile is never called on an invalid handle; a missing folder
					// therefore throws when enumeration starts, not when the method is called.
					if (safeFileHandle.IsInvalid)
					{
						var errorCode = Marshal.GetLastWin32Error();
						StringBuilder msg = new StringBuilder(255);
						FormatMessage(FORMAT_MESSAGE_FROM_SYSTEM, IntPtr.Zero, errorCode, 0, msg, msg.Capacity, IntPtr.Zero);
						throw new Exception(msg.ToString());
					}

					if(cancel.Request) yield break;

					//フォルダである
					if (findData.fileAttributes.HasFlag(FileAttributes.Directory))
					{
						//.あるいは..という名前のフォルダ以外(実はこいつらはフォルダであることを示す属性がそもそもついている」
						if (findData.fileName != "." && findData.fileName != "..")
						{
							//フォルダを対象にする場合は
							if (targetIsFolder)
							{
								// Patterns are tested against the bare entry name, not the full
								// path, and break stops a second match from yielding the same
								// entry twice.
								foreach(var pat in patterns)
								{
									//フォルダ名とファイル名もパターンで一致するかをみる
									if (pat.IsMatch(findData.fileName))
									{
										//フォルダだけを列挙対象としている場合と、ワイルドパターンによリ該当したフォルダを列挙するイベントを発行する
										yield return new FileInfo(path, findData);
										break;
									}
								}
							}

							//すべてのフォルダを検索する場合は
							if (searchAllDirectories)
							{
								//そのフォルダ以下のフォルダを再帰的に処理する。
								foreach (var item in EnumerateFileInfos(Path.Combine(path, findData.fileName), searchPattern, searchOption, cancel))
								{
									// Stops between items coming back from the nested walk so
									// cancellation does not wait until the subfolder is finished.
									if (cancel.Request) yield break;
									yield return item;
								} //列挙を継続するかどうかを判断し、継続しない場合は終了する。
							}
						}
					}
					else if(targetIsFile)
					{
						foreach (var pat in patterns)
						{
							//ファイル名がパターンで一致するかをみる
							if (pat.IsMatch(findData.fileName))
							{
								//ワイルドパターンによリ該当したファイルを列挙するイベントを発行する
								yield return new FileInfo(path, findData);
								break;
							}
						}
					}

				} while (FindNextFile(safeFileHandle, ref findData)); //ファイル名を取得できた間は繰り返す
			}
		}
		/// <summary>
		/// When path is not an existing folder it is split into a folder and a file pattern; for
		/// example "C:\logs\*.txt" gives folder "C:\logs" and pattern "*.txt", and "foo.txt" gives
		/// an empty folder, which Path.Combine turns into a search of the current directory.
		/// </summary>
		public static IEnumerable<FileInfo> EnumerateFileInfos(string path, SearchOption searchOption = SearchOption.TargetFile, Cancel cancel = null)
		{
			var folderPath = path;
			var searchPattern = "*";
			//　指定したフォルダは存在しない
			if (!Directory.Exists(path) && !string.IsNullOrWhiteSpace(path))
			{
				folderPath = System.IO.Path.GetDirectoryName(path);
				searchPattern = System.IO.Path.GetFileName(path);
			}

			return EnumerateFileInfos(folderPath,searchPattern,searchOption,cancel);
		}
		/// <summary>
		/// Concatenates the results of each path in order, with one Cancel shared across all of
		/// them.
		/// </summary>
		public static IEnumerable<FileInfo> EnumerateFileInfos(IEnumerable<string> paths, SearchOption searchOption = SearchOption.TargetFile, Cancel cancel = null)
		{
			foreach (var path in paths)
			foreach (var fileInfo in EnumerateFileInfos(path, searchOption, cancel))
			{
				yield return fileInfo;
			}
		}
		public static IEnumerable<FileInfo> GetFileInfos(string path, string searchPattern, SearchOption searchOption = SearchOption.TargetFile, Cancel cancel = null)
		{
			return EnumerateFileInfos(path, searchPattern, searchOption, cancel);
		}
		public static IEnumerable<FileInfo> GetFileInfos(string path, SearchOption searchOption = SearchOption.TargetFile, Cancel cancel = null)
		{
			return EnumerateFileInfos(path,searchOption, cancel);
		}
		public static IEnumerable<FileInfo> GetFileInfos(IEnumerable<string> paths, SearchOption searchOption = SearchOption.TargetFile, Cancel cancel = null)
		{
			foreach (var path in paths)
			{
				foreach (var fileInfo in EnumerateFileInfos(path, searchOption, cancel))
				{
					yield return fileInfo;
				}
			}
		}
		/// <summary>
		/// Pattern matching here is done by Directory.EnumerateFiles, not by the regex conversion
		/// above, so EnableMultiPattern and TargetFolder have no effect; only AllFolders is read.
		/// </summary>
		public static IEnumerable<string> EnumerateFiles(string path, string searchPattern,  SearchOption searchOption = SearchOption.TopFolderOnly, Cancel cancel =null)
		{
			if( cancel == null) cancel = new Cancel();

			//返すファイル名指定メソッドの設定
			Func<string, string> DefaultMethod = (fileName) => { return fileName; };
			// Strips the two leading characters that Directory.EnumerateFiles adds when it is
			// given ".", so callers get names relative to the current directory.
			Func<string, string> SubstituteMethod = (fileName) => { return fileName.Substring(2); }; //カレントディレクトリのとき、./というフォルダ名がファイルの頭に入ってしまうので、取り除く。
			
			Func<string,string> returnFileNameMethod = DefaultMethod;
			
			//カレントディレクトリになるとき。Path.Combine()を使ってはいけない。
			if (string.IsNullOrWhiteSpace(path))
			{
				path = ".";
				returnFileNameMethod = SubstituteMethod;
			}

			//ファイル検索
			foreach (var f in Directory.EnumerateFiles(path, searchPattern, searchOption.HasFlag(SearchOption.AllFolders) ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly))
			{
				// Checked before each name is returned; because the enumeration is lazy, nothing
				// is read from disk until the caller starts iterating.
				if (cancel.Request) break;
				yield return returnFileNameMethod(f);
			}
		}
		/// <summary>
		/// Splits a path that is not an existing folder into folder and pattern, in the same way as
		/// the EnumerateFileInfos overload.
		/// </summary>
		public static IEnumerable<string> EnumerateFiles(string path, SearchOption searchOption = SearchOption.TopFolderOnly, Cancel cancel = null)
		{
			var folderPath = path;
			var searchPattern = "*";
			//　指定したフォルダは存在しない
			if (!Directory.Exists(path) && !string.IsNullOrWhiteSpace(path))
			{
				folderPath = System.IO.Path.GetDirectoryName(path);
				searchPattern = System.IO.Path.GetFileName(path);
			}

			return EnumerateFiles(folderPath,searchPattern,searchOption,cancel);
		}
		public static IEnumerable<string> EnumerateFiles(IEnumerable<string> paths, SearchOption searchOption = SearchOption.TopFolderOnly, Cancel cancel = null)
		{
			foreach (var path in paths)
			foreach (var fileName in EnumerateFiles(path, searchOption, cancel))
			{
				yield return fileName;
			}
		}
		public static IEnumerable<string> GetFiles(string path,string searchPattern,  SearchOption searchOption = SearchOption.TopFolderOnly, Cancel cancel =null)
		{
			return EnumerateFiles(path,searchPattern, searchOption,cancel);
		}
		public static IEnumerable<string> GetFiles(string path, SearchOption searchOption = SearchOption.TopFolderOnly, Cancel cancel = null)
		{
			return EnumerateFiles(path, searchOption, cancel);
		}
		public static IEnumerable<string> GetFiles(IEnumerable<string> paths, SearchOption searchOption = SearchOption.TopFolderOnly, Cancel cancel = null)
		{
			return EnumerateFiles(paths, searchOption, cancel);
		}
	}
	public enum StorageType
	{
		Drive,
		ShareFolder
	}

	/// <summary>
	/// When no file name has been set, output goes to the console; the two stopwatches measure
	/// total time since Start and time since the previous ElapsedWriteLine.
	/// </summary>
	public class Log
	{
		Stopwatch baseStopwatch;
		Stopwatch lapStopwatch;
		StreamWriter writer;
		bool disposed;
		readonly object lockForWrite = new object();
		/// <summary>
		/// Guards only Dispose, separately from lockForWrite, so disposal is not serialized with
		/// writes.
		/// </summary>
		object thisForLock = new object();
		public Log(bool startStopWatch = false)
		{
			if (startStopWatch)
			{
				Start();
			}
		}
		public Log(string fileName, bool startStopWatch = false)
		{
			FileName(fileName);
			if (startStopWatch)
			{
				Start();
			}
		}
		public void Dispose()
		{
			lock (thisForLock)
			{
				if (disposed)
					return;
				Dispose(true);
				GC.SuppressFinalize(this);
				disposed = true;
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing &&
				writer != null)
			{
				writer.Dispose();
			}
		}
		public void FileName(string fileName)
		{
			writer?.Dispose();
			// Opens in append mode with a UTF8Encoding that writes no byte-order mark; any earlier
			// writer is disposed first so switching files does not leak a handle.
			writer = new StreamWriter(fileName, true, new UTF8Encoding());
			writer.NewLine = "\n";
			// Flushes after every write so lines reach the file even if the process ends without
			// Dispose.
			writer.AutoFlush = true;
		}
		/// <summary>
		/// Creates the stopwatches on first use and otherwise resumes them, so calling Start after
		/// Stop continues counting instead of restarting.
		/// </summary>
		public void Start()
		{
			if (baseStopwatch == null)
			{
				baseStopwatch = new Stopwatch();
			}
			if (lapStopwatch == null)
			{
				lapStopwatch = new Stopwatch();
			}
			baseStopwatch.Start();
			lapStopwatch.Start();
		}
		public void Stop()
		{
			if (baseStopwatch != null)
			{
				baseStopwatch.Stop();
			}
			if (lapStopwatch != null)
			{
				lapStopwatch.Stop();
			}
		}
		public void Reset()
		{
			if (baseStopwatch != null)
			{
				baseStopwatch.Reset();
			}
			if (lapStopwatch != null)
			{
				lapStopwatch.Reset();
			}
		}
		public void ElapsedWriteLine(string message = "", params object[] param)
		{
			lock (lockForWrite)
			{
				// Without stopwatches the message is written as plain text, plus an extra newline.
				if (baseStopwatch == null || lapStopwatch == null)
				{
					WriteLine(message + "\n", param);
					return;
				}

				// The message is formatted first and then passed as argument {3}, so braces in the
				// formatted text are not read as format items a second time; for example "done"
				// gives "<< 00:00:01.5000000 00:00:00.2500000 >> done".
				message = string.Format(message, param);
				WriteLine("<< {0} {1} >>{2}{3}\n", baseStopwatch.Elapsed.ToString(), lapStopwatch.Elapsed.ToString(), message != "" ? " " : "", message);
				// Restarting the lap stopwatch makes the next line's second time measure from this
				// call.
				lapStopwatch.Reset();
				lapStopwatch.Start();
			}
		}
		/// <summary>
		/// Called from inside ElapsedWriteLine while lockForWrite is held; this is allowed because
		/// a Monitor lock can be re-entered by the same thread.
		/// </summary>
		public void WriteLine(string message = "", params object[] param)
		{
			lock (lockForWrite)
			{
				if (writer == null)
				{
					Console.WriteLine(message, param);
					return;
				}
				writer.WriteLine(message, param);
			}
		}
	}
}
