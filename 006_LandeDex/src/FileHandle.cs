// A handle the server gave for an open file, with the transfer object that opened it
internal class FileHandle {
    internal readonly SftpProtocolBase Owner;
    internal readonly byte[] Handle;
    private bool closed;

    internal FileHandle(SftpProtocolBase owner, byte[] handle) {
        Owner = owner;
        Handle = handle;
    }
    internal bool Closed {
        get { return closed; }
    }
    internal void Close() {
        closed = true;
    }
}
