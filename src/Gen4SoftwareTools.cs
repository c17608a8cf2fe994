/*
 * Prints the command-line help in colors through ConsoleUtilities: the syntax, the two connection
 * kinds with their name=value settings, the two functions, how the file name sets the image type,
 * the configuration file fallback and an example call.
 */
using System;

namespace Gen4FirmwareLoader
{
    class Gen4SoftwareTools
    {

        public static void ShowFirmwareLoaderHelp()
        {

            // Two blank lines set the help apart from earlier output.
            Console.Write("\n");
            Console.Write("\n");

            ConsoleUtilities.ConsoleWriteLine("Usage: Gen4FirmwareLoader <-tcp|-rtu>[:name=value;...] <-wrt|-ver> <firmware file>", ConsoleColor.Blue);

            Console.Write("\n");

            ConsoleUtilities.ConsoleWriteLine("Connection (first argument), with settings joined by ':' and ';':", ConsoleColor.White);
            ConsoleUtilities.ConsoleWriteLine("  -tcp   Modbus TCP: address=<IP address>;port=<TCP port>", ConsoleColor.Cyan);
            ConsoleUtilities.ConsoleWriteLine("  -rtu   Modbus RTU: comport=<serial port>;baudrate=<baud rate>;parity=<none|odd|even|mark|space>;slaveaddress=<1-247>", ConsoleColor.Cyan);

            ConsoleUtilities.ConsoleWriteLine("Function (second argument):", ConsoleColor.White);
            ConsoleUtilities.ConsoleWriteLine("  -wrt   Writes the firmware file into the motor", ConsoleColor.Cyan);
            ConsoleUtilities.ConsoleWriteLine("  -ver   Checks the firmware file and reads the motor's firmware versions, model, type and FSF revision; writes nothing", ConsoleColor.Cyan);

            // This matches Gen4FlashFirmwareFile, where the check is case-sensitive and 'inv' is
            // tested before 'cim'.
            ConsoleUtilities.ConsoleWriteLine("Firmware file (third argument): a name holding 'inv' is an Inverter image, one holding 'cim' a CIM image.", ConsoleColor.White);

            Console.Write("\n");

            ConsoleUtilities.ConsoleWriteLine("Settings not given on the command line come from Gen4AppConfigFile.txt.", ConsoleColor.Yellow);

            Console.Write("\n");

            // The quotes keep the -tcp argument and its ';' separators together as one argument in
            // shells that treat ';' as a command separator.
            ConsoleUtilities.ConsoleWriteLine("Example: Gen4FirmwareLoader \"-tcp:address=127.0.0.1;port=502\" -wrt gen4_inv_firmware.bin", ConsoleColor.Green);

        }

    }

}
