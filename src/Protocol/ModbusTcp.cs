/*
 * Sends one Modbus TCP request per call over a new connection and checks the answer against it,
 * for function codes 02, 03 and 06. Exchange builds a 12-byte frame: a transaction id from a
 * shared counter, protocol id 0, length 6 and the unit id, then the function, start and count or
 * value. It reads the 7-byte header, then the rest of the frame that the header announces, and
 * keeps only the data part. Word decodes registers from that data, and LANNOTRA.Protocol.toBinary
 * spreads a bit mask into one byte per channel.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace Protocol
{
    //==============================================================================
    // Modbus TCP: one request and its answer on a TcpClient to io.host:io.port
    // Returns 0 when done, the module's exception code when it refuses,
    // -1 when no valid answer comes. data: the answer after the byte count (02, 03), or the echo (06).
    //
    public static class ModbusTcp
    {
        public const byte ReadDiscreteInputs = 0x02;
        public const byte ReadHoldingRegisters = 0x03;
        public const byte WriteSingleRegister = 0x06;
        static int transaction = 0;

        public static short Exchange(CIO io, byte function, int start, int countOrValue, out byte[] data)
        {
            data = null;
            // Only the low 16 bits of the counter are sent and compared with the answer, so ids
            // repeat every 65536 calls.
            int id = ++transaction;
            byte[] req = { (byte)(id >> 8), (byte)id, 0, 0, 0, 6, io.address,
                           function, (byte)(start >> 8), (byte)start, (byte)(countOrValue >> 8), (byte)countOrValue };
            // This is the expected data length. For discrete inputs, 8 channels fit in a byte, so
            // 10 channels give 2 bytes. For registers each takes 2 bytes, so 3 give 6. For a
            // write, the 4 bytes are the echoed address and value.
            int dataLen = function == ReadDiscreteInputs ? (countOrValue + 7) / 8 : function == ReadHoldingRegisters ? countOrValue * 2 : 4;
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // If the connection is not made within the timeout, the call returns -1. A
                    // failed connect throws and reaches the catch below.
                    if (!client.ConnectAsync(io.host, io.port).Wait(io.timeout))
                        return -1;
                    client.ReceiveTimeout = io.timeout;
                    NetworkStream stream = client.GetStream();
                    stream.Write(req, 0, req.Length);

                    byte[] head = Read(stream, 7);
                    // The transaction id and unit id must match the request and the protocol id
                    // must be 0, or the answer is dropped as invalid.
                    if (head[0] != req[0] || head[1] != req[1] || head[2] != 0 || head[3] != 0 || head[6] != io.address)
                        return -1;
                    // The length field also counts the unit id, which is already read in the
                    // header, hence the -1.
                    byte[] pdu = Read(stream, (head[4] << 8 | head[5]) - 1);
                    // An exception answer is the function with bit 0x80 set plus one code byte.
                    // The code is returned as a positive number, so callers can tell it from -1.
                    if (pdu.Length == 2 && pdu[0] == (function | 0x80))
                        return pdu[1];
                    // A write must echo the request PDU byte for byte. A read must repeat the
                    // function and give the byte count, and its total length must match.
                    if (function == WriteSingleRegister ? !pdu.SequenceEqual(req.Skip(7))
                        : pdu.Length != dataLen + 2 || pdu[0] != function || pdu[1] != dataLen)
                        return -1;
                    // This drops the leading bytes: the function and byte count for a read, and
                    // only the function for a write (5 bytes minus 4), which leaves the address
                    // and value.
                    data = pdu.Skip(pdu.Length - dataLen).ToArray();
                    return 0;
                }
            }
            catch (Exception)   // refused, time-out, closed early
            {
                return -1;
            }
        }

        // Register k of the answer (big-endian)
        public static short Word(byte[] data, int k)
        {
            // Bytes 0x12, 0x34 give 0x1234. Words above 0x7FFF come out negative.
            return (short)(data[2 * k] << 8 | data[2 * k + 1]);
        }

        static byte[] Read(NetworkStream stream, int count)
        {
            byte[] buf = new byte[count];
            // Read may return fewer bytes than asked, so it loops. A 0 means the peer closed, and
            // the IOException becomes -1 in Exchange.
            for (int got = 0, n; got < buf.Length; got += n)
                if ((n = stream.Read(buf, got, buf.Length - got)) == 0)
                    throw new IOException("short frame");
            return buf;
        }
    }
}

namespace LANNOTRA
{
    public static class Protocol
    {
        // bit i of value into bits[i] (0 or 1), for i < count
        public static void toBinary(uint value, int count, byte[] bits)
        {
            // The shift is done on a ulong so that for i from 32 to 63 the bit reads 0 instead of
            // wrapping. For example, value 5 with count 3 gives 1, 0, 1.
            for (int i = 0; i < count; i++)
                bits[i] = (byte)(((ulong)value >> i) & 1);
        }
    }
}
