/*
 * Returns the loader's version as a fixed string.
 */
namespace Gen4FirmwareLoader
{
    class Gen4FirmwareLoaderVersion
    {

        public static string AsString()
        {
            return "1.0.0";
        }

    }

}
