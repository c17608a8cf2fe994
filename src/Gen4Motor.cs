/*
 * Wraps an EasyModbus client for one motor reached over Modbus TCP or RTU. It offers
 * single-register writes for the password, a factory-defaults command and flash-control values, a
 * block write for firmware bytes, and reads of identity text. Each operation is one Modbus request
 * on the shared client, so Connect must succeed first. Bytes are packed two per 16-bit register,
 * high byte first, both for firmware writes and identity reads.
 */
using EasyModbus;
using System;
using System.IO.Ports;

namespace Gen4FirmwareLoader
{
    class Gen4Motor
    {

        // Holding Registers
        public const int RegisterPassword = 9000;
        public const int RegisterCommand = 9001;
        public const int RegisterFlashControl = 9168;
        public const int RegisterFirmwareBlock = 9200;

        // Motor identity, text of two characters a register
        public const int RegisterINVFWVersion = 9100;
        public const int RegisterCIMFWVersion = 9104;
        public const int RegisterSerialNum = 9108;
        public const int RegisterMotorModel = 9116;
        public const int RegisterMotorType = 9124;
        public const int RegisterMotorFSFRevision = 9128;

        // Register Values
        public const int ServicePassword = 4764;
        public const int CommandReloadFactoryDefaults = 12;
        public const int FlashControlEraseCimInvFlash = 9;
        public const int FlashControlEraseCimCimFlash = 10;
        public const int FlashControlFlashInv = 1;

        // Firmware bytes in one block write: block number, byte count, then the bytes two a register
        public const int FirmwareBlockSize = 240;

        private ModbusClient modbusClient;

        public Gen4Motor(string address, int port)
        {
            modbusClient = new ModbusClient(address, port);
        }

        public Gen4Motor(string comport, int baudrate, Parity parity, byte slaveAddress)
        {

            modbusClient = new ModbusClient(comport);
            modbusClient.Baudrate = baudrate;
            modbusClient.Parity = parity;
            modbusClient.UnitIdentifier = slaveAddress;

        }

        // Opens a new connection, also after the motor has restarted.
        public bool Connect()
        {

            try
            {
                // Disconnect runs first so a link left from earlier is closed before connecting
                // again; any exception from either call becomes false.
                modbusClient.Disconnect();
                modbusClient.Connect();
                return true;
            }
            catch
            {
                return false;
            }

        }

        public void Disconnect()
        {
            modbusClient.Disconnect();
        }

        public void AdjustTimeout(int ms)
        {
            modbusClient.ConnectionTimeout = ms;
        }

        public void SetPassword()
        {
            modbusClient.WriteSingleRegister(RegisterPassword, ServicePassword);
        }

        public void ReloadFactoryDefaults()
        {
            modbusClient.WriteSingleRegister(RegisterCommand, CommandReloadFactoryDefaults);
        }

        public void EraseCimInvFlash()
        {
            modbusClient.WriteSingleRegister(RegisterFlashControl, FlashControlEraseCimInvFlash);
        }

        public void EraseCimCimFlash()
        {
            modbusClient.WriteSingleRegister(RegisterFlashControl, FlashControlEraseCimCimFlash);
        }

        public void FlashInv()
        {
            modbusClient.WriteSingleRegister(RegisterFlashControl, FlashControlFlashInv);
        }

        public void WriteFirmwareBlock(int blockNumber, byte[] buffer, int offset, int count)
        {

            // Two header registers hold block number and byte count, then one register per byte
            // pair, rounding up: 240 bytes give 122 registers, 5 bytes give 2 + 3 = 5.
            int[] registers = new int[2 + (count + 1) / 2];
            registers[0] = blockNumber;
            registers[1] = count;

            for (int x = 0; x < count; x++)
            {
                // Even-index bytes go to the high half and odd-index bytes to the low half of the
                // zeroed register, so bytes 0x12, 0x34 become 0x1234; an odd count leaves the last
                // low half zero.
                registers[2 + x / 2] |= buffer[offset + x] << (x % 2 == 0 ? 8 : 0);
            }

            // The whole block goes in one request starting at the firmware block register.
            modbusClient.WriteMultipleRegisters(RegisterFirmwareBlock, registers);

        }

        public string ReadINVFWVersion()
        {
            return ReadText(RegisterINVFWVersion, 4);
        }

        public string ReadCIMFWVersion()
        {
            return ReadText(RegisterCIMFWVersion, 4);
        }

        public string ReadSerialNum()
        {
            return ReadText(RegisterSerialNum, 8);
        }

        public string ReadMotorModel()
        {
            return ReadText(RegisterMotorModel, 8);
        }

        public string ReadMotorType()
        {
            return ReadText(RegisterMotorType, 4);
        }

        public string ReadMotorFSFRevision()
        {
            return ReadText(RegisterMotorFSFRevision, 4);
        }

        private string ReadText(int address, int count)
        {

            string text = "";

            // Each register yields two characters, high byte then low, so reading 4 registers
            // gives up to 8 characters.
            foreach (int register in modbusClient.ReadHoldingRegisters(address, count))
            {
                text += (char)(register >> 8) + "" + (char)(register & 0xFF);
            }

            // Trailing NUL and space padding is removed, so a short value in a fixed-width field
            // comes back without filler.
            return text.TrimEnd('\0', ' ');

        }

    }

}
