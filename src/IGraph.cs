/*
 * Point series for plotting: add x-y points, remove them by index or all at once, and get or set
 * its uint graph limitation.
 */
namespace VELRORA.DEVICE_FRAMEWORK
{
	public interface IGraph
	{
		GRAPH_RESULT AddPoint(double p_X, double p_Y);

		int GetNumPoints();

		GRAPH_RESULT RemovePoint(int p_Index);
		GRAPH_RESULT RemoveAllPoints();

		uint GetGraphLimitation();
		void SetGraphLimitation(uint p_GraphLimitation);
	}
}
