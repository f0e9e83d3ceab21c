/// <summary>
/// Two message transforms each store a channel when constructed and, when applied, pass it to the
/// message's FilterComms or FilterShell method, returning that call's result unchanged as the
/// transformed message.
/// </summary>
internal class CommsFilterTransform : IMessageTransform
{
    internal readonly DopCommChannel channel;

    internal CommsFilterTransform(DopCommChannel b)
    {
        this.channel = b;
    }

    public virtual DopBaseMessage Apply(DopBaseMessage b)
    {
        return b.FilterComms(this.channel);
    }
}

internal class ShellFilterTransform : IMessageTransform
{
    internal readonly DopCommChannel channel;

    internal ShellFilterTransform(DopCommChannel b)
    {
        this.channel = b;
    }

    public virtual DopBaseMessage Apply(DopBaseMessage b)
    {
        return b.FilterShell(this.channel);
    }
}
