/*
 * Runs a console firmware update for a motor reached over Modbus TCP or serial RTU. Main checks
 * the three arguments, loads the application config file and lets connection settings from the
 * command line replace the file's values. It then builds a Gen4Motor and hands it to
 * LoadFirmwareProcessSection2. That method loads the firmware image, connects and reads the
 * motor's identity, and either prints it (-ver) or goes on through Section3 (erase, upload, flash)
 * and Section4 (reconnect, read again, summary). The sections share state through static fields,
 * and each returns 0 or 1, which Main passes back as the process exit code.
 */
using EasyModbus;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Gen4FirmwareLoader
{
    /// <summary>
    /// All run state lives in static fields, so the section methods pass only the motor between
    /// them. Nothing is reset, so the sequence runs once per process, starting from Main.
    /// </summary>
    class Gen4FirmwareLoaderSequence
    {
        // Firmware Flash Time

        public static DateTime TS_Start_Time;
        public static DateTime TS_End_Time;

        // Gen4 Firmware Loader Command Line
        public static string CmdVar1 = "";
        public static string CmdVar2 = "";
        public static string CmdVar3 = "";

        public static string ConnectionType = "";
        public static int ConnectionModifierCount = 0;
        /// <summary>
        /// Each row holds one key=value modifier taken from CmdVar1, with the key in column 0 and
        /// the value in column 1. ConnectionModifierCount gives how many rows are filled, and Main
        /// allocates a new array before parsing.
        /// </summary>
        public static string[,] ConnectionModifiers = new string[4, 2];

        public static string FunctionType = "";
        public static string FlashFirmwareFilename = "";

        /// <summary>
        /// Set in Section2 once the image is read. Section3 then uses its Fw_Image_Type to choose
        /// the erase and flash commands and its Upload to send the image.
        /// </summary>
        public static Gen4FlashFirmwareFile flashFirmwareFile = null;

        // Applicaton Configuration File
        public static String appConfigFilename = "Gen4AppConfigFile.txt";
        /// <summary>
        /// Built from appConfigFilename in Main. Its string settings are then overwritten by any
        /// matching command-line modifiers before the motor object is created.
        /// </summary>
        public static Gen4AppConfigFile appConfigFile = null;

        public static Gen4Motor motor = null;


        /// <summary>
        /// The _Before fields are filled by Section2 before anything is written to the motor.
        /// ShowMotorInformation prints them, both for -ver and in the final summary.
        /// </summary>
        public static string INV_Version_Before = "";
        public static string CIM_Version_Before = "";

        public static string Motor_Serial_Number_Before = "";
        public static string Motor_Model_Before = "";
        public static string Motor_Type_Before = "";
        public static string Motor_FS_Revision_Before = "";

        /// <summary>
        /// The _After fields are filled by Section4 after flashing, so they can be printed next to
        /// the _Before values.
        /// </summary>
        public static string INV_Version_After = "";
        public static string CIM_Version_After = "";

        public static string Motor_Serial_Number_After = "";
        public static string Motor_Model_After = "";
        public static string Motor_Type_After = "";
        public static string Motor_FS_Revision_After = "";

        /// <summary>
        /// When set, Main prints the parsed command line (section 1) or the merged connection and
        /// delay settings (section 2) before the fixed settings summary.
        /// </summary>
        public static bool Flag_Debug_Data_Section_1 = false;
        public static bool Flag_Debug_Data_Section_2 = false;

        /// <summary>
        /// Entry point. Its result is the exit code: 0 only when the chosen function finishes, 1 on
        /// any validation, connection, read or flash failure, and also after showing help.
        /// </summary>
        static int Main(string[] args)
        {

            // The start time is taken before any parsing, so the reported total covers setup as
            // well as the motor work.
            TS_Start_Time = DateTime.Now;

            Console.Write("\n");
            ConsoleUtilities.ConsoleWrite("Pelsalio - ", ConsoleColor.Red);
            ConsoleUtilities.ConsoleWrite("Gen4 Firmware Loader - ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine("v" + Gen4FirmwareLoaderVersion.AsString(), ConsoleColor.Cyan);

            Console.Write("\n");

            ConsoleUtilities.ConsoleWrite("Processing Command Line Settings...", ConsoleColor.Cyan);

            // A single argument is accepted only as -h or -H, which shows help. Even that path
            // returns 1, and any other argument count besides three is rejected.
            if (args.Length == 1)
            {

                if ((args[0] == "-h") || (args[0] == "-H"))
                {
                    Gen4SoftwareTools.ShowFirmwareLoaderHelp();
                    return 1;
                }

                else
                {
                    ConsoleUtilities.ConsoleWriteLine("Unknown command line parameter!", ConsoleColor.Red);
                    return 1;
                }

            }
            else if (args.Length != 3)
            {

                ConsoleUtilities.ConsoleWriteLine("Incorrect command line parameters!", ConsoleColor.Red);
                return 1;

            }

            // Lowercasing here makes every later comparison ("-tcp", "-wrt", "port" and so on)
            // case-insensitive. The firmware path in CmdVar3 is lowercased as well.
            CmdVar1 = args[0].ToLower();
            CmdVar2 = args[1].ToLower();
            CmdVar3 = args[2].ToLower();

            // Example: "-rtu:comport=com3;baudrate=19200" splits into "-rtu", "comport=com3" and
            // "baudrate=19200". That gives ConnectionType "-rtu" and ConnectionModifierCount 2.
            string[] words = CmdVar1.Split(':', ';');
            ConnectionType = words[0];
            ConnectionModifierCount = words.Length - 1;
            ConnectionModifiers = new string[4, 2];

            for(int x = 0; x < ConnectionModifierCount; x++)
            {

                // Each modifier must contain '='. For "a=b=c" the key is "a" and the value is only
                // "b", because parts after the second piece are dropped.
                string[] subwords = words[x + 1].Split('=');

                if (subwords.Length < 2)
                {
                    ConsoleUtilities.ConsoleWriteLine("Incorrect command line parameters!", ConsoleColor.Red);
                    return 1;
                }

                ConnectionModifiers[x, 0] = subwords[0];
                ConnectionModifiers[x, 1] = subwords[1];

            }

            // Only -wrt and -ver get through. The file check below still applies to both, because
            // Section2 reads the image even when only verifying.
            if ((CmdVar2 != "-wrt") && (CmdVar2 != "-ver"))
            {

                ConsoleUtilities.ConsoleWriteLine("The chosen function method is unknown!", ConsoleColor.Red);
                return 1;

            }

            FunctionType = CmdVar2;

            // A missing firmware file stops the run before the config file is touched or any
            // connection is tried.
            if (!File.Exists(CmdVar3))
            {
                ConsoleUtilities.ConsoleWriteLine("The chosen factory firmware file does not exist!", ConsoleColor.Red);
                return 1;
            }

            FlashFirmwareFilename = CmdVar3;

            ConsoleUtilities.ConsoleWrite(" Completed!", ConsoleColor.Green);

            Console.Write("\n");

            ConsoleUtilities.ConsoleWrite("Processing Configuration File Settings...", ConsoleColor.Cyan);

            // Any exception from loading or parsing the config file is reduced to its message, and
            // the run ends with 1.
            try
            {
                appConfigFile = new Gen4AppConfigFile(appConfigFilename);
            }
            catch (Exception ex)
            {
                ConsoleUtilities.ConsoleWriteLine(ex.Message, ConsoleColor.Red);
                return 1;
            }

            ConsoleUtilities.ConsoleWrite(" Completed!", ConsoleColor.Green);

            Console.Write("\n");

            ConsoleUtilities.ConsoleWrite("Syncing Command Line Settings and Configuration File Settings...", ConsoleColor.Cyan);

            // Command-line values replace config values only for keys that match exactly after
            // lowercasing. Unknown keys, and keys for the other transport, are silently ignored.
            // If a key repeats, the last one wins because the loop visits rows in order.
            if ((ConnectionType == "-tcp") && (ConnectionModifierCount > 0))
            {

                for (int x = 0; x < ConnectionModifierCount; x++)
                {

                    if(ConnectionModifiers[x, 0] == "address")
                    {
                        appConfigFile.Address = ConnectionModifiers[x, 1];
                    }

                    if (ConnectionModifiers[x, 0] == "port")
                    {
                        appConfigFile.Port = ConnectionModifiers[x, 1];
                    }

                }

            }

            // RTU overrides work the same way. All four settings stay strings here and are
            // converted only when the motor is built.
            if ((ConnectionType == "-rtu") && (ConnectionModifierCount > 0))
            {

                for (int x = 0; x < ConnectionModifierCount; x++)
                {

                    if(ConnectionModifiers[x, 0] == "comport")
                    {
                        appConfigFile.Comport = ConnectionModifiers[x, 1];
                    }

                    if (ConnectionModifiers[x, 0] == "baudrate")
                    {
                        appConfigFile.Baudrate = ConnectionModifiers[x, 1];
                    }

                    if (ConnectionModifiers[x, 0] == "parity")
                    {
                        appConfigFile.Parity = ConnectionModifiers[x, 1];
                    }

                    if (ConnectionModifiers[x, 0] == "slaveaddress")
                    {
                        appConfigFile.SlaveAddress = ConnectionModifiers[x, 1];
                    }

                }

            }

            ConsoleUtilities.ConsoleWrite(" Completed!", ConsoleColor.Green);

            if (Flag_Debug_Data_Section_1)
            {

                Console.Write("\n");
                Console.Write("\n");

                ConsoleUtilities.ConsoleWriteLine("Parsed Command Line Settings...", ConsoleColor.Blue);
                ConsoleUtilities.ConsoleWrite("Connection Method (CmdVar1): ", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(ConnectionType, ConsoleColor.Cyan);

                for (int x = 0; x < ConnectionModifierCount; x++)
                {

                    ConsoleUtilities.ConsoleWrite((x + 1).ToString() + "a.) Modifier: ", ConsoleColor.Yellow);
                    ConsoleUtilities.ConsoleWriteLine(ConnectionModifiers[x, 0], ConsoleColor.Cyan);

                    ConsoleUtilities.ConsoleWrite((x + 1).ToString() + "b.) Value:    ", ConsoleColor.Yellow);
                    ConsoleUtilities.ConsoleWriteLine(ConnectionModifiers[x, 1], ConsoleColor.Cyan);

                }

                ConsoleUtilities.ConsoleWrite("Function Type (CmdVar2): ", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(FunctionType, ConsoleColor.Cyan);

                ConsoleUtilities.ConsoleWrite("Flash Firmware Filename (FlashFirmwareFilename): ", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(FlashFirmwareFilename, ConsoleColor.Cyan);

            }

            // Despite its title, this block prints appConfigFile after the command-line overlay,
            // so it shows merged values rather than the raw file contents.
            if (Flag_Debug_Data_Section_2)
            {

                Console.Write("\n");

                ConsoleUtilities.ConsoleWriteLine("Parsed Configuration File Settings...", ConsoleColor.Blue);
                ConsoleUtilities.ConsoleWrite("Connection Type: ", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(ConnectionType, ConsoleColor.Cyan);

                if (ConnectionType == "-tcp")
                {

                    ConsoleUtilities.ConsoleWrite("Address: ", ConsoleColor.Yellow);
                    ConsoleUtilities.ConsoleWriteLine(appConfigFile.Address, ConsoleColor.Cyan);

                    ConsoleUtilities.ConsoleWrite("Port: ", ConsoleColor.Yellow);
                    ConsoleUtilities.ConsoleWriteLine(appConfigFile.Port, ConsoleColor.Cyan);

                }

                if (ConnectionType == "-rtu")
                {

                    ConsoleUtilities.ConsoleWrite("Comport: ", ConsoleColor.Yellow);
                    ConsoleUtilities.ConsoleWriteLine(appConfigFile.Comport, ConsoleColor.Cyan);

                    ConsoleUtilities.ConsoleWrite("Baudrate: ", ConsoleColor.Yellow);
                    ConsoleUtilities.ConsoleWriteLine(appConfigFile.Baudrate, ConsoleColor.Cyan);

                    ConsoleUtilities.ConsoleWrite("Parity: ", ConsoleColor.Yellow);
                    ConsoleUtilities.ConsoleWriteLine(appConfigFile.Parity, ConsoleColor.Cyan);

                    ConsoleUtilities.ConsoleWrite("SlaveAddress: ", ConsoleColor.Yellow);
                    ConsoleUtilities.ConsoleWriteLine(appConfigFile.SlaveAddress, ConsoleColor.Cyan);

                }

                Console.Write("\n");

                ConsoleUtilities.ConsoleWriteLine("Application Specific Variables", ConsoleColor.White);

                ConsoleUtilities.ConsoleWrite("FlashSectorCimEraseDelayMs: ", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(appConfigFile.FlashSectorCimEraseDelayMs, ConsoleColor.Cyan);

                ConsoleUtilities.ConsoleWrite("FlashFirmwareInverterDelayMs: ", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(appConfigFile.FlashFirmwareInverterDelayMs, ConsoleColor.Cyan);

            }

            // These settings are printed on every run and are the exact values used to build the
            // motor below.
            Console.Write("\n");
            Console.Write("\n");

            ConsoleUtilities.ConsoleWriteLine("Synced Ready to Run Configuration Settings.", ConsoleColor.Blue);

            ConsoleUtilities.ConsoleWrite("Connection Type: ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(ConnectionType, ConsoleColor.Cyan);

            if (ConnectionType == "-tcp")
            {

                ConsoleUtilities.ConsoleWrite("Address: ", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(appConfigFile.Address, ConsoleColor.Cyan);

                ConsoleUtilities.ConsoleWrite("Port: ", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(appConfigFile.Port, ConsoleColor.Cyan);

            }

            if (ConnectionType == "-rtu")
            {

                ConsoleUtilities.ConsoleWrite("Comport: ", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(appConfigFile.Comport, ConsoleColor.Cyan);

                ConsoleUtilities.ConsoleWrite("Baudrate: ", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(appConfigFile.Baudrate, ConsoleColor.Cyan);

                ConsoleUtilities.ConsoleWrite("Parity: ", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(appConfigFile.Parity, ConsoleColor.Cyan);

                ConsoleUtilities.ConsoleWrite("SlaveAddress: ", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(appConfigFile.SlaveAddress, ConsoleColor.Cyan);

            }


            ConsoleUtilities.ConsoleWrite("Function Type: ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(FunctionType, ConsoleColor.Cyan);

            ConsoleUtilities.ConsoleWrite("Flash Firmware Filename: ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(FlashFirmwareFilename, ConsoleColor.Cyan);


            ConsoleUtilities.ConsoleWrite("The firmware update process is about to start...", ConsoleColor.Cyan);
            ConsoleUtilities.ConsoleWriteLine(" Success!", ConsoleColor.Green);

            Console.Write("\n");

            // The text settings become numbers only here: Port and Baudrate through
            // Convert.ToInt32, SlaveAddress through Convert.ToByte (0–255), and Parity through
            // CommunicationsHelper.StringToParity.
            if (ConnectionType == "-tcp")
            {

                motor = new Gen4Motor(appConfigFile.Address, Convert.ToInt32(appConfigFile.Port));

                // Both function switches enter the same Section2. It compares FunctionType itself
                // to decide whether to stop after reading the motor's information.
                if (FunctionType == "-wrt")
                {
                    return LoadFirmwareProcessSection2(motor);
                }

                else if (FunctionType == "-ver")
                {
                    return LoadFirmwareProcessSection2(motor);
                }

            }

            else if (ConnectionType == "-rtu")
            {

                motor = new Gen4Motor(appConfigFile.Comport, Convert.ToInt32(appConfigFile.Baudrate), CommunicationsHelper.StringToParity(appConfigFile.Parity), Convert.ToByte(appConfigFile.SlaveAddress));

                if (FunctionType == "-wrt")
                {
                    return LoadFirmwareProcessSection2(motor);
                }

                else if (FunctionType == "-ver")
                {
                    return LoadFirmwareProcessSection2(motor);
                }

            }

            // Reached when ConnectionType is neither "-tcp" nor "-rtu", for example "-usb:port=1".
            // This happens only after the config file has been loaded and the settings printed.
            ConsoleUtilities.ConsoleWriteLine("Command line options incorrect!", ConsoleColor.Red);
            return 1;

        }

        /// <summary>
        /// Reads the firmware image, connects, and stores the motor's current identity in the
        /// _Before fields. It returns 0 after printing when FunctionType is -ver, otherwise it
        /// returns whatever Section3 returns.
        /// </summary>
        public static int LoadFirmwareProcessSection2(Gen4Motor motor)
        {

            ConsoleUtilities.ConsoleWriteLine("Process the firmware file and establish connection to motor.", ConsoleColor.Blue);

            try
            {

                ConsoleUtilities.ConsoleWrite("Reading the Flash Firmware File into a buffer...", ConsoleColor.Cyan);

                // The image is read before connecting, so a bad file fails without touching the
                // motor. It also means a -ver run needs a readable firmware file.
                flashFirmwareFile = new Gen4FlashFirmwareFile(FlashFirmwareFilename);

                ConsoleUtilities.ConsoleWriteLine(" Success!", ConsoleColor.Green);

                ConsoleUtilities.ConsoleWrite("The ", ConsoleColor.Green);
                ConsoleUtilities.ConsoleWrite(flashFirmwareFile.Fw_Image_Type, ConsoleColor.Cyan);
                ConsoleUtilities.ConsoleWriteLine(" firmware image is ready to be uploaded to the motor!", ConsoleColor.Green);

            }

            catch (Exception ex)
            {

                ConsoleUtilities.ConsoleWriteLine(ex.Message, ConsoleColor.Red);
                return 1;

            }

            ConsoleUtilities.ConsoleWrite("Attempting to connect to the Motor...", ConsoleColor.Cyan);

            // Connect reports failure as false rather than by exception, so it is checked here
            // instead of inside a try.
            if (!motor.Connect())
            {
                Console.Write("\n");
                ConsoleUtilities.ConsoleWriteLine("Failed to connect to the motor!", ConsoleColor.Red);
                return 1;
            }

            ConsoleUtilities.ConsoleWriteLine(" Success!", ConsoleColor.Green);


            ConsoleUtilities.ConsoleWrite("Reading information from the Motor...", ConsoleColor.Cyan);

            try
            {

                // The six reads run in this order, and the first exception ends the run with 1.
                // Fields read before the failure keep their values, and the later ones stay empty.
                INV_Version_Before = motor.ReadINVFWVersion();
                CIM_Version_Before = motor.ReadCIMFWVersion();
                Motor_Serial_Number_Before =  motor.ReadSerialNum();
                Motor_Model_Before = motor.ReadMotorModel();
                Motor_Type_Before = motor.ReadMotorType();
                Motor_FS_Revision_Before = motor.ReadMotorFSFRevision();

            }

            catch (Exception ex)
            {

                Console.Write("\n");
                ConsoleUtilities.ConsoleWriteLine("Failed to read from the motor! " + ex.Message, ConsoleColor.Red);
                return 1;

            }

            ConsoleUtilities.ConsoleWriteLine(" Success!", ConsoleColor.Green);

            // The -ver path ends here, the only place in this path that disconnects. The write
            // path continues on the open connection.
            if (FunctionType == "-ver")
            {

                motor.Disconnect();

                Console.Write("\n");
                ShowMotorInformation("Motor Information...");
                Console.Write("\n");

                return 0;

            }

            return LoadFirmwareProcessSection3(motor);

        }

        /// <summary>
        /// Erases the flash area that fits the image type, uploads the image, then makes the new
        /// firmware take effect. An image type other than "Inverter" or "CIM" skips both the erase
        /// and the final step but is still uploaded.
        /// </summary>
        public static int LoadFirmwareProcessSection3(Gen4Motor motor)
        {

            if (flashFirmwareFile.Fw_Image_Type == "Inverter")
            {

                Console.Write("\n");
                ConsoleUtilities.ConsoleWriteLine("Erasing the CIM flash where the uploaded Inverter firmware image will be stored.", ConsoleColor.Blue);

                Stopwatch InvTimer = new Stopwatch();
                InvTimer.Start();

                ConsoleUtilities.ConsoleWriteLine("Note: This process will take about 7.5 Seconds!", ConsoleColor.Red);

                ConsoleUtilities.ConsoleWrite("Writing to Register :", ConsoleColor.Cyan);
                ConsoleUtilities.ConsoleWrite(Convert.ToString(Gen4Motor.RegisterFlashControl), ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWrite(" Value :", ConsoleColor.Cyan);
                ConsoleUtilities.ConsoleWrite(Convert.ToString(Gen4Motor.FlashControlEraseCimInvFlash), ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(" to the Motor", ConsoleColor.Cyan);

                // The motor timeout is raised to cover the erase, 7500 ms for an inverter image,
                // and set back to 1000 ms once the erase call returns.
                motor.AdjustTimeout(7500);

                try
                {
                    motor.EraseCimInvFlash();
                }
                catch (Exception ex)
                {

                    ConsoleUtilities.ConsoleWriteLine("Failed to erase the flash area in the CIM! " + ex.Message, ConsoleColor.Red);
                    return 1;

                }

                // Over TCP the same 7.5 s is also waited out after the call returns. Over RTU the
                // run relies only on the longer timeout.
                if (ConnectionType == "-tcp")
                {
                    Thread.Sleep(7500);
                }

                motor.AdjustTimeout(1000);

                ConsoleUtilities.ConsoleWriteLine("The flash area in the CIM for the Inverter firmware was erased successfully", ConsoleColor.Green);

                InvTimer.Stop();
                TimeSpan InvTime = InvTimer.Elapsed;

                // Printed as whole seconds and milliseconds: an erase lasting 7.52 s shows as
                // "7:520".
                ConsoleUtilities.ConsoleWriteLine("Actual time to erase the flash: " + InvTime.Seconds.ToString() + ":" + InvTime.Milliseconds.ToString(), ConsoleColor.White);

            }

            else if (flashFirmwareFile.Fw_Image_Type == "CIM")
            {
                Console.Write("\n");
                ConsoleUtilities.ConsoleWriteLine("Erasing the CIM flash where the uploaded CIM firmware image will be stored.", ConsoleColor.Blue);

                Stopwatch CimTimer = new Stopwatch();
                CimTimer.Start();

                ConsoleUtilities.ConsoleWriteLine("Note: This process will take about 15 Seconds!", ConsoleColor.Red);

                ConsoleUtilities.ConsoleWrite("Writing to Register :", ConsoleColor.Cyan);
                ConsoleUtilities.ConsoleWrite(Convert.ToString(Gen4Motor.RegisterFlashControl), ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWrite(" Value :", ConsoleColor.Cyan);
                ConsoleUtilities.ConsoleWrite(Convert.ToString(Gen4Motor.FlashControlEraseCimCimFlash), ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(" to the Motor", ConsoleColor.Cyan);

                // A CIM image needs the CIM's own flash area erased, with a 15000 ms timeout and,
                // over TCP, a 15 s wait afterwards.
                motor.AdjustTimeout(15000);

                try
                {
                    motor.EraseCimCimFlash();
                }
                catch (Exception ex)
                {

                    ConsoleUtilities.ConsoleWriteLine("Failed to erase the flash area in the CIM! " + ex.Message, ConsoleColor.Red);
                    return 1;

                }

                if (ConnectionType == "-tcp")
                {
                    Thread.Sleep(15000);
                }

                motor.AdjustTimeout(1000);

                ConsoleUtilities.ConsoleWriteLine("The flash area in the CIM for the CIM firmware was erased successfully!", ConsoleColor.Green);

                CimTimer.Stop();
                TimeSpan CimTime = CimTimer.Elapsed;

                ConsoleUtilities.ConsoleWriteLine("Actual time to erase the flash was: " + CimTime.Seconds.ToString() + ":" + CimTime.Milliseconds.ToString(), ConsoleColor.White);

            }

            Console.Write("\n");
            ConsoleUtilities.ConsoleWriteLine("Uploading the firmware file to the flash area in the CIM", ConsoleColor.Blue);

            // The upload always runs, whatever the image type. Any exception from Upload ends the
            // run with 1, leaving the erased area only partly written.
            Stopwatch Uploader = new Stopwatch();
            Uploader.Start();

            ConsoleUtilities.ConsoleWriteLine("Note: This process will take between 15-90 Seconds!", ConsoleColor.Red);

            try
            {
                flashFirmwareFile.Upload(motor);
            }

            catch (Exception ex)
            {

                ConsoleUtilities.ConsoleWriteLine("Failed to upload the firmware file! " + ex.Message, ConsoleColor.Red);
                return 1;

            }

            if (ConnectionType == "-tcp")
            {
                // The extra 20 s TCP wait comes before the stopwatch is stopped, so it counts
                // toward the reported upload time.
                Thread.Sleep(20000);
            }

            ConsoleUtilities.ConsoleWriteLine("The firmware file was uploaded successfully!", ConsoleColor.Green);

            Uploader.Stop();
            TimeSpan UploadTime = Uploader.Elapsed;

            // TotalSeconds is truncated to an int, so an upload of 75.3 s shows as "75:300" and
            // times over a minute are not wrapped.
            ConsoleUtilities.ConsoleWriteLine("Actual time to upload the firmware file: " + ((int)UploadTime.TotalSeconds).ToString() + ":" + UploadTime.Milliseconds.ToString(), ConsoleColor.White);


            Console.Write("\n");

            // For an inverter image, the CIM is told to program the inverter from the uploaded
            // image, with a 45 s timeout and, over TCP, a 45 s wait. The timeout returns to 1000
            // ms afterwards.
            if (flashFirmwareFile.Fw_Image_Type == "Inverter")
            {

                ConsoleUtilities.ConsoleWriteLine("Commanding the CIM to Flash the Inverter with the uploaded firmware file.", ConsoleColor.Blue);

                Stopwatch InvFlashUpTimer = new Stopwatch();
                InvFlashUpTimer.Start();

                ConsoleUtilities.ConsoleWriteLine("Note: This process could take up to 45 Seconds!", ConsoleColor.Red);

                ConsoleUtilities.ConsoleWrite("Writing to Register :", ConsoleColor.Cyan);
                ConsoleUtilities.ConsoleWrite(Convert.ToString(Gen4Motor.RegisterFlashControl), ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWrite(" Value :", ConsoleColor.Cyan);
                ConsoleUtilities.ConsoleWrite(Convert.ToString(Gen4Motor.FlashControlFlashInv), ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(" to the Motor", ConsoleColor.Cyan);

                motor.AdjustTimeout(45000);

                try
                {
                    motor.FlashInv();
                }
                catch (Exception ex)
                {

                    ConsoleUtilities.ConsoleWriteLine("Failed to command the CIM to flash the Inverter! " + ex.Message, ConsoleColor.Red);
                    return 1;

                }

                if (ConnectionType == "-tcp")
                {
                    Thread.Sleep(45000);
                }

                motor.AdjustTimeout(1000);

                ConsoleUtilities.ConsoleWriteLine("The Inverter has been Flashed with the uploaded firmware file!", ConsoleColor.Green);

                InvFlashUpTimer.Stop();
                TimeSpan InvFlashUpTime = InvFlashUpTimer.Elapsed;

                ConsoleUtilities.ConsoleWriteLine("Actual time to update the flash: " + InvFlashUpTime.Seconds.ToString() + ":" + InvFlashUpTime.Milliseconds.ToString(), ConsoleColor.White);

            }

            else if (flashFirmwareFile.Fw_Image_Type == "CIM")
            {

                // For a CIM image, the step is a password write followed by a factory-defaults
                // reload, in that order. The stopwatch covers both steps and the fixed wait.
                ConsoleUtilities.ConsoleWriteLine("Commanding the CIM to boot from the Uploaded Image after Power Cycle", ConsoleColor.Blue);

                Stopwatch CIMFlashUpTimer = new Stopwatch();
                CIMFlashUpTimer.Start();

                ConsoleUtilities.ConsoleWriteLine("Note: This process could take about 15 Seconds!", ConsoleColor.Red);

                ConsoleUtilities.ConsoleWrite("Writing to Register :", ConsoleColor.Cyan);
                // The register and value for the password are masked on the console, unlike the
                // other register writes.
                ConsoleUtilities.ConsoleWrite("*Password*", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWrite(" Value :", ConsoleColor.Cyan);
                ConsoleUtilities.ConsoleWrite("*Password*", ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(" to the Motor", ConsoleColor.Cyan);

                try
                {
                    // A failed password write ends the run with 1 before the reload command is
                    // sent.
                    motor.SetPassword();
                }
                catch (Exception ex)
                {

                    ConsoleUtilities.ConsoleWriteLine("Failed to write the password to the motor! " + ex.Message, ConsoleColor.Red);
                    return 1;

                }

                if (ConnectionType == "-tcp")
                {
                    Thread.Sleep(15000);
                }
 
                ConsoleUtilities.ConsoleWrite("Writing to Register :", ConsoleColor.Cyan);
                ConsoleUtilities.ConsoleWrite(Convert.ToString(Gen4Motor.RegisterCommand), ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWrite(" Value :", ConsoleColor.Cyan);
                ConsoleUtilities.ConsoleWrite(Convert.ToString(Gen4Motor.CommandReloadFactoryDefaults), ConsoleColor.Yellow);
                ConsoleUtilities.ConsoleWriteLine(" to the Motor", ConsoleColor.Cyan);

                try
                {
                    // Any exception from the reload command is discarded, and the sequence carries
                    // on to the fixed wait and the success message.
                    motor.ReloadFactoryDefaults();
                }
                catch
                {

                }


                // Unlike the waits above, this 15 s pause happens on both TCP and RTU.
                Thread.Sleep(15000);

                ConsoleUtilities.ConsoleWriteLine("The CIM firmware was updated successfully!", ConsoleColor.Green);

                CIMFlashUpTimer.Stop();
                TimeSpan CIMFlashUpTime = CIMFlashUpTimer.Elapsed;

                ConsoleUtilities.ConsoleWriteLine("Actual time to update the CIM in flash: " + CIMFlashUpTime.Seconds.ToString() + ":" + CIMFlashUpTime.Milliseconds.ToString(), ConsoleColor.White);
            }

            // Both image paths, and the unknown-type path, end in Section4, which checks the
            // result by reading from the motor again.
            return LoadFirmwareProcessSection4(motor);

        }

        /// <summary>
        /// Reconnects, fills the _After fields, disconnects and prints the timing and the
        /// before/after comparison. It returns 1 if the reconnect or a read fails, even though
        /// flashing has already finished.
        /// </summary>
        public static int LoadFirmwareProcessSection4(Gen4Motor motor)
        {

            Console.Write("\n");
            ConsoleUtilities.ConsoleWrite("Re-establishing a connection to the Motor...", ConsoleColor.Cyan);
            // Connect is called again on the same motor object without a Disconnect in the write
            // path, and it is again checked through its bool result.
            if (!motor.Connect())
            {
                Console.Write("\n");
                ConsoleUtilities.ConsoleWriteLine(" Failed to connect to the motor!", ConsoleColor.Red);
                return 1;
            }
            ConsoleUtilities.ConsoleWriteLine(" Success!", ConsoleColor.Green);

            ConsoleUtilities.ConsoleWrite("Reading Information from the Motor...", ConsoleColor.Cyan);

            try
            {

                // Same six reads in the same order as in Section2, so each _After field can be
                // matched with its _Before field.
                INV_Version_After = motor.ReadINVFWVersion();
                CIM_Version_After = motor.ReadCIMFWVersion();
                Motor_Serial_Number_After = motor.ReadSerialNum();
                Motor_Model_After = motor.ReadMotorModel();
                Motor_Type_After = motor.ReadMotorType();
                Motor_FS_Revision_After = motor.ReadMotorFSFRevision();

            }

            catch (Exception ex)
            {

                Console.Write("\n");
                ConsoleUtilities.ConsoleWriteLine(" Failed to read from the motor! " + ex.Message, ConsoleColor.Red);
                return 1;

            }

            ConsoleUtilities.ConsoleWriteLine(" Success!", ConsoleColor.Green);


            Console.Write("\n");
            Console.Write("Disconnecting the motor...");
            motor.Disconnect();
            ConsoleUtilities.ConsoleWriteLine(" Success!", ConsoleColor.Green);

            // The end time is taken after disconnecting, so the total includes every wait and the
            // final reads.
            TS_End_Time = DateTime.Now;

            Console.Write("\n");
            ConsoleUtilities.ConsoleWriteLine("Firmware Update is Complete!", ConsoleColor.Green);

            Console.Write("\n");

            ConsoleUtilities.ConsoleWriteLine("Motor Firmware Update Time Summary", ConsoleColor.Blue);

            ConsoleUtilities.ConsoleWrite("Process start time: ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(TS_Start_Time.ToString(), ConsoleColor.Cyan);

            ConsoleUtilities.ConsoleWrite("Process stop time : ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(TS_End_Time.ToString(), ConsoleColor.Cyan);

            ConsoleUtilities.ConsoleWrite("Total process time: ", ConsoleColor.Yellow);
            // The TimeSpan prints in its default form, for example "00:02:05.1234567" for a run of
            // about 125 s.
            ConsoleUtilities.ConsoleWriteLine((TS_End_Time - TS_Start_Time).ToString(), ConsoleColor.Cyan);

            Console.Write("\n");

            // The _Before values are printed through ShowMotorInformation, while the _After block
            // below is printed inline with the same labels and order.
            ShowMotorInformation("Motor Information before Update...");

            Console.Write("\n");
            ConsoleUtilities.ConsoleWriteLine("Motor Information after Update...", ConsoleColor.Blue);
            ConsoleUtilities.ConsoleWrite("INV Firmware Version   : ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(INV_Version_After, ConsoleColor.Cyan);
            ConsoleUtilities.ConsoleWrite("CIM Firmware Version   : ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(CIM_Version_After, ConsoleColor.Cyan);
            ConsoleUtilities.ConsoleWrite("Motor Model           : ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(Motor_Model_After, ConsoleColor.Cyan);
            ConsoleUtilities.ConsoleWrite("Motor Type            : ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(Motor_Type_After, ConsoleColor.Cyan);
            ConsoleUtilities.ConsoleWrite("FSF Revision          : ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(Motor_FS_Revision_After, ConsoleColor.Cyan);

            Console.Write("\n");

            return 0;

        }

        // The motor information read when the connection was first made
        public static void ShowMotorInformation(string Title)
        {

            ConsoleUtilities.ConsoleWriteLine(Title, ConsoleColor.Blue);
            ConsoleUtilities.ConsoleWrite("INV Firmware Version   : ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(INV_Version_Before, ConsoleColor.Cyan);
            ConsoleUtilities.ConsoleWrite("CIM Firmware Version   : ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(CIM_Version_Before, ConsoleColor.Cyan);
            ConsoleUtilities.ConsoleWrite("Motor Model           : ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(Motor_Model_Before, ConsoleColor.Cyan);
            ConsoleUtilities.ConsoleWrite("Motor Type            : ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(Motor_Type_Before, ConsoleColor.Cyan);
            ConsoleUtilities.ConsoleWrite("FSF Revision          : ", ConsoleColor.Yellow);
            ConsoleUtilities.ConsoleWriteLine(Motor_FS_Revision_Before, ConsoleColor.Cyan);

        }

    }

}
