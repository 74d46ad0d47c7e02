/*
 * Callback signatures: a device's circuit at pixel (x, y) with a frame-state flag, a list of
 * per-device string maps, and spanning-tree info keyed by string.
 */
using System.Collections.Generic;

namespace Synevel
{
    public delegate void LedSelectedHandler(MAC device, int circuit, int x, int y, bool maintainFrameState);

    public delegate void DeviceListUpdateHandler(List<Dictionary<string, string>> deviceStatusInfo);

    public delegate void SpanningTreeUpdateHandler(Dictionary<string, Control.SpanningTreeInfo> spanningTreeTopology);
}
