namespace Library.IO {
    /// <summary>
    /// Path
    /// </summary>
    public static class Path {
        /// <summary>
        /// フォルダー名とファイル名を結合する。
        /// </summary>
        /// <param name="path1">フォルダー名</param>
        /// <param name="path2">ファイル名</param>
        /// <returns>結合したパス</returns>
        public static string Combine(string path1, string path2) {
            return System.IO.Path.Combine(path1, path2);
        }
    }
}
