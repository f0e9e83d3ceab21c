using System;

/// <summary>
/// Carries one batch of echo results to Echo handlers.
/// </summary>
internal class EchoEventArgs : EventArgs
{
    /// <summary>
    /// May hold several entries for a broadcast, or a single timeout entry.
    /// </summary>
    public readonly EchoResult[] Echoes;

    internal EchoEventArgs(EchoResult[] echoes)
    {
        this.Echoes = echoes;
    }
}
