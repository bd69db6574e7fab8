/*
 * Problems a tyre scan can report; the last two names alias TooFast and DataProblem_Rescan.
 */
namespace LanneVia
{
	public enum ScanIssue
	{
		None,
		TooFast,
		TooLittleData,
		DataProblem_Rescan,
		Unknown,
		IncompleteDueToMoving = TooFast,
		TyreScanningIssue = DataProblem_Rescan,
	}
}
