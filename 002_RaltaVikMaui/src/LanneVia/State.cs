/*
 * Two states, Active (0) and Inactive (1), and no others.
 */
namespace LanneVia
{
	public enum State
	{
		Active,
		Inactive,
	}
}
