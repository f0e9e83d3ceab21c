namespace QuateTec
{
    /// <summary>
    /// Language.
    /// </summary>
    public enum Language
    {
        /// <summary>
        /// CSharp is 0, so an unset Language value selects C#.
        /// </summary>
        CSharp,
        VisualBasic,
        Cpp
    }
}
