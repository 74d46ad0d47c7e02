namespace Synevel
{
    /// <summary>
    /// Raised by FrameSource with one byte array per face, in faceTable.Faces order, and the frame
    /// size. Videoserver.OnNewFrame takes it.
    /// </summary>
    public delegate void NewFrameHandler(ref byte[][] frames, int width, int height);

    /// <summary>
    /// Raised by SampleGrabberCB with a copy of one captured RGB24 frame.
    /// </summary>
    public delegate void CaptureDone(byte[] buffer);
}
