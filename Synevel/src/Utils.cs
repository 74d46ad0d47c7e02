/*
 * Stateless static helpers for a device tester: big-endian packing and unpacking of integers
 * through byte queues and byte arrays, a packed 32-bit date-time stamp, a 16-bit ones'-complement
 * checksum, bit tests, point geometry, string-to-byte parsing, registry access under Software,
 * FPGA bitstream bit reversal and header checks, and MAC lookups by IP or adapter ID. The methods
 * share no fields and do not call each other. A value written with an EnqueueUintN helper reads
 * back with the matching DeQueueUintN only if the bytes are read in the same order and count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections;
using System.Drawing;
using Microsoft.Win32;
using System.Management;
using Synevel;

public static class Utils 
{
    #region Byte Queues
    /// <summary>
    /// Bytes are appended in array order; an empty array adds nothing, and a null array throws when
    /// foreach starts.
    /// </summary>
    static public void EnqueueByteArray(Queue<byte> byte_q, byte[] byte_array)
    {
        foreach (byte b in byte_array)
        {
            byte_q.Enqueue(b);
        }
    }

    static public void EnqueueByte(Queue<byte> byte_q, byte in_byte)
    {
        byte_q.Enqueue(in_byte);
    }

    /// <summary>
    /// Most significant byte goes first, e.g. 0x1234 queues 0x12 then 0x34.
    /// </summary>
    static public void EnqueueUint16(Queue<byte> byte_q, ushort in_short)
    {
        byte_q.Enqueue((byte)(in_short >> 8));
        byte_q.Enqueue((byte)(in_short & 0xff));
    }

    /// <summary>
    /// Only the low 24 bits are sent, so the top byte of the uint is silently dropped, e.g.
    /// 0xAB123456 queues 0x12, 0x34, 0x56.
    /// </summary>
    public static void EnqueueUint24(Queue<byte> byte_q, uint in_long)
    {
        byte_q.Enqueue((byte)(in_long >> 16));
        byte_q.Enqueue((byte)(in_long >> 8));
        byte_q.Enqueue((byte)(in_long & 0xff));
    }

    public static void EnqueueUint32(Queue<byte> byte_q, uint in_long)
    {
        byte_q.Enqueue((byte)(in_long >> 24));
        byte_q.Enqueue((byte)(in_long >> 16));
        byte_q.Enqueue((byte)(in_long >> 8));
        byte_q.Enqueue((byte)(in_long & 0xff));
    }

    /// <summary>
    /// Writes the low 40 bits as five bytes, high byte first; bits 40 to 63 are discarded.
    /// </summary>
    public static void EnqueueUint40(Queue<byte> byte_q, ulong in_uint64)
    {
        byte_q.Enqueue((byte)(in_uint64 >> 32));
        byte_q.Enqueue((byte)(in_uint64 >> 24));
        byte_q.Enqueue((byte)(in_uint64 >> 16));
        byte_q.Enqueue((byte)(in_uint64 >> 8));
        byte_q.Enqueue((byte)(in_uint64 & 0xff));
    }

    /// <summary>
    /// Needs at least two queued bytes; Queue.Dequeue throws InvalidOperationException on an empty
    /// queue, and any byte already taken stays consumed.
    /// </summary>
    static public ushort DeQueueUint16(Queue<byte> byte_q)
    {
        ushort out_short = 0;

        out_short = (ushort)(byte_q.Dequeue() << 8);    // MSByte
        out_short += byte_q.Dequeue();                  // LSByte
        return out_short;
    }

    static public uint DeQueueUint24(Queue<byte> byte_q)
    {
        uint out_long = 0;

        out_long = ((uint)byte_q.Dequeue())<<16;        // MSByte
        out_long += ((uint)byte_q.Dequeue())<<8;         // SubMSByte
        out_long += byte_q.Dequeue(); // LSByte
        return out_long;
    }

    static public uint DeQueueUint32(Queue<byte> byte_q)
    {
        uint out_long = 0;

        out_long = ((uint)byte_q.Dequeue()) << 24;  // MSByte
        out_long += ((uint)byte_q.Dequeue()) << 16;  // SubMSByte
        out_long += ((uint)byte_q.Dequeue()) << 8;  // SubLSByte
        out_long += byte_q.Dequeue(); // LSByte
        return out_long;
    }

    static public ulong DeQueueUint40(Queue<byte> byte_q)
    {
        ulong out_uint64 = 0;

        out_uint64 = ((ulong)byte_q.Dequeue()) << 32;  // MSByte
        out_uint64 += ((ulong)byte_q.Dequeue()) << 24;  // SubMSByte
        out_uint64 += ((ulong)byte_q.Dequeue()) << 16;  // SubSubMSbyte
        out_uint64 += ((ulong)byte_q.Dequeue()) << 8;  // SubLSByte
        out_uint64 += byte_q.Dequeue(); // LSByte
        return out_uint64;
    }

    /// <summary>
    /// Reads eight bytes, high byte first, so a queue holding 00 00 00 00 00 00 01 02 yields
    /// 0x0102.
    /// </summary>
    static public ulong DeQueueUint64(Queue<byte> byte_q)
    {
        ulong out_uint64 = 0;

        out_uint64 = ((ulong)byte_q.Dequeue()) << 56;  // MSByte
        out_uint64 += ((ulong)byte_q.Dequeue()) << 48;
        out_uint64 += ((ulong)byte_q.Dequeue()) << 40;  // SubMSByte
        out_uint64 += ((ulong)byte_q.Dequeue()) << 32;
        out_uint64 += ((ulong)byte_q.Dequeue()) << 24;  // SubMSByte
        out_uint64 += ((ulong)byte_q.Dequeue()) << 16;  // SubMSbyte
        out_uint64 += ((ulong)byte_q.Dequeue()) << 8;  // SubLSByte
        out_uint64 += byte_q.Dequeue(); // LSByte
        return out_uint64;
    }
    #endregion

    #region Byte Arrays

    /// <summary>
    /// Consumes the first byte by replacing the caller's array with a new one a byte shorter; every
    /// call allocates and copies the rest, and an empty array throws IndexOutOfRangeException at
    /// the first index.
    /// </summary>
    static public byte ReadByte(ref byte[] byte_buffer)
    {
        byte out_byte = 0;

        out_byte = byte_buffer[0];

        byte[] tmpArray;

        tmpArray = new byte[byte_buffer.Length-1];

        //Copy the entire byte_buffer to the scratch array then resize 
        //byte_buffer to b_l-1 to make room for the 1 byte read from 
        //byte_buffer and copy back
        Array.Copy(byte_buffer, 1, tmpArray, 0, byte_buffer.Length-1);

        byte_buffer = new byte[tmpArray.Length];
        Array.Copy(tmpArray, byte_buffer, tmpArray.Length);

        return out_byte;
    }

    /// <summary>
    /// Big-endian like the queue helpers: buffer {0x01, 0x02, 0x03} returns 0x0102 and leaves
    /// {0x03}; fewer than two bytes throws.
    /// </summary>
    static public ushort ReadUint16(ref byte[] byte_buffer)
    {
        ushort out_short = 0;

        out_short = (ushort)(byte_buffer[0] << 8);
        out_short += byte_buffer[1];

        byte[] tmpArray;

        tmpArray = new byte[byte_buffer.Length - 2];

        //Copy the entire byte_buffer to the scratch array then resize 
        //byte_buffer to b_l-2 to make room for the 2 bytes read from 
        //byte_buffer and copy back
        Array.Copy(byte_buffer, 2, tmpArray, 0, byte_buffer.Length - 2);

        byte_buffer = new byte[tmpArray.Length];
        Array.Copy(tmpArray, byte_buffer, tmpArray.Length);

        return out_short;
    }

    /// <summary>
    /// Needs at least three bytes; {0x01, 0x02, 0x03} returns 0x010203 and leaves an empty array.
    /// </summary>
    static public uint ReadUint24(ref byte[] byte_buffer)
    {
        uint out_long = 0;

        out_long += (uint)byte_buffer[0]<<16;
        out_long += (uint)byte_buffer[1]<<8;
        out_long += byte_buffer[2];  

        byte[] tmpArray;

        tmpArray = new byte[byte_buffer.Length - 3];

        //Copy the entire byte_buffer to the scratch array then resize 
        //byte_buffer to b_l-3 to make room for the 3 bytes read from 
        //byte_buffer and copy back
        Array.Copy(byte_buffer, 3, tmpArray, 0, byte_buffer.Length - 3);

        byte_buffer = new byte[tmpArray.Length];
        Array.Copy(tmpArray, byte_buffer, tmpArray.Length);

        return out_long;
    }

    /// <summary>
    /// Needs at least four bytes; the value is assembled high byte first, then the caller's
    /// reference is swapped for the remainder.
    /// </summary>
    static public uint ReadUint32(ref byte[] byte_buffer)
    {
        uint out_long = 0;

        out_long = ((uint)byte_buffer[0]<<24);   // MSByte
        out_long += ((uint)byte_buffer[1]<<16);  // SubMSByte
        out_long += ((uint)byte_buffer[2] << 8);   // SubLSByte
        out_long += byte_buffer[3];         // LSByte

        byte[] tmpArray;

        tmpArray = new byte[byte_buffer.Length - 4];

        //Copy the entire byte_buffer to the scratch array then resize 
        //byte_buffer to b_l-4 to make room for the 4 bytes read from 
        //byte_buffer and copy back
        Array.Copy(byte_buffer, 4, tmpArray, 0, byte_buffer.Length - 4);

        byte_buffer = new byte[tmpArray.Length];
        Array.Copy(tmpArray, byte_buffer, tmpArray.Length);

        return out_long;
    }

    #endregion

    #region Byte Strings

    /// <summary>
    /// Formats the first six address bytes as two-digit uppercase hex separated by colons; extra
    /// bytes are ignored and fewer than six throw IndexOutOfRangeException.
    /// </summary>
    static public string MakeMACStr(PhysicalAddress mac)
    {
        string str = "{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}";

        return string.Format(str, mac.GetAddressBytes()[0], mac.GetAddressBytes()[1],
                              mac.GetAddressBytes()[2], mac.GetAddressBytes()[3],
                              mac.GetAddressBytes()[4], mac.GetAddressBytes()[5]);
    }

    static public string MakeMACStr(byte[] mac)
    {
        string str = "{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}";

        return string.Format(str, mac[0], mac[1], mac[2], mac[3], mac[4], mac[5]);
    }


    #endregion

    #region Time Stamping

    /// <summary>
    /// Packs fields into 32 bits as year offset (6 bits, 26-31), month (4, 22-25), day (5, 17-21),
    /// hour (5, 12-16), minute (6, 6-11) and second (6, 0-5). For 2012-03-15 10:30:45 the fields
    /// are 12, 3, 15, 10, 30 and 45 at those positions.
    /// </summary>
    static public uint CreateTimeStamp(DateTime tm)
    {
        uint time_stamp = 0;

        uint year = (uint)tm.Year;

        // Only want two year digits e.g. If year is 2012 make it 12
        if(year >= 2000)
        {
            year -= 2000;
        }
        time_stamp = (year & 0x3f) << 26;
        time_stamp |= (uint)((tm.Month & 0xf) << 22);
        time_stamp |= (uint)((tm.Day & 0x1f) << 17);
        time_stamp |= (uint)((tm.Hour & 0x1f) << 12);
        time_stamp |= (uint)((tm.Minute & 0x3f) << 6);
        time_stamp |= (uint)(tm.Second & 0x3f);

        return time_stamp;
    }

    /// <summary>
    /// Reverses the packing above and adds 2000 to the year; a value whose month or day field is 0,
    /// such as 0, makes the DateTime constructor throw ArgumentOutOfRangeException.
    /// </summary>
    static public DateTime CreateTimeStamp(uint d3_time)
    {
        int d3_year     = (int)((d3_time & 0xfc000000) >> 26);
        int d3_month    = ((int)d3_time & 0x3c00000) >> 22;
        int d3_day      = ((int)d3_time & 0x3e0000) >> 17;
        int d3_hour     = ((int)d3_time & 0x1f000) >> 12;
        int d3_min      = ((int)d3_time & 0x0fc0) >> 6;
        int d3_sec      = ((int)d3_time & 0x3f);

        return new DateTime(2000 + d3_year, d3_month, d3_day, d3_hour, d3_min, d3_sec);
    }

    #endregion

    #region Bit Manipulations

    /// <summary>
    /// Sums the first length bytes as big-endian 16-bit words with end-around carry and returns the
    /// ones' complement. For {0x12, 0x34, 0x56} and length 3 the sum is 0x1234 + 0x5600 = 0x6834,
    /// returned as 0x97CB; a length of zero or less returns 0xFFFF.
    /// </summary>
    static public ushort CalculateChecksum(byte[] buffer, int length)
    {
        int index = 0;
        uint checksum = 0;
        uint two_bytes = 0;

        while (length > 1)
        {
            two_bytes = 0;
            two_bytes = (uint)buffer[index] << 8 | (uint)buffer[index + 1] & 0xff;
            checksum += two_bytes;
            // Both operands are at most 0xFFFF, so the sum is at most 0x1FFFE and folding one
            // carry back in always brings it under 0x10000.
            if ((checksum & 0xFFFF0000) != 0)
            {
                checksum &= 0xFFFF;
                checksum++;
            }
            index += 2;
            length -= 2;
        }

        // An odd trailing byte is treated as the high byte of a word whose low byte is zero.
        if (length > 0)
        {
            checksum += (uint)buffer[index] << 8;

            if ((checksum & 0xFFFF0000) != 0)
            {
                checksum &= 0xFFFF;
                checksum++;
            }
        }

        checksum = ~checksum;
        checksum &= 0xFFFF;
        return (ushort)checksum;
    }

    /// <summary>
    /// The byte is promoted to int for the shift and truncated back, so any bit_num from 8 to 31
    /// gives 0 and the method returns false.
    /// </summary>
    static public bool TestBitInByte(byte bit_num, byte in_byte)
    {
        byte tmp_byte = 0b00000001;
        tmp_byte <<= bit_num;

        if ((tmp_byte & in_byte) > 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// As with the byte version, bit_num 16 to 31 shifts the bit out of the ushort and returns
    /// false.
    /// </summary>
    static public bool TestBitInUInt16(byte bit_num, ushort in_uint16)
    {
        ushort tmp_uint16 = 0x0001;
        tmp_uint16 <<= bit_num;

        if ((tmp_uint16 & in_uint16) > 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// The shift count on a uint uses only its low five bits, so bit_num 32 tests bit 0 again.
    /// </summary>
    static public bool TestBitInUInt32(byte bit_num, uint in_uint32)
    {
        uint tmp_uint32 = 0x00000001;
        tmp_uint32 <<= bit_num;


        if ((tmp_uint32 & in_uint32) != 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// The shift count on a ulong uses only its low six bits, so bit_num 64 tests bit 0.
    /// </summary>
    static public bool TestBitInUInt64(byte bit_num, ulong in_uint64)
    {
        ulong tmp_uint64 = 0x0000000000000001;
        tmp_uint64 <<= bit_num;

        if ((tmp_uint64 & in_uint64) != 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Returns a single set bit, e.g. 3 gives 0x8; as above, bit_number 64 wraps to 1.
    /// </summary>
    static public ulong BitMask(byte bit_number)
    {
        ulong tmp_uint64 = 0x0000000000000001;
        tmp_uint64 <<= bit_number;

        return tmp_uint64;
    }
    #endregion

    /// <summary>
    /// Only the first three bytes are compared with a fixed prefix; the rest are ignored, and an
    /// array shorter than three bytes throws.
    /// </summary>
    static public bool IsValidD3MAC(byte[] mac)
    {
        if (mac[0] == 0x00 && mac[1] == 0x18 && mac[2] == 0xB7)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Bit i of the BitArray becomes bit (i % 8) of byte (i / 8), least significant first. Ten bits
    /// with only bits 0 and 9 set give {0x01, 0x02}.
    /// </summary>
    static public byte[] BitArrayToByteArray(BitArray bits)
    {
        int numBytes = bits.Length / 8;
        if (bits.Length % 8 > 0)
        {
            numBytes++;
        }

        byte[] bytes = new byte[numBytes];
        byte byteVal = 0x00;
        byte bitVal = 0x01;
        int byteIndex = 0;
        int bitIndex = 0;


        while (bitIndex < bits.Length)
        {
            if (bits[bitIndex])
            {
                byteVal += bitVal;
            }
            bitIndex++;
            if (0 == bitIndex % 8)
            {
                bytes[byteIndex] = byteVal;
                byteIndex++;
                byteVal = 0x00;
                bitVal = 0x01;
            }
            else
            {
                bitVal *= 2;
            }
        }
        // Writes the last, partly filled byte, which the in-loop flush only does at multiples of
        // eight.
        if(bitIndex % 8 > 0)
            bytes[byteIndex] = byteVal;

        return bytes;
    }

    /// <summary>
    /// Divides by the interval, rounds halves away from zero, then scales back: 7.25 with interval
    /// 0.5 gives 14.5, then 15, so 7.5 is returned.
    /// </summary>
    static public double RoundToInterval(double value, double interval)
    {
        double temp = value / interval;

        temp = Math.Round(temp, System.MidpointRounding.AwayFromZero);

        temp = Math.Round(temp);

        return temp * interval;
    }

    /// <summary>
    /// Returns the step count RoundToInterval would multiply back, e.g. 7.25 with interval 0.5
    /// gives 15.
    /// </summary>
    static public int ObtainIntervalIndex(double value, double interval)
    {
        double temp = value / interval;

        temp = Math.Round(temp, System.MidpointRounding.AwayFromZero);

        return (int)temp;
    }

    static public double GetDistanceFromPointToPoint(PointF point1, PointF point2)
    {
        double distance;

        distance = Math.Pow(point1.X - point2.X, 2) + Math.Pow(point1.Y - point2.Y, 2);

        distance = Math.Sqrt(distance);

        return distance;
    }

    /// <summary>
    /// Returns the smaller of the horizontal and vertical gaps, not their sum: (0,0) and (3,5) give
    /// 3.
    /// </summary>
    static public double GetGridDistanceFromPointToPoint(PointF point1, PointF point2)
    {
        double distX = Math.Abs(point1.X - point2.X);
        double distY = Math.Abs(point1.Y - point2.Y);

        return (distX < distY) ? distX : distY;
    }

    static public double GetGridDistanceFromPointToPoint(Point point1, Point point2)
    {
        double distX = Math.Abs(point1.X - point2.X);
        double distY = Math.Abs(point1.Y - point2.Y);

        return (distX < distY) ? distX : distY;
    }

    static public double GetDistanceFromPointToPoint(Point point1, Point point2)
    {
        double distance;

        distance = Math.Pow(point1.X - point2.X, 2) + Math.Pow(point1.Y - point2.Y, 2);

        distance = Math.Sqrt(distance);

        return distance;
    }

    /// <summary>
    /// Averages each coordinate and rounds it to a whole number, halves away from zero: (0,0),
    /// (1,0) and (2,1) give (1, 0).
    /// </summary>
    static public PointF CalculateCentroid(PointF p1, PointF p2, PointF p3)
    {
        PointF centroid = new PointF();

        centroid.X = (p1.X + p2.X + p3.X) / 3;
        centroid.X = (float)Math.Round(centroid.X, MidpointRounding.AwayFromZero);

        centroid.Y = (p1.Y + p2.Y + p3.Y) / 3;
        centroid.Y = (float)Math.Round(centroid.Y, MidpointRounding.AwayFromZero);

        return centroid;
    }

    /// <summary>
    /// Sign-extends the byte to an integer.
    /// </summary>
    static public int ConvertByteToInt(byte b)
    {
        // For example 0xFE becomes 0xFFFFFFFE, which is -2 as an int, while 0x7F stays 127.
        uint expand = 0;

        if ((b & 0x80) > 0)
        {
            expand = 0xFFFFFF00 | b;
        }
        else
        {
            expand = b;
        }

        return (int)expand;
    }

    static public byte ConvertStringHexToByte(string hex)
    {
        // Only a lowercase prefix is stripped, and Replace removes every occurrence of it; "0x1F"
        // gives 31, while "0X1F" or a value above FF makes byte.Parse throw.
        if (hex.StartsWith("0x")) hex = hex.Replace("0x", "");
        
        return byte.Parse(hex, System.Globalization.NumberStyles.AllowHexSpecifier);
    }

    /// <summary>
    /// Parses with the current culture and truncates toward zero after scaling, so "2.57" gives 25.
    /// </summary>
    static public byte ConvertStringDoubleToByteTimesTen(string sDouble)
    {
        return (byte)(int)(double.Parse(sDouble) * 10);
    }

    /// <summary>
    /// Name matching ignores case; the boxed enum is unboxed straight to byte, so the enum's
    /// underlying type must be byte or an InvalidCastException follows, and an unknown name throws
    /// ArgumentException.
    /// </summary>
    static public byte ConvertStringEnumToByte(string enumValue, System.Type enumType)
    {
        return (byte)Enum.Parse(enumType, enumValue, true);
    }

    /// <summary>
    /// The same unboxing rule applies here: the enum must have int as its underlying type.
    /// </summary>
    static public int ConvertStringEnumToInt(string enumValue, System.Type enumType)
    {
        return (int)Enum.Parse(enumType, enumValue, true);
    }


    /// <summary>
    /// Writes under base_key\Software\company_name\program_name, creating any missing keys. The
    /// opened keys are closed again.
    /// </summary>
    static public void RegistrySetValue(RegistryKey base_key, string company_name, string program_name, 
                                        string value_name, string value)
    {
        using (RegistryKey key_software = base_key.CreateSubKey("Software"))
        using (RegistryKey key_company = key_software.CreateSubKey(company_name))
        using (RegistryKey key_program = key_company.CreateSubKey(program_name))
            key_program.SetValue(value_name, value);
    }

    /// <summary>
    /// Uses CreateSubKey even for reading, so missing keys are created as a side effect; an absent
    /// value returns null, and a value stored as a non-string type fails the cast.
    /// </summary>
    static public string RegistryGetValue(RegistryKey base_key, string company_name, string program_name, string value_name)
    {
        using (RegistryKey key_software = base_key.CreateSubKey("Software"))
        using (RegistryKey key_company = key_software.CreateSubKey(company_name))
        using (RegistryKey key_program = key_company.CreateSubKey(program_name))
            return (string)key_program.GetValue(value_name);
    }

    /*  The FPGA Bitstream has each byte's bit order reversed.  This method reverses those
    * bytes so the order is correct and assignable 
    */
    static public void ReverseBitOrder(ref byte[] bitStream)
    {
        // The result goes into a fresh array that then replaces the caller's reference, so any
        // other reference to the input array still sees the original bytes.
        byte[] revStream = new byte[bitStream.Length];

        Array.Clear(revStream, 0, revStream.Length);

        for (int i = 0; i <= bitStream.Length - 1; i++)
        {
            // Each line moves one source bit to its mirrored position, e.g. 0x0D (00001101)
            // becomes 0xB0 (10110000) and 0x01 becomes 0x80.
            revStream[i] = (byte)(revStream[i] | ((bitStream[i] & 0x01) << 7)); //0000001
            revStream[i] = (byte)(revStream[i] | ((bitStream[i] & 0x02) << 5)); //0000010
            revStream[i] = (byte)(revStream[i] | ((bitStream[i] & 0x04) << 3)); //0000100
            revStream[i] = (byte)(revStream[i] | ((bitStream[i] & 0x08) << 1)); //0001000
            revStream[i] = (byte)(revStream[i] | ((bitStream[i] & 0x10) >> 1)); //0010000
            revStream[i] = (byte)(revStream[i] | ((bitStream[i] & 0x20) >> 3)); //0100000
            revStream[i] = (byte)(revStream[i] | ((bitStream[i] & 0x40) >> 5)); //1000000
            revStream[i] = (byte)(revStream[i] | ((bitStream[i] & 0x80) >> 7)); //1000000
        }

        bitStream = revStream;
    }

    /// <summary>
    /// Looks only at the first 0xFF in the input, drops everything before it and compares the next
    /// eight bytes with a fixed header. On success the caller's array is replaced by the trimmed
    /// copy; on failure it is left untouched. For {0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xAA, 0x99, 0x55,
    /// 0x66, 0x20} the leading 0x00 is removed and true is returned.
    /// </summary>
    public static bool ValidateFPGABitstreamHeader(ref byte [] fpga_bitstream)
    {
        List<byte> list_bitstream = new List<byte>(fpga_bitstream);
        List<byte> fpga_header = new List<byte>(new byte[] { 0xff, 0xff, 0xff, 0xff, 0xaa, 0x99, 0x55, 0x66 });

        int start_of_header = list_bitstream.IndexOf(0xff);

        // Input with no 0xFF (IndexOf gives -1) is rejected by this check.
        if(start_of_header >= 0)
        {
            list_bitstream.RemoveRange(0, start_of_header);

            // At least one byte must follow the eight header bytes; an input holding exactly the
            // header is rejected.
            if(list_bitstream.Count > 8)
            {
                bool valid_header = true;
                for(int i = 0; i < 8; i++)
                {
                    if(list_bitstream[i] != fpga_header[i])
                    {
                        valid_header = false;
                    }
                }
                if(valid_header)
                {
                    fpga_bitstream = list_bitstream.ToArray();
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Helper method to take one byte and return a string of 1s and 0s to represent
    /// the bits, For debugging purpose only.
    /// </summary>
    /// <param name="byteToRead"></param>
    /// <returns></returns>
    static public string GetBitString(byte byteToRead)
    {
        // BitArray stores bit 0 at index 0, so walking the indexes downward prints the most
        // significant bit first: 0x05 gives "00000101".
        StringBuilder sb = new StringBuilder();
        BitArray bits = new BitArray(new byte[] { byteToRead });
        for (int i = bits.Count - 1; i >= 0; i--)
        {
            if (bits[i])
                sb.Append("1");
            else
                sb.Append("0");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Queries WMI adapter configurations, keeps only IP-enabled ones and compares each of their
    /// addresses with deviceIP ignoring case. Every ManagementObject is disposed as the loop goes;
    /// an empty string means no adapter matched.
    /// </summary>
    static public string GetMACAddressOLDMethod(string deviceIP)
    {
        ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
        ManagementObjectCollection moc = mc.GetInstances();
        string result = String.Empty;
        foreach (ManagementObject mo in moc)
        {
            if ((bool)mo["IPEnabled"] == true)
            {
                foreach (string ipAddress in (string[])mo["IPAddress"])
                {
                    // The loop does not stop at a match, so if several adapters share the address,
                    // the last one found wins.
                    if (String.Compare(ipAddress, deviceIP, true) == 0)
                        result = mo["MacAddress"].ToString();
                }
            }
            mo.Dispose();
        }
        moc.Dispose();
        mc.Dispose();
        return result;
    }

    /// <summary>
    /// Walks all interfaces and their unicast addresses, comparing exact strings, and returns the
    /// first match formatted through MAC; a console note is written only when no interfaces exist
    /// at all.
    /// </summary>
    static public string GetMACAddress(string deviceIP)
    {
        IPGlobalProperties adapterProperties = IPGlobalProperties.GetIPGlobalProperties();
        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

        if (nics == null || nics.Length < 1)
        {
            Console.WriteLine("  No network interfaces found.");
            return String.Empty;
        }
        IPInterfaceProperties properties;
         
        foreach (NetworkInterface adapter in nics)
        {
            properties = adapter.GetIPProperties();
            if (properties.UnicastAddresses.Count > 0)
            {
                foreach (UnicastIPAddressInformation ip in properties.UnicastAddresses)
                {
                    if (ip.Address.ToString() == deviceIP)
                    {
                        PhysicalAddress pAdr = adapter.GetPhysicalAddress();
                        return new MAC(pAdr.GetAddressBytes()).String;
                    }
                }
            }
        }
        return String.Empty;
    }

    /// <summary>
    /// Two null arrays compare as unequal because any null returns false; otherwise the lengths and
    /// then every byte must match.
    /// </summary>
    static public bool CompareByteArrays(byte[] array1, byte[] array2)
    {
        if (array1 == null || array2 == null)
            return false;
        if (array1.Length != array2.Length)
            return false;
        for (int i = 0; i < array1.Length; i++)
        {
            if (array1[i] != array2[i])
                return false;
        }
        return true;
    }

    /// <summary>
    /// Adapter IDs are compared ignoring case, and the first matching adapter's address is
    /// returned; no match or no interfaces gives an empty string.
    /// </summary>
    static public string GetMACAddressFromID(string deviceID)
    {
        IPGlobalProperties adapterProperties = IPGlobalProperties.GetIPGlobalProperties();
        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

        if (nics == null || nics.Length < 1)
        {
            return String.Empty;
        }

        foreach (NetworkInterface adapter in nics)
        {
            if (String.Compare(deviceID, adapter.Id, true) == 0)
            {
                PhysicalAddress pAdr = adapter.GetPhysicalAddress();
                return new MAC(pAdr.GetAddressBytes()).String;
            }
        }
        return String.Empty;
    }
}
