/// <summary>
/// Three connection states: closed, connected, and connected and secure.
/// </summary>
enum ConnectionState
{
    Closed,
    Connected,
    ConnectedAndSecure,
}
