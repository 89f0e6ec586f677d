// Stands in for an I/O module (a device): a small Modbus TCP server on 127.0.0.1
// for one module with diCh DI channels: 02 reads the channels, 03 registers 0..3, 06 writes registers 0..2.
// Usage: IOModule PORT DI_CHANNELS (port 0 = any free one); then type "di N", "do N" or "alarm N".
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IOModule
{
    public class Module
    {
        public int diCh;
        public uint di = 0;            // raw DI inputs
        public short reverse = 0;      // register 0: DI reverse flag
        public short alarmMode = 0;    // register 1
        public short doVal = 0;        // register 2
        public int port;
        TcpListener listener;

        public Module(int listenPort, int diChannels)
        {
            diCh = diChannels;
            listener = new TcpListener(IPAddress.Loopback, listenPort);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // The DI it reports: raw inputs, inverted over the diCh channels while the reverse flag is 1
        public uint DI
        {
            get { return reverse == 1 ? di ^ (uint)((1UL << diCh) - 1) : di; }
        }

        void Serve()
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] head;
                        while ((head = Read(stream, 7)) != null)
                        {
                            byte[] pdu = Read(stream, (head[4] << 8 | head[5]) - 1);
                            byte[] answer = Answer(pdu);
                            Console.WriteLine("function {0:X2} start {1} count/value {2} -> {3}", pdu[0], pdu[1] << 8 | pdu[2],
                                              pdu[3] << 8 | pdu[4], BitConverter.ToString(answer));
                            head[5] = (byte)(answer.Length + 1);
                            stream.Write(head, 0, 7);
                            stream.Write(answer, 0, answer.Length);
                        }
                    }
                    catch (Exception) { }   // closed early or a broken frame
                }
            }
        }

        byte[] Answer(byte[] pdu)
        {
            int start = pdu[1] << 8 | pdu[2], n = pdu[3] << 8 | pdu[4];
            short[] registers = { reverse, alarmMode, doVal, (short)DI };
            if (pdu[0] == 0x02)
            {
                // Here a count of zero gets exception code 2, while the Modbus specification
                // answers a quantity out of range with code 3.
                if (n < 1 || start + n > diCh)
                    return new byte[] { 0x82, 2 };
                byte[] answer = new byte[2 + (n + 7) / 8];
                answer[0] = 0x02;
                answer[1] = (byte)(answer.Length - 2);
                for (int i = 0; i < n; i++)
                    answer[2 + i / 8] |= (byte)(((ulong)DI >> (start + i) & 1) << i % 8);
                return answer;
            }
            if (pdu[0] == 0x03)
            {
                // As for 02, a count of zero gives code 2 here, where the Modbus specification
                // gives 3.
                if (n < 1 || start + n > registers.Length)
                    return new byte[] { 0x83, 2 };
                byte[] answer = new byte[2 + 2 * n];
                answer[0] = 0x03;
                answer[1] = (byte)(2 * n);
                for (int i = 0; i < n; i++)
                {
                    answer[2 + 2 * i] = (byte)(registers[start + i] >> 8);
                    answer[3 + 2 * i] = (byte)registers[start + i];
                }
                return answer;
            }
            if (pdu[0] == 0x06)
            {
                if (start > 2)
                    return new byte[] { 0x86, 2 };
                if (start == 0) reverse = (short)n;
                if (start == 1) alarmMode = (short)n;
                if (start == 2) doVal = (short)n;
                return pdu;
            }
            return new byte[] { (byte)(pdu[0] | 0x80), 1 };
        }

        // null when the client has closed
        static byte[] Read(NetworkStream stream, int count)
        {
            byte[] buf = new byte[count];
            for (int got = 0, n; got < count; got += n)
                if ((n = stream.Read(buf, got, count - got)) == 0)
                    return null;
            return buf;
        }

        public static void Main(string[] args)
        {
            Module module = new Module(int.Parse(args[0]), int.Parse(args[1]));
            Console.WriteLine("I/O module stand-in, {0} DI channels, on 127.0.0.1:{1}", module.diCh, module.port);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ');
                try
                {
                    string value = words[1];
                    uint n = value.StartsWith("0x") ? Convert.ToUInt32(value.Substring(2), 16) : uint.Parse(value);
                    if (words[0] == "di") module.di = n;
                    else if (words[0] == "do") module.doVal = (short)n;
                    else if (words[0] == "alarm") module.alarmMode = (short)n;
                    else throw new FormatException();
                }
                catch (Exception)
                {
                    Console.WriteLine("type: di N, do N or alarm N (N decimal or 0x hex)");
                }
            }
            Thread.Sleep(Timeout.Infinite);   // no more input: go on answering
        }
    }
}
