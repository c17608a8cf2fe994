/*
 * Reads a whole firmware image into memory, rejects an empty file, and classifies it as Inverter
 * or CIM from its file name; Upload then sends the bytes to a motor in numbered fixed-size blocks.
 */
using System;
using System.IO;

namespace Gen4FirmwareLoader
{
    class Gen4FlashFirmwareFile
    {

        public byte[] Fw_Buffer;
        public string Fw_Image_Type = "";

        public Gen4FlashFirmwareFile(string filename)
        {

            Fw_Buffer = File.ReadAllBytes(filename);

            if (Fw_Buffer.Length == 0)
            {
                throw new Exception(" The firmware file is empty!");
            }

            string name = Path.GetFileName(filename);

            // The test is case-sensitive and 'inv' is checked first, so a name holding both counts
            // as Inverter.
            if (name.Contains("inv"))
            {
                Fw_Image_Type = "Inverter";
            }

            else if (name.Contains("cim"))
            {
                Fw_Image_Type = "CIM";
            }

            else
            {
                throw new Exception(" The firmware image type can't be told from the file name (it holds neither 'inv' nor 'cim')!");
            }

        }

        // Writes the buffer to the motor block by block.
        public void Upload(Gen4Motor motor)
        {

            // With 500 bytes and 240-byte blocks, blocks 0, 1 and 2 carry 240, 240 and 20 bytes.
            for (int offset = 0; offset < Fw_Buffer.Length; offset += Gen4Motor.FirmwareBlockSize)
            {
                motor.WriteFirmwareBlock(offset / Gen4Motor.FirmwareBlockSize, Fw_Buffer, offset, Math.Min(Gen4Motor.FirmwareBlockSize, Fw_Buffer.Length - offset));
            }

        }

    }

}
