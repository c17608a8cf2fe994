/*
 * Runs the built loader as a child process on help and faulty command lines, and checks that each
 * run exits with code 1 and prints the expected text.
 */
using System.IO;
using Xunit;

namespace Gen4FirmwareLoader.Tests
{
    public class CommandLineTests
    {

        [Fact]
        public void HelpPrintsTheUsage()
        {

            // Help counts as a failed run with exit code 1. Its usage text must still name the
            // option syntax, the slaveaddress setting and the config file.
            var (exitCode, output) = LoaderRun.Loader(LoaderRun.NewWorkFolder(), "-h");

            Assert.Equal(1, exitCode);
            Assert.Contains("<-tcp|-rtu>[:name=value;...] <-wrt|-ver> <firmware file>", output);
            Assert.Contains("slaveaddress=", output);
            Assert.Contains("Gen4AppConfigFile.txt", output);

        }

        /// <summary>
        /// Only the config-file row passes false, so only that run's folder lacks
        /// Gen4AppConfigFile.txt. The connect row needs nothing to be listening on port 1 of
        /// 127.0.0.1.
        /// </summary>
        [Theory]
        [InlineData("Incorrect command line parameters!", true, "-tcp", "-wrt")]
        [InlineData("Unknown command line parameter!", true, "-x")]
        [InlineData("The chosen function method is unknown!", true, "-tcp", "-erase", "gen4_inv_x.bin")]
        [InlineData("The chosen factory firmware file does not exist!", true, "-tcp", "-wrt", "gen4_inv_missing.bin")]
        [InlineData("The configuration file Gen4AppConfigFile.txt does not exist!", false, "-tcp", "-wrt", "gen4_inv_x.bin")]
        [InlineData("The firmware image type can't be told", true, "-tcp", "-wrt", "gen4_x.bin")]
        [InlineData("The firmware file is empty!", true, "-tcp", "-wrt", "gen4_inv_empty.bin")]
        [InlineData("Failed to connect to the motor!", true, "-tcp:address=127.0.0.1;port=1", "-wrt", "gen4_inv_x.bin")]
        public void ErrorsPrintTheirMessageAndExit1(string message, bool withConfigFile, params string[] args)
        {

            string folder = LoaderRun.NewWorkFolder(withConfigFile);
            // All three files go into every folder, so each row picks its case by file name alone:
            // gen4_inv_missing.bin is never written, gen4_x.bin lacks the inv part of the name,
            // and gen4_inv_empty.bin has zero bytes.
            File.WriteAllBytes(Path.Combine(folder, "gen4_inv_x.bin"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(folder, "gen4_x.bin"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(folder, "gen4_inv_empty.bin"), new byte[0]);

            var (exitCode, output) = LoaderRun.Loader(folder, args);

            Assert.Equal(1, exitCode);
            Assert.Contains(message, output);

        }

    }

}
