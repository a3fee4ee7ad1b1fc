/*
 * Plot surface with a title, per-axis titles, indexed graphs and fit-to-view; GetGraph returns no
 * result code.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IGraphPlotter
	{
		GRAPH_PLOTTER_RESULT SetTitle(string p_Title);
		GRAPH_PLOTTER_RESULT SetAxisTitle(GRAPH_PLOTTER_AXIS p_Axis, string p_Title);

		IGraph GetGraph(int p_Index);
		GRAPH_PLOTTER_RESULT FitToView();
	}
}
