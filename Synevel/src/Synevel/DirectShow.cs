/*
 * COM interop declarations for building a DirectShow capture graph and pulling its video frames
 * out through a sample grabber. CreateDsInstance makes the filter graph, the capture graph builder
 * and the sample grabber from the Clsid values, and the interfaces then link them. MediaType,
 * MediaSubType, PinCategory and FormatType hold the GUIDs that pick a video capture pin and RGB24
 * frames. AMMediaType and VideoInfoHeader read the connected format back. Every method returns its
 * HRESULT (PreserveSig), so callers must test for negative values themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace Synevel
{
    // The DirectShow declarations that FrameSource and SampleGrabberCB use. Interfaces keep their
    // real vtable order up to the last method called.

    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseFilter
    {
    }

    /// <summary>
    /// No methods are declared, so an IMediaSample can only be passed along as a reference, as
    /// SampleCB and GetCurrentSample do.
    /// </summary>
    [ComImport, Guid("56a8689a-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaSample
    {
    }

    [ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGraphBuilder
    {
        /// <summary>
        /// IGraphBuilder's vtable starts with IFilterGraph's methods, so they are declared again
        /// here in order: COM interop interfaces do not inherit slots, and a missing or moved entry
        /// sends every later call to the wrong method.
        /// </summary>
        [PreserveSig] int AddFilter(IBaseFilter pFilter, [MarshalAs(UnmanagedType.LPWStr)] string pName);
        [PreserveSig] int RemoveFilter(IBaseFilter pFilter);
        /// <summary>
        /// Enumerators and pins travel as raw IntPtr because their interfaces are not declared
        /// here; by COM rules the caller owns and must release any pointer that comes back.
        /// </summary>
        [PreserveSig] int EnumFilters(out IntPtr ppEnum);
        [PreserveSig] int FindFilterByName([MarshalAs(UnmanagedType.LPWStr)] string pName, out IBaseFilter ppFilter);
        [PreserveSig] int ConnectDirect(IntPtr ppinOut, IntPtr ppinIn, [MarshalAs(UnmanagedType.LPStruct)] AMMediaType pmt);
        [PreserveSig] int Reconnect(IntPtr ppin);
        [PreserveSig] int Disconnect(IntPtr ppin);
        [PreserveSig] int SetDefaultSyncSource();
        [PreserveSig] int Connect(IntPtr ppinOut, IntPtr ppinIn);
        [PreserveSig] int Render(IntPtr ppinOut);
        [PreserveSig] int RenderFile([MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFile, [MarshalAs(UnmanagedType.LPWStr)] string lpcwstrPlayList);
        [PreserveSig] int AddSourceFilter([MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFileName, [MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    /// <summary>
    /// Dual because IMediaControl derives from IDispatch: the interop layout puts the four
    /// IDispatch slots ahead of Run, Pause and Stop.
    /// </summary>
    [ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMediaControl
    {
        [PreserveSig] int Run();
        [PreserveSig] int Pause();
        [PreserveSig] int Stop();
    }

    [ComImport, Guid("93E5A4E0-2D50-11d2-ABFA-00A0C9C6E38D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICaptureGraphBuilder2
    {
        /// <summary>
        /// The builder must be given the graph before RenderStream, or it makes a graph of its own
        /// that the caller does not hold.
        /// </summary>
        [PreserveSig] int SetFiltergraph(IGraphBuilder pfg);
        [PreserveSig] int GetFiltergraph(out IGraphBuilder ppfg);
        [PreserveSig] int SetOutputFileName(ref Guid pType, [MarshalAs(UnmanagedType.LPWStr)] string lpstrFile, out IBaseFilter ppbf, out IntPtr ppSink);
        [PreserveSig] int FindInterface(ref Guid pCategory, ref Guid pType, IBaseFilter pbf, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppint);
        /// <summary>
        /// pSource is typed object so either a filter or a pin can be passed; with
        /// PinCategory.Capture and MediaType.Video it picks the source's video capture pin.
        /// </summary>
        [PreserveSig] int RenderStream(ref Guid pCategory, ref Guid pType, [MarshalAs(UnmanagedType.IUnknown)] object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
    }

    [ComImport, Guid("6B652FFF-11FE-4fce-92AD-0266B5D7C78F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISampleGrabber
    {
        [PreserveSig] int SetOneShot([MarshalAs(UnmanagedType.Bool)] bool OneShot);
        [PreserveSig] int SetMediaType([In, MarshalAs(UnmanagedType.LPStruct)] AMMediaType pmt);
        /// <summary>
        /// Fills pmt from the connected pin. When formatType is FormatType.VideoInfo, formatPtr
        /// points at a VIDEOINFOHEADER that VideoInfoHeader can be read from, and that block is the
        /// caller's to free with CoTaskMemFree.
        /// </summary>
        [PreserveSig] int GetConnectedMediaType([Out, MarshalAs(UnmanagedType.LPStruct)] AMMediaType pmt);
        [PreserveSig] int SetBufferSamples([MarshalAs(UnmanagedType.Bool)] bool BufferThem);
        /// <summary>
        /// Works only after SetBufferSamples(true); with pBuffer zero it only writes the size
        /// needed into pBufferSize.
        /// </summary>
        [PreserveSig] int GetCurrentBuffer(ref int pBufferSize, IntPtr pBuffer);
        [PreserveSig] int GetCurrentSample(out IMediaSample ppSample);
        /// <summary>
        /// WhichMethodToCallback 0 makes the grabber call SampleCB and 1 makes it call BufferCB.
        /// </summary>
        [PreserveSig] int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
    }

    [ComImport, Guid("0579154A-2B53-4994-B0D0-E773148EFF85"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISampleGrabberCB
    {
        /// <summary>
        /// Called on the graph's streaming thread; the sample and the buffer are valid only until
        /// the call returns, so frame data must be copied out first.
        /// </summary>
        [PreserveSig] int SampleCB(double SampleTime, IMediaSample pSample);
        [PreserveSig] int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }

    /// <summary>
    /// Field order and types must match AM_MEDIA_TYPE exactly: the bools are marshaled as 4-byte
    /// BOOL and the IntPtr fields follow the process's pointer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)] public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)] public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    /// <summary>
    /// VIDEOINFOHEADER: source and target rectangles, rates, frame time, then the BITMAPINFOHEADER.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public int SrcLeft, SrcTop, SrcRight, SrcBottom;
        public int TargetLeft, TargetTop, TargetRight, TargetBottom;
        public int BitRate;
        public int BitErrorRate;
        /// <summary>
        /// In 100-nanosecond units: 333333 is about 30 frames a second.
        /// </summary>
        public long AvgTimePerFrame;
        /// <summary>
        /// For RGB a positive Height means rows are stored bottom-up and a negative one means
        /// top-down.
        /// </summary>
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, ImageSize, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    /// <summary>
    /// Class ids passed to CreateDsInstance to make each object.
    /// </summary>
    public static class Clsid
    {
        public static readonly Guid FilterGraph = new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid CaptureGraphBuilder2 = new Guid("BF87B6E1-8C27-11d0-B3F0-00AA003761C5");
        public static readonly Guid SampleGrabber = new Guid("C1F400A0-3F08-11d3-9F0B-006008039E37");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
    }

    public static class MediaSubType
    {
        /// <summary>
        /// RGB24 frames hold three bytes per pixel in blue, green, red order, and each row is
        /// padded to a multiple of four bytes: a 641-pixel row needs 1923 bytes and takes 1924.
        /// </summary>
        public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
    }

    public static class DsCreateInstance
    {
        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(ref Guid clsid, IntPtr pUnkOuter, int dwClsContext, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        /// <summary>
        /// Creates the in-process COM object clsid and returns its riid interface.
        /// </summary>
        public static object CreateDsInstance(ref Guid clsid, ref Guid riid)
        {
            object ppv;
            // Context 1 asks for an in-process server, and a zero pUnkOuter means no aggregation.
            int hr = CoCreateInstance(ref clsid, IntPtr.Zero, 1, ref riid, out ppv);
            // Only negative HRESULTs are failures and become exceptions; success codes such as
            // S_FALSE pass through.
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
            return ppv;
        }
    }
}
