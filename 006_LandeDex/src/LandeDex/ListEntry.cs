namespace LandeDex
{
    /// <summary>
    /// One entry of a directory listing: its full path, the server's long form and its attributes.
    /// </summary>
    public class ListEntry : IListEntry
    {
        private readonly string path;
        private readonly string longEntry;
        private readonly SftpFileAttributes attributes;

        internal ListEntry(string path, string longEntry, SftpFileAttributes attributes)
        {
            this.path = path;
            this.longEntry = longEntry;
            this.attributes = attributes;
        }

        public SftpFileAttributes Attributes { get { return attributes; } }
        public string FileName { get { return path.Substring(path.LastIndexOf('/') + 1); } }
        public string LongEntry { get { return longEntry; } }
        public string Path { get { return path; } }
    }
}
