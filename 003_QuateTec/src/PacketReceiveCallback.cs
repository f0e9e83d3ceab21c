/// <summary>
/// Callback receiving one object array and returning nothing.
/// </summary>
internal delegate void PacketReceiveCallback(object[] e);
