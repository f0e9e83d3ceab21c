/*
 * Stores one operand fixed at construction; toagg passes it to the target's tvxop and returns that
 * result.
 */
namespace LandeDex;

internal class SecondaryOperandStep : otfhz
{
	internal readonly otfho operand;

	internal SecondaryOperandStep(otfho operand)
	{
		this.operand = operand;
	}

	public virtual otfht toagg(otfht target)
	{
		return target.tvxop(operand);
	}
}
