namespace QuateTec
{
    /// <summary>
    /// Key expansion algorithm.
    /// </summary>
    public enum KeyExpansionAlgorithm
    {
        /// <summary>
        /// Blumenthall is 0, so default(KeyExpansionAlgorithm) selects it rather than Reeder.
        /// </summary>
        Blumenthall,
        Reeder
    }
}
