namespace LandeDex
{
    /// <summary>
    /// Transfer settings of a stream: the append flag on created files, and how many read requests
    /// may be outstanding at once.
    /// </summary>
    public class Optimizations
    {
        private bool useAppend;
        private int readBuffers;

        public bool UseAppend { get { return useAppend; } set { useAppend = value; } }
        public int ReadBuffers { get { return readBuffers; } set { readBuffers = value; } }
    }
}
