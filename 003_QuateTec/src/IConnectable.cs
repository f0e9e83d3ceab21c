/// <summary>
/// Contract for objects that can clone themselves and connect to another IConnectable.
/// </summary>
internal interface IConnectable
{
    IConnectable Clone();
    void Connect(IConnectable other);
}
