/// <summary>
/// Maps one dlxhp point to another dlxhp point.
/// </summary>
public interface IPointMap
{
	dlxhp Map(dlxhp point);
}
