/*
 * Verbs casts GetCommands("Verbs") to a verb collection; the base GetCommands always returns null.
 */
using System.Collections;
using System.ComponentModel.Design;

internal class DesignerCommandSource
{
	public DesignerVerbCollection Verbs {
		get { return (DesignerVerbCollection)GetCommands("Verbs"); }
	}

	public virtual ICollection GetCommands(string name) {
		return null;
	}

}
