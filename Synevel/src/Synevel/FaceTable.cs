/*
 * Groups the display's devices into faces. Each face record holds one module geometry, data mode
 * and LED layout, and precomputes how a video frame and an LED buffer split into packets of at
 * most 1496 data bytes. AddFace builds a record for a device, then either gives it its own entry
 * or appends the device to an existing record whose geometry, mode, LEDs and computed sizes all
 * match. Device lists are List references inside struct records, so adding or removing a device
 * changes the stored record in place. UpdateDataMode replaces each record with a rebuilt one that
 * keeps the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Windows;

namespace Synevel
{
    /// <summary>
    /// Maintain a list of the faces of the display, each with its module and video
    /// geometry, data mode, LED positions and the devices attached to it.
    /// </summary>
    public class FaceTable
    { 
        /// <summary>
        /// Chooses how AddFace groups devices: SingleModuleTypePerFace shares one record among
        /// devices whose records match, while SingleModulePerFace adds a new record for every
        /// device.
        /// </summary>
        public enum CONFIGURATION_OPTIONS
        {
            SingleModulePerFace,
            SingleModuleTypePerFace,
        }
        /// <summary>
        /// Payload bytes per packet, used for both the video line split and the LED buffer split.
        /// </summary>
        const int VIDEO_FRAME_PACKET_DATA_SIZE = 1496;  
        
        /// <summary>
        /// Each entry in the table holds the geometry, data mode, LED positions and
        /// the packet sizes needed to send video frames and LED buffers to its devices.
        /// </summary>
        public struct FaceTableRecord
        {
            public int ModuleSizeX, ModuleSizeY;
            public int OffsetX, OffsetY;
            public int VideoSizeX, VideoSizeY;
            public int VideoDataX, VideoDataY;
            public byte DataMode;
            public TestPatterns Patterns; 
            public LedBoard.LED_POSITION[] LedPositions;
            /// <summary>
            /// Packets before the last one: the constructor stores its total packet count minus
            /// one.
            /// </summary>
            public int NumFullVideoPacketsRequired;
            public int NumLinesPerFullPacket;
            public int NumLinesForLastPacket;
            /// <summary>
            /// Bytes for one buffer, taken as the module or data area size times the LED count and
            /// doubled for 16-bit values. Unlike the video size, it does not use the 3-byte static
            /// pixel size.
            /// </summary>
            public int LedBufferSize;
            public int LedBufferNumPackets;
            public int LedBufferLastPacketSize;
            /// <summary>
            /// Held by reference, so AddFace and RemoveVideoDevice change this list through a copy
            /// of the record taken from the table.
            /// </summary>
            public List<MAC> Devices;
            public FaceTableRecord(int moduleSizeX, int moduleSizeY, int offsetX, int offsetY, int videoSizeX, int videoSizeY, int videoDataX, int videoDataY, byte bMode, LedBoard.LED_POSITION[] ledPositions, List<MAC> devices)
            {
                ModuleSizeX = moduleSizeX;
                ModuleSizeY = moduleSizeY;
                OffsetX = offsetX;
                OffsetY = offsetY;
                VideoSizeX = videoSizeX;
                VideoSizeY = videoSizeY;
                VideoDataX = videoDataX;
                VideoDataY = videoDataY;
                DataMode = bMode;
                LedPositions = ledPositions;
                // Stays 0 for any pixel mode other than BGR or RAW, and for RAW with a bit setting
                // other than 8 or 16.
                int bytesPerPixel = 0;
                int videoSizeToSend_X = 0;
                int videoSizeToSend_Y = 0;
                
                // Bits 2-4 of the mode select static or circuit data. Bits 0-1 select 8-bit (0x00)
                // or 16-bit (0x03) LED values.
                if ((bMode & 0x1C) == (int)MTDefines.PIXEL_MODE.BGR) //Static Color
                    bytesPerPixel = 3; // Only send RGB bytes to the KPA
                if ((bMode & 0x1C) == (int)MTDefines.PIXEL_MODE.RAW && (bMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT8) //Circuit Analog
                    bytesPerPixel = ledPositions.Count(); // one byte (8 bits) per LED value
                if ((bMode & 0x1C) == (int)MTDefines.PIXEL_MODE.RAW && (bMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16) //Circuit Analog
                    bytesPerPixel = ledPositions.Count() * 2; // two bytes (16bits) per LED value

                // Circuit Mode: region size matches the module
                if ((bMode & 0x1C) == (int)MTDefines.PIXEL_MODE.RAW)
                {
                    videoSizeToSend_X = moduleSizeX;
                    videoSizeToSend_Y = moduleSizeY;
                }
                else // Static
                {
                    videoSizeToSend_X = videoDataX;
                    videoSizeToSend_Y = videoDataY;
                }
                // Example: static mode (3 bytes per pixel) with a 32 x 16 data area gives 1536 bytes. 1536 /
                // 1496 is 1 with 40 bytes left over, so 2 packets.
                int totalBytes = videoSizeToSend_X * videoSizeToSend_Y * bytesPerPixel;
                // Rounds up: any remainder needs one more packet.
                int numFullPackets = totalBytes / VIDEO_FRAME_PACKET_DATA_SIZE;
                if ((totalBytes % VIDEO_FRAME_PACKET_DATA_SIZE) > 0)
                {
                    numFullPackets++;
                } 
                //Number of lines sent per packet must allow for interleaving pixels
                int lineSize = videoSizeToSend_X * bytesPerPixel;
                // Whole lines per packet, rounded down. For a 32-pixel static line of 96 bytes
                // this is 15.
                int numLinesPerFullPacket = VIDEO_FRAME_PACKET_DATA_SIZE / lineSize;
                // Static lines go out whole, so a static frame takes as many packets as its lines
                // need: 3 lines of 750 bytes fill 3 packets, not the 2 their 2250 bytes would.
                if ((bMode & 0x1C) != (int)MTDefines.PIXEL_MODE.RAW)
                    numFullPackets = (videoSizeToSend_Y + numLinesPerFullPacket - 1) / numLinesPerFullPacket;
                // Continuing the 32 x 16 static example, 2 packets with 15 lines each leave 16 -
                // 15 = 1 line for the last packet. In RAW mode the packet count comes from the
                // byte total instead of the line count.
                int numLinesForLastPacket = videoSizeToSend_Y - ((numFullPackets - 1) * numLinesPerFullPacket);

                NumFullVideoPacketsRequired = numFullPackets - 1;
                NumLinesPerFullPacket = numLinesPerFullPacket;
                NumLinesForLastPacket = numLinesForLastPacket;
                LedBufferSize = videoSizeToSend_X * videoSizeToSend_Y * ledPositions.Count();
                // This check reads bits 0-1 whatever the pixel mode, so a static face with the
                // 16-bit setting is doubled too.
                if ((bMode & 0x03) == (int)MTDefines.BITS_PER_COLOR.BIT16) LedBufferSize *= 2;
                // Example: an 8 x 8 module with 4 LEDs at 8 bits gives 256 bytes, which is 0 whole
                // packets plus one partial packet of 256. An exact multiple of 1496 leaves the
                // last packet at full size.
                LedBufferNumPackets = LedBufferSize / VIDEO_FRAME_PACKET_DATA_SIZE;
                if ((LedBufferSize % VIDEO_FRAME_PACKET_DATA_SIZE) != 0)
                {
                    LedBufferNumPackets++;
                    LedBufferLastPacketSize = LedBufferSize % VIDEO_FRAME_PACKET_DATA_SIZE;
                }
                else
                {
                    LedBufferLastPacketSize = VIDEO_FRAME_PACKET_DATA_SIZE;
                } 
                Devices = devices;
                // Test patterns are rebuilt from the LED positions whenever a record is
                // constructed, including by UpdateDataMode.
                Patterns = new TestPatterns(ledPositions);
            }
        }
        CONFIGURATION_OPTIONS configuration;
        List<FaceTableRecord> faces;

        public FaceTable()
        {
            faces = new List<FaceTableRecord>();
            configuration = CONFIGURATION_OPTIONS.SingleModuleTypePerFace;
        }
        public CONFIGURATION_OPTIONS Configuration
        {
            get { return configuration; }
            set { configuration = value; }
        }
        public List<FaceTableRecord> Faces
        {
            get { return faces; }
            set { faces = value; }
        }

        /// <summary>
        /// Returns the index of the face now holding the device, or -1 if the configuration matches
        /// neither option. The record, with its computed sizes, is built before the lock so it can
        /// be compared against the table.
        /// </summary>
        public int AddFace(int moduleSizeX, int moduleSizeY, int startX, int startY, int videoSizeX, int videoSizeY, int videoDataX, int videoDataY, byte bMode, LedBoard.LED_POSITION[] ledPositions, MAC device)
        {
            int index = 0;

            FaceTableRecord record;
            List<MAC> devs = new List<MAC>();
            devs.Add(device);
            record = new FaceTableRecord(moduleSizeX, moduleSizeY, startX, startY, videoSizeX, videoSizeY, videoDataX, videoDataY, bMode, ledPositions, devs);

            lock (faces)
            {
                if (configuration == CONFIGURATION_OPTIONS.SingleModuleTypePerFace)
                {
                    // A matching face keeps its record and only gains the device, appended through
                    // its shared list.
                    index = GetFaceIndex(record);
                    if (index == -1)
                        faces.Add(record);
                    else
                        faces[index].Devices.Add(device);
                    // Looked up again because the index is -1 when the record was just appended.
                    return GetFaceIndex(record);
                }
                else if (configuration == CONFIGURATION_OPTIONS.SingleModulePerFace)
                {
                    faces.Add(record);
                    return faces.IndexOf(record); 
                } 
            }
            return -1;
        }
        /// <summary>
        /// Find the index of the face whose geometry, data mode and LED positions match the given record
        /// </summary>
        public int GetFaceIndex(FaceTableRecord face)
        {
            FaceTableRecord temp;
            bool ledPositionMatch;

            for (int i = 0; i < faces.Count; i++)
            {
                ledPositionMatch = true;
                temp = faces[i];

                if(temp.LedPositions.Length == face.LedPositions.Length)
                {
                    for (int j = 0; j < temp.LedPositions.Length; j++)
                    {
                        if (temp.LedPositions[j].CircuitColor != face.LedPositions[j].CircuitColor || temp.LedPositions[j].CircuitNumber != face.LedPositions[j].CircuitNumber)
                            ledPositionMatch = false;
                    }

                }else
                {
                    ledPositionMatch = false;
                }
                if (temp.DataMode == face.DataMode &&
                    temp.LedBufferLastPacketSize == face.LedBufferLastPacketSize &&
                    temp.LedBufferNumPackets == face.LedBufferNumPackets &&
                    temp.LedBufferSize == face.LedBufferSize &&
                    temp.NumFullVideoPacketsRequired == face.NumFullVideoPacketsRequired &&
                    temp.NumLinesForLastPacket == face.NumLinesForLastPacket &&
                    temp.NumLinesPerFullPacket == face.NumLinesPerFullPacket  &&
                    temp.OffsetX == face.OffsetX &&
                    temp.OffsetY == face.OffsetY &&
                    temp.VideoDataX == face.VideoDataX &&
                    temp.VideoDataY == face.VideoDataY &&
                    temp.VideoSizeX == face.VideoSizeX &&
                    temp.VideoSizeY == face.VideoSizeY &&
                    temp.ModuleSizeX == face.ModuleSizeX &&
                    temp.ModuleSizeY == face.ModuleSizeY && ledPositionMatch)
                {
                    return i;
                }
            }

            return -1;
        }
        /// <summary>
        /// Returns the first face whose device list holds a MAC with the same Value, or -1. It
        /// takes no lock, so callers that change the list lock around it.
        /// </summary>
        public int GetFaceIndex(MAC device)
        {
            for (int i = 0; i < faces.Count; i++ )
            {
                FaceTableRecord record = faces[i];

                foreach (MAC mac in record.Devices)
                {
                    if (device.Value == mac.Value)
                        return i;
                }
            } 

            return -1;
        }

        /// <summary>
        /// A face whose last device is removed is dropped, which shifts the indexes of later faces
        /// down by one.
        /// </summary>
        public void RemoveVideoDevice(MAC device)
        {
            int index;
            lock (faces)
            {
                index = GetFaceIndex(device);

                if (index != -1)
                {
                    faces[index].Devices.Remove(device);
                    if (faces[index].Devices.Count == 0)
                        faces.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Rebuilds each record with the new mode so bytes per pixel and all packet counts are
        /// recomputed. Geometry, LED positions and the same device list carry over, and new test
        /// patterns are made.
        /// </summary>
        public void UpdateDataMode(byte dataMode)
        {
            lock (faces)
            for(int i = 0; i < faces.Count; i++)
            {
                faces[i] = new FaceTableRecord(faces[i].ModuleSizeX, faces[i].ModuleSizeY, faces[i].OffsetX, faces[i].OffsetY, faces[i].VideoSizeX,
                    faces[i].VideoSizeY, faces[i].VideoDataX, faces[i].VideoDataY, dataMode, faces[i].LedPositions, faces[i].Devices);
            }
        }
    }
}
