using System.Collections.Generic;
using XUL;

namespace BelleTro
{
    public class MapComparer : IComparer<XULWidget>
    {
        /// <summary>
        /// Orders widgets by a line 68% of the way down each one, so lower widgets sort later.
        /// </summary>
        int IComparer<XULWidget>.Compare(XULWidget WidgetA, XULWidget WidgetB)
        {
            float BaseA = WidgetA.Position.Y + WidgetA.Size.Y * 0.68f;
            float BaseB = WidgetB.Position.Y + WidgetB.Size.Y * 0.68f;

            if (BaseA == BaseB)
            {
                return 0;
            }

            if (BaseA < BaseB)
            {
                return -1;
            }
            return 1;
        }
    }
}
