namespace Library {
    /// <summary>
    /// 処理の中断要求
    /// </summary>
    public class Cancel {
        /// <summary>
        /// 中断要求が出ているか
        /// </summary>
        public bool Request {
            get; set;
        }
    }
}
