/*
 * Event argument and result types that report progress of copy operations, for single items and
 * for whole lists. UserStateEventArgs pairs a message with a caller-supplied object. CopyResult
 * snapshots one transfer. ProgressEventArgs bundles that snapshot with a ListProgress built from
 * list counters. Both percentage properties clamp their totals at construction and treat a zero
 * total as complete.
 */
using System;
using System.Diagnostics.CodeAnalysis;


namespace LandeDex {
    public class UserStateEventArgs : EventArgs {
        private string m_Message;
        private object m_UserState;
        internal UserStateEventArgs(string message, object userState) {
            Message = message;
            UserState = userState;
        }
        public string Message { get { return m_Message; } private set { m_Message = value; } }
        public object UserState { get { return m_UserState; } private set { m_UserState = value; } }
    }

    public class CopyResult : RemoveResult {
        private bool m_DateTimeSet;
        private DateTime m_StartTime;
        private object m_UserToken;
        private CopyAction m_Action;
        private CopyMode m_Mode;
        private long m_Count;
        private long m_Position;
        private long m_Length;
        private string m_LocalPath;
        private CopyStatus m_Status;

        /// <summary>
        /// Starts false in the constructor, and only code in this assembly can change it.
        /// </summary>
        public bool DateTimeSet { get { return m_DateTimeSet; } internal set { m_DateTimeSet = value; } }
        public DateTime StartTime { get { return m_StartTime; } private set { m_StartTime = value; } }
        public object UserToken { get { return m_UserToken; } private set { m_UserToken = value; } }
        public CopyAction Action { get { return m_Action; } private set { m_Action = value; } }
        public CopyMode Mode { get { return m_Mode; } private set { m_Mode = value; } }
        public long Count { get { return m_Count; } private set { m_Count = value; } }
        public long Position { get { return m_Position; } private set { m_Position = value; } }
        public long Length { get { return m_Length; } private set { m_Length = value; } }
        public string LocalPath { get { return m_LocalPath; } private set { m_LocalPath = value; } }
        public CopyStatus Status { get { return m_Status; } private set { m_Status = value; } }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public int Percentage {
            get {
                // A zero length is reported as 100 percent, so an empty transfer reads as finished
                // instead of dividing by zero.
                if (Length == 0) return 100;
                // Convert.ToInt16 rounds the float quotient to the nearest integer, with halves
                // going to the even value. For example, Position 1 and Length 3 give 33.33, which
                // becomes 33.
                return System.Convert.ToInt16((float)(100L * Position) / Length);
            }
        }

        internal CopyResult(CopyAction action, CopyMode mode, string remotePath, long count, long position, long length, DateTime start, string localPath, CopyStatus status, bool deleted, Exception error, string message, object userToken)
            : base(remotePath, deleted, error) {
            Action = action;
            Mode = mode;
            Count = count;
            Position = position;
            // Length is raised to Position whenever the reported length is smaller, which keeps
            // Percentage at or below 100 for non-negative values. For example, position 120 with
            // length 100 stores 120.
            Length = (length > position ? length : position);
            StartTime = start;
            LocalPath = localPath;
            Status = status;
            UserToken = userToken;
            DateTimeSet = false;
        }
    }


    public class ProgressEventArgs : EventArgs {
        private ListProgress m_ListProgress;
        private CopyResult m_ItemProgress;
        public ListProgress List { get { return m_ListProgress; } private set { m_ListProgress = value; } }
        public CopyResult Item { get { return m_ItemProgress; } private set { m_ItemProgress = value; } }
        /// <summary>
        /// The argument order differs from ListProgress, which takes totalBytes before bytesCopied.
        /// The call below swaps them to match, so keep both in step when editing.
        /// </summary>
        internal ProgressEventArgs(CopyResult item, int count, int index, long bytesCopied, long totalBytes) {
            Item = item;
            List = new ListProgress(count, index, totalBytes, bytesCopied);
        }
    }


    public class ListProgress {
        private int m_Count;
        private int m_Index;
        private long m_BytesCopied;
        private long m_TotalBytes;

        internal ListProgress(int count, int index, long totalBytes, long bytesCopied) {
            Index = index;
            Count = count;
            // Like CopyResult.Length, the total is raised to the bytes copied so far. For example,
            // 1500 copied against a reported 1000 stores 1500.
            TotalBytes = (totalBytes > bytesCopied ? totalBytes : bytesCopied);
            BytesCopied = bytesCopied;
        }

        public int Count { get { return m_Count; } private set { m_Count = value; } }
        public int Index { get { return m_Index; } private set { m_Index = value; } }
        public long BytesCopied { get { return m_BytesCopied; } private set { m_BytesCopied = value; } }
        public long TotalBytes { get { return m_TotalBytes; } private set { m_TotalBytes = value; } }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        public int Percentage {
            get {
                if (TotalBytes == 0) return 100;
                // For example, 250 bytes copied of 1000 gives 25000 / 1000 = 25. As with
                // CopyResult, the float result is rounded by Convert.ToInt16.
                return Convert.ToInt16((float)(100L * BytesCopied) / TotalBytes);
            }
        }
    }
}
