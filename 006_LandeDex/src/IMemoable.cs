/// <summary>
/// Copy captures the current state, and Reset(other) loads state from another instance.
/// </summary>
public interface IMemoable
{
    IMemoable Copy();

    void Reset(IMemoable other);
}
