/*
 * Names the three docking positions: floating, left edge and right edge.
 */
namespace GeminiServerWidget.Helpers
{
    public enum DockEdge
    {
        Floating,
        Left,
        Right
    }
}
