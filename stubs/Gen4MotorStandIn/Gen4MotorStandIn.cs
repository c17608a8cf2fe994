// A plain stand-in for the Gen4 motor, a device that is not rebuilt here: a Modbus server that lets the loader run.
// It answers function codes 3, 6 and 16 from one table of holding registers, which starts with the motor's identity
// at the addresses that Gen4Motor reads, and stores what is written. It keeps the firmware blocks that the loader
// uploads and prints each write to 9168, 9001 and the password register; when 9168 gets 1 (flash the Inverter) or
// 9001 gets 12 (reload, the end of the CIM sequence) it prints the byte count and SHA-256 of the image it received.
// Nothing else: no erase timing, no restart, no password check. Given <register>=<value>, it answers the write of
// that value (the first value of a block write) to that register with exception 4, a failure of the device.
//
//   Gen4MotorStandIn -tcp <port> [<register>=<value>]                     Modbus TCP server on 127.0.0.1
//   Gen4MotorStandIn -rtu <serial port> <baud rate> <parity> <slave address>   Modbus RTU slave

using EasyModbus;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace Gen4MotorStandIn
{
    class Gen4MotorStandIn
    {

        static ushort[] Registers = new ushort[65536];
        static SortedDictionary<int, byte[]> FirmwareBlocks = new SortedDictionary<int, byte[]>();
        static string FailingWrite = "";

        static void Main(string[] args)
        {

            // Identity: INV and CIM firmware versions, serial number, model, type, FSF revision
            SetText(9100, "2.10");
            SetText(9104, "3.04");
            SetText(9108, "G4-0012345");
            SetText(9116, "Gen4 3.0 kW");
            SetText(9124, "ECM");
            SetText(9128, "B");

            if (args[0] == "-tcp")
            {

                FailingWrite = args.Length > 2 ? args[2] : "";

                TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
                listener.Start();
                Console.WriteLine("Modbus TCP on 127.0.0.1:" + args[1]);

                while (true)
                {
                    Stream stream = listener.AcceptTcpClient().GetStream();
                    new Thread(() => ServeTcp(stream)) { IsBackground = true }.Start();
                }

            }

            SerialPort serialPort = new SerialPort(args[1], int.Parse(args[2]), Enum.Parse<Parity>(args[3], true));
            serialPort.Open();
            Console.WriteLine("Modbus RTU on " + args[1] + ", slave address " + args[4]);
            ServeRtu(serialPort.BaseStream, byte.Parse(args[4]));

        }

        static void ServeTcp(Stream stream)
        {

            try
            {

                while (true)
                {

                    byte[] header = ModbusClient.ReadBytes(stream, 7);
                    byte[] reply = Answer(ModbusClient.ReadBytes(stream, ((header[4] << 8) | header[5]) - 1));

                    header[4] = (byte)((reply.Length + 1) >> 8);
                    header[5] = (byte)(reply.Length + 1);
                    stream.Write(header.Concat(reply).ToArray());

                }

            }
            catch (IOException)
            {
                // the loader closed the connection
            }

        }

        static void ServeRtu(Stream stream, byte slaveAddress)
        {

            // Frames are cut by byte counts alone. Modbus RTU marks the end of a frame by a
            // silence of three and a half character times.
            while (true)
            {

                // Address, function code, four bytes, CRC; 16 has a byte count and the values before the CRC.
                byte[] frame = ModbusClient.ReadBytes(stream, 8);

                if (frame[1] == 16)
                {
                    frame = frame.Concat(ModbusClient.ReadBytes(stream, frame[6] + 1)).ToArray();
                }

                byte[] pdu = frame[1..^2];

                if ((frame[0] == slaveAddress) && ModbusClient.AppendCRC(frame[0], pdu).SequenceEqual(frame))
                {
                    stream.Write(ModbusClient.AppendCRC(slaveAddress, Answer(pdu)));
                }

            }

        }

        static byte[] Answer(byte[] pdu)
        {

            int address = (pdu[1] << 8) | pdu[2];
            int value = (pdu[3] << 8) | pdu[4];

            lock (Registers)
            {

                if (pdu[0] == 3)
                {

                    byte[] reply = new byte[2 + 2 * value];
                    reply[0] = 3;
                    reply[1] = (byte)(2 * value);

                    for (int x = 0; x < value; x++)
                    {
                        reply[2 + 2 * x] = (byte)(Registers[address + x] >> 8);
                        reply[3 + 2 * x] = (byte)Registers[address + x];
                    }

                    return reply;

                }

                // Server device failure
                if ((pdu[0] == 6 || pdu[0] == 16) && (FailingWrite == address + "=" + (pdu[0] == 6 ? value : (pdu[6] << 8) | pdu[7])))
                {
                    return new byte[] { (byte)(pdu[0] | 0x80), 4 };
                }

                if (pdu[0] == 6)
                {
                    Registers[address] = (ushort)value;
                    Written(address);
                    return pdu;
                }

                if (pdu[0] == 16)
                {

                    for (int x = 0; x < value; x++)
                    {
                        Registers[address + x] = (ushort)((pdu[6 + 2 * x] << 8) | pdu[7 + 2 * x]);
                    }

                    Written(address);
                    return pdu[0..5];

                }

                // Illegal function
                return new byte[] { (byte)(pdu[0] | 0x80), 1 };

            }

        }

        static void Written(int address)
        {

            int value = Registers[address];

            // Firmware block: block number, byte count, then the bytes two a register
            if (address == 9200)
            {
                FirmwareBlocks[value] = Enumerable.Range(0, Registers[9201]).Select(x => (byte)(Registers[9202 + x / 2] >> (x % 2 == 0 ? 8 : 0))).ToArray();
                return;
            }

            if ((address == 9168) || (address == 9001) || (address == 9000))
            {
                Console.WriteLine("Write " + address + " = " + value);
            }

            if (((address == 9168) && (value == 1)) || ((address == 9001) && (value == 12)))
            {
                byte[] image = FirmwareBlocks.Values.SelectMany(block => block).ToArray();
                Console.WriteLine("Image received: " + image.Length + " bytes, SHA-256 " + Convert.ToHexStringLower(SHA256.HashData(image)));
            }

        }

        // Text of two characters a register, the first in the high byte
        static void SetText(int address, string text)
        {

            for (int x = 0; x < text.Length; x++)
            {
                Registers[address + x / 2] |= (ushort)(text[x] << (x % 2 == 0 ? 8 : 0));
            }

        }

    }

}
