using System;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Synevel;

/// <summary>
/// Implementation of ISampleGrabberCB which enables external delegates to be
/// passed back when new samples are available.
/// </summary>
public class SampleGrabberCB : ISampleGrabberCB
{
    #region Members

    /// <summary>
    /// Event raised when a sample has been captured.
    /// </summary>
    private CaptureDone captureDone;
    public event CaptureDone OnCaptureDone
    {
        // Synchronized add and remove lock on this instance, so subscribers changing from several
        // threads do not lose one another's handlers.
        [MethodImpl(MethodImplOptions.Synchronized)]
        add
        {
            captureDone += value;
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        remove
        {
            captureDone -= value;
        }
    }

    #endregion

    #region ISampleGrabberCB Members

    /// <summary>
    /// Callback that fires when a sample is ready.
    /// </summary>
    /// <param name="SampleTime">The start time of the sample, in seconds.</param>
    /// <param name="pSample">Pointer to the IMediaSample interface of the sample. </param>
    /// <returns>Returns S_OK if successful, or an error code otherwise.</returns>
    int ISampleGrabberCB.SampleCB(double SampleTime, IMediaSample pSample)
    {
        // Samples are delivered through BufferCB; this callback does nothing and only reports
        // success.
        return 0;
    }

    /// <summary>
    /// Callback that fires when a sample is ready
    /// </summary>
    /// <param name="SampleTime">The start time of the sample, in seconds.</param>
    /// <param name="pBuffer">Pointer to a buffer that contains a copy of the sample data.</param>
    /// <param name="BufferLen">The length of the buffer pointed to by the pBuffer parameter, in bytes.</param>
    /// <returns>Returns S_OK if successful, or an error code otherwise.</returns>
    int ISampleGrabberCB.BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
    {
        // Copy the sample data into a managed buffer.
        byte[] buffer = new byte[BufferLen];

        // With a null pointer listeners still get a zeroed buffer of BufferLen bytes.
        if (pBuffer != IntPtr.Zero)
            Marshal.Copy(pBuffer, buffer, 0, BufferLen);            

        // Handlers run on the capture thread; returning 0 reports success even if no one is
        // listening. The handler is copied first, so an unsubscribe after the test cannot null it.
        CaptureDone handler = captureDone;
        if (handler != null)
        {                
            // Raise event with image data.
            handler(buffer);
        }

        return 0;
    }

    #endregion
}
