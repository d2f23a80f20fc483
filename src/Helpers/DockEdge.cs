/*
 * Names the three docking positions: floating, left edge and right edge.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace GeminiServerWidget.Helpers
{
    public enum DockEdge
    {
        Floating,
        Left,
        Right
    }
}
