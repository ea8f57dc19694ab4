/*
 * Download states a movie can report; None is the fallback when parsing fails.
 */
namespace MetroPlayOutReport.Model
{
	enum MovieState
	{
		None,
		ReadyForDownload,
		InProgress,
		Ready,
		Error
	}
}
