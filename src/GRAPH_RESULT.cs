/*
 * Result codes for IGraph; NUM_RESULTS is a count marker equal to three.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VELRORA.DEVICE_FRAMEWORK
{
	public enum GRAPH_RESULT
	{
		OK = 0,
		ERR_INVALID_PARAM,
		ERR_GENERAL,
		NUM_RESULTS
	}
}
