/*
 * Stores one operand fixed at construction; toagg passes it to the target's tvxoo and returns that
 * result.
 */
namespace LandeDex;

internal class PrimaryOperandStep : otfhz
{
	internal readonly otfho operand;

	internal PrimaryOperandStep(otfho operand)
	{
		this.operand = operand;
	}

	public virtual otfht toagg(otfht target)
	{
		return target.tvxoo(operand);
	}
}
