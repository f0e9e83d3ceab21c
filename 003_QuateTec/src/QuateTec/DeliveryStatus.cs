namespace QuateTec
{
    /// <summary>
    /// Delivery status.
    /// </summary>
    public enum DeliveryStatus
    {
        /// <summary>
        /// None is 0, the value of any unassigned DeliveryStatus field.
        /// </summary>
        None,
        Received,
        Sent
    }
}
