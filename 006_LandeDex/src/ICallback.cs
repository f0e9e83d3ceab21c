/// <summary>
/// Holds a single parameterless action, run by calling Invoke.
/// </summary>
internal interface ICallback
{
    void Invoke();
}
