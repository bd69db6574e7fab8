/*
 * Units for depths and distances; mm and Imperial are aliases of Millimetres and Inches.
 */
namespace LanneVia
{
	public enum MeasurementUnits
	{
		Millimetres,
		mm = Millimetres,
		Inches,
		Imperial = Inches,
		Kilometres,
		Miles,
	}
}
