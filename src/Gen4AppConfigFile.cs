/*
 * Loads a text file of Name=Value lines into a case-insensitive table, then copies eight named
 * connection and delay settings into string properties. The constructor throws when the file is
 * absent or any of those eight names is missing. Values are kept as unparsed strings.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Gen4FirmwareLoader
{
    class Gen4AppConfigFile
    {

        // Modbus TCP
        public string Address { get; set; }
        public string Port { get; set; }

        // Modbus RTU
        public string Comport { get; set; }
        public string Baudrate { get; set; }
        public string Parity { get; set; }
        public string SlaveAddress { get; set; }

        // Application Specific Variables
        public string FlashSectorCimEraseDelayMs { get; set; }
        public string FlashFirmwareInverterDelayMs { get; set; }

        private Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Gen4AppConfigFile(string filename)
        {

            if (!File.Exists(filename))
            {
                throw new Exception(" The configuration file " + filename + " does not exist!");
            }

            // Name=Value lines
            foreach (string line in File.ReadAllLines(filename))
            {

                // Splitting at the first '=' only lets a value itself contain '='; a line with no
                // '=' yields one word and is skipped, while "Name=" gives an empty value.
                string[] words = line.Split('=', 2);

                if (words.Length == 2)
                {
                    // Names and values are trimmed, and a repeated name keeps the last value read.
                    settings[words[0].Trim()] = words[1].Trim();
                }

            }

            Address = Setting("Address");
            Port = Setting("Port");

            Comport = Setting("Comport");
            Baudrate = Setting("Baudrate");
            Parity = Setting("Parity");
            SlaveAddress = Setting("SlaveAddress");

            FlashSectorCimEraseDelayMs = Setting("FlashSectorCimEraseDelayMs");
            FlashFirmwareInverterDelayMs = Setting("FlashFirmwareInverterDelayMs");

        }

        /// <summary>
        /// Because of the dictionary's comparer, "port" in the file satisfies a lookup of "Port".
        /// </summary>
        private string Setting(string name)
        {

            if (!settings.ContainsKey(name))
            {
                throw new Exception(" The setting " + name + " is missing from the configuration file!");
            }

            return settings[name];

        }

    }

}
