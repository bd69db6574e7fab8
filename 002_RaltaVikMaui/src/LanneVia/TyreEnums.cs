/*
 * Enums for a tyre's season and its place by axle, hub side and inner or outer index.
 */
namespace LanneVia
{
	public enum TyreSeason
	{
		Summer,
		Winter,
	}

	public enum TyreHub
	{
		Center = 0,
		Left = 1,
		Right = 2,
	}

	public enum TyreAxle
	{
		Axle1 = 0,
		Axle2 = 1,
	}

	public enum TyreIndex
	{
		Outter = 0,
		Inner = 1,
	}
}
