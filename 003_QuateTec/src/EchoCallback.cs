/// <summary>
/// Callback taking the IcmpSocket that raised it and a tag object.
/// </summary>
internal delegate void EchoCallback(IcmpSocket sender, object tag);
