using System.Windows.Forms;

namespace Synevel
{
    /// <summary>
    /// A grid of the devices' ID and status strings. The designer part holds the rest.
    /// </summary>
    public partial class DeviceGridView : UserControl
    {
    }
}
