namespace Briderix.Telnet
{
    /// <summary>
    /// Leading byte of a TerminalType suboption; IS marks a reply that carries the terminal name.
    /// </summary>
    public enum TtypeSubOption {
		IS = 0
	}
}
