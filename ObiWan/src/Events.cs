/*
 * Delegate signatures for device status, user status bytes, processed images and dock state
 * notifications.
 */
using System.Drawing;
namespace ObiWan
{
    public delegate void UpdateStatusHandler(XilinxDevice.StatusInfo status);
    public delegate void UpdateUserStatusHandler(byte[] userStatus);
    public delegate void NewImageHandler(Bitmap processedImage);
    public delegate void UpdateDockHandler(bool docked);

}
