namespace QuateTec
{
    /// <summary>
    /// Device status.
    /// </summary>
    public enum DeviceStatus
    {
        /// <summary>
        /// Unknown is 0, so an unassigned DeviceStatus reads as Unknown.
        /// </summary>
        Unknown,
        Down,
        Up,
        InvalidInterface
    }
}
