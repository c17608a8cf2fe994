using System;
using System.IO.Ports;

namespace Gen4FirmwareLoader
{
    class CommunicationsHelper
    {

        // none, odd, even, mark or space, in any case
        public static Parity StringToParity(string text)
        {
            return Enum.Parse<Parity>(text, true);
        }

    }

}
