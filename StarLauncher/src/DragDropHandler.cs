/*
 * Turns the draggable regions that CEF reports for the page into one GDI+ Region and raises
 * regionsChanged with it. When the page reports no regions, the event carries null.
 */
using CefSharp;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Star.Launcher
{
    /// <summary>
    /// 把页面中可拖动的区域交给MainWindow，没有时为null
    /// </summary>
    public class DragDropHandler : IDragHandler
    {
        public event Action<Region> regionsChanged;

        public void OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions)
        {
            Region region = null;
            if (regions != null && regions.Count > 0)
            {
                region = new Region();
                // A new Region starts out infinite, so it is emptied first. Rectangles then apply
                // in the given order, so a later non-draggable rectangle cuts out of earlier
                // draggable ones.
                region.MakeEmpty();
                foreach (var item in regions)
                {
                    var rect = new Rectangle(item.X, item.Y, item.Width, item.Height);
                    if (item.Draggable)
                    {
                        region.Union(rect);
                    }
                    else
                    {
                        region.Exclude(rect);
                    }
                }
            }
            regionsChanged?.Invoke(region);
        }
    }
}
