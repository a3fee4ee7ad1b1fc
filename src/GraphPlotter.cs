/*
 * Axis selectors and result codes used by IGraphPlotter; NUM_RESULTS counts the three codes.
 */
using System.Windows.Forms;

namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum GRAPH_PLOTTER_AXIS
	{
		X = 0,
		X2,
		Y,
		Y2
	}

	public enum GRAPH_PLOTTER_RESULT
	{
		OK = 0,
		ERR_INVALID_PARAM,
		ERR_GENERAL,
		NUM_RESULTS
	}
}
