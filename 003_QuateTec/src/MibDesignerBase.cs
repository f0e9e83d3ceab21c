using System.ComponentModel.Design;

/// <summary>
/// Base of the designers that add MIB verbs to the Agent and Manager components.
/// </summary>
internal class MibDesignerBase : ComponentDesigner
{
}
