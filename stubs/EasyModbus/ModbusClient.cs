// A small working replacement of the EasyModbus library's ModbusClient (its NuGet package is not served here).
// Only the members that Gen4Motor calls, under EasyModbus's names: Modbus TCP (MBAP header) and Modbus RTU
// (CRC-16, over System.IO.Ports.SerialPort) framing for read holding registers (3), write single register (6)
// and write multiple registers (16). A Modbus exception reply or a timeout throws.

using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace EasyModbus
{
    public class ModbusClient
    {

        public string IPAddress;
        public int Port = 502;

        public string SerialPort;
        public int Baudrate = 9600;
        public Parity Parity = Parity.Even;
        public byte UnitIdentifier = 1;

        public int ConnectionTimeout = 1000;

        private TcpClient tcpClient = null;
        private SerialPort serialPort = null;
        private Stream stream = null;
        private ushort transactionIdentifier = 0;

        public ModbusClient(string ipAddress, int port)
        {
            IPAddress = ipAddress;
            Port = port;
        }

        public ModbusClient(string serialPort)
        {
            SerialPort = serialPort;
        }

        public void Connect()
        {

            if (SerialPort != null)
            {
                serialPort = new SerialPort(SerialPort, Baudrate, Parity, 8, StopBits.One);
                serialPort.Open();
                stream = serialPort.BaseStream;
            }

            else
            {
                tcpClient = new TcpClient();
                // ConnectionTimeout plays no part in connecting here. EasyModbus waits at most
                // that long for the TCP connection and then throws.
                tcpClient.Connect(IPAddress, Port);
                stream = tcpClient.GetStream();
            }

        }

        public void Disconnect()
        {

            stream?.Dispose();
            serialPort?.Dispose();
            tcpClient?.Dispose();

            stream = null;
            serialPort = null;
            tcpClient = null;

        }

        /// <summary>
        /// This stub has no range check. EasyModbus throws ArgumentException for a starting address
        /// over 65535 or a quantity over 125.
        /// </summary>
        public int[] ReadHoldingRegisters(int startingAddress, int quantity)
        {

            byte[] reply = Request(new byte[] { 3, (byte)(startingAddress >> 8), (byte)startingAddress, (byte)(quantity >> 8), (byte)quantity });

            int[] registers = new int[quantity];

            for (int x = 0; x < quantity; x++)
            {
                registers[x] = (reply[2 + 2 * x] << 8) | reply[3 + 2 * x];
            }

            return registers;

        }

        public void WriteSingleRegister(int startingAddress, int value)
        {
            Request(new byte[] { 6, (byte)(startingAddress >> 8), (byte)startingAddress, (byte)(value >> 8), (byte)value });
        }

        public void WriteMultipleRegisters(int startingAddress, int[] values)
        {

            byte[] pdu = new byte[6 + 2 * values.Length];
            pdu[0] = 16;
            pdu[1] = (byte)(startingAddress >> 8);
            pdu[2] = (byte)startingAddress;
            pdu[4] = (byte)values.Length;
            pdu[5] = (byte)(2 * values.Length);

            for (int x = 0; x < values.Length; x++)
            {
                pdu[6 + 2 * x] = (byte)(values[x] >> 8);
                pdu[7 + 2 * x] = (byte)values[x];
            }

            Request(pdu);

        }

        // Sends one request PDU in the connection's framing and returns the reply PDU.
        private byte[] Request(byte[] pdu)
        {

            if (stream == null)
            {
                // This stub throws IOException here and also for a wrong CRC or an exception
                // reply. EasyModbus throws its own exception types from EasyModbus.Exceptions in
                // these cases.
                throw new IOException("The Modbus connection is not open");
            }

            stream.ReadTimeout = ConnectionTimeout;
            byte[] reply;

            if (serialPort != null)
            {

                serialPort.DiscardInBuffer();
                stream.Write(AppendCRC(UnitIdentifier, pdu));

                // Address and function code, then the rest as the function code tells, then the CRC.
                byte[] head = ReadBytes(stream, 3);
                int rest = (head[1] & 0x80) != 0 ? 0 : head[1] == 3 ? head[2] : 3;
                reply = new byte[3 + rest + 2];
                head.CopyTo(reply, 0);
                stream.ReadExactly(reply, 3, rest + 2);

                byte[] replyPdu = reply[1..^2];

                if (!AppendCRC(reply[0], replyPdu).AsSpan().SequenceEqual(reply))
                {
                    throw new IOException("Modbus RTU reply with a wrong CRC");
                }

                reply = replyPdu;

            }

            else
            {

                transactionIdentifier++;
                byte[] frame = new byte[7 + pdu.Length];
                frame[0] = (byte)(transactionIdentifier >> 8);
                frame[1] = (byte)transactionIdentifier;
                frame[4] = (byte)((pdu.Length + 1) >> 8);
                frame[5] = (byte)(pdu.Length + 1);
                frame[6] = UnitIdentifier;
                pdu.CopyTo(frame, 7);
                stream.Write(frame);

                byte[] header = ReadBytes(stream, 7);
                reply = ReadBytes(stream, ((header[4] << 8) | header[5]) - 1);

            }

            if (reply[0] != pdu[0])
            {
                throw new IOException("Modbus exception reply: function code " + pdu[0] + ", exception code " + reply[1]);
            }

            return reply;

        }

        // Reads a fixed number of bytes; a timeout throws.
        public static byte[] ReadBytes(Stream stream, int count)
        {

            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer);
            return buffer;

        }

        // Builds an RTU frame: address, PDU, CRC-16 (polynomial 0xA001, low byte first).
        public static byte[] AppendCRC(byte address, byte[] pdu)
        {

            byte[] frame = new byte[pdu.Length + 3];
            frame[0] = address;
            pdu.CopyTo(frame, 1);

            ushort crc = 0xFFFF;

            for (int x = 0; x < frame.Length - 2; x++)
            {

                crc ^= frame[x];

                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
                }

            }

            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;

        }

    }

}
