/*
 * Runs the loader end to end against the Gen4MotorStandIn process and checks both sides: the
 * loader's exit code and messages, and the register writes and image digest that Gen4MotorStandIn
 * prints. RunOverTcp picks a free port. RunAgainstStandIn starts Gen4MotorStandIn, waits for its
 * first line, runs the loader to completion, then kills Gen4MotorStandIn and reads the rest of its
 * output. The RTU test puts socat in between to link two pseudo terminals. The failure tests reuse
 * these helpers with one refused register=value write, or with a listener that never answers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace Gen4FirmwareLoader.Tests
{
    // The loader against the motor's stand-in in stubs/, over Modbus TCP and over Modbus RTU through a socat serial pair.
    public class MotorStandInTests
    {

        internal static string WriteImage(string folder, string name)
        {

            // Each run writes 5000 fresh random bytes, so the SHA-256 in the returned line proves
            // the exact bytes arrived. That line is what Gen4MotorStandIn prints once 9168 gets 1
            // or 9001 gets 12.
            byte[] image = RandomNumberGenerator.GetBytes(5000);
            File.WriteAllBytes(Path.Combine(folder, name), image);
            return "Image received: 5000 bytes, SHA-256 " + Convert.ToHexStringLower(SHA256.HashData(image));

        }

        // Starts the stand-in, runs the loader once it listens, stops the stand-in; returns what both printed.
        static (int ExitCode, string Output, string StandInOutput) RunAgainstStandIn(string folder, string[] standInArgs, params string[] loaderArgs)
        {

            using Process standIn = LoaderRun.Start("Gen4MotorStandIn", folder, standInArgs);
            // Gen4MotorStandIn prints its first line only after it listens or has opened the port,
            // so reading that line keeps the loader from connecting too early.
            standIn.StandardOutput.ReadLine();

            var (exitCode, output) = LoaderRun.Loader(folder, loaderArgs);

            // Kill ends the endless serve loop. What was already printed stays in the pipe, and
            // ReadToEnd collects it up to end of file.
            standIn.Kill();
            return (exitCode, output, standIn.StandardOutput.ReadToEnd());

        }

        internal static (int ExitCode, string Output, string StandInOutput) RunOverTcp(string folder, string function, string firmwareFile, string failingWrite = "")
        {

            // Port 0 makes the system pick a free port. The listener is stopped again so that
            // Gen4MotorStandIn can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();

            // An empty failingWrite is still passed as the third argument. Its empty text equals
            // no address=value pair, so no write is refused; with "9168=9", a write of 9 to 9168
            // is refused.
            return RunAgainstStandIn(folder, new[] { "-tcp", port, failingWrite }, "-tcp:address=127.0.0.1;port=" + port, function, firmwareFile);

        }

        [Fact]
        public void WriteOverTcpRunsTheInverterSequence()
        {

            string folder = LoaderRun.NewWorkFolder();
            string received = WriteImage(folder, "gen4_inv_image.bin");

            var run = RunOverTcp(folder, "-wrt", "gen4_inv_image.bin");

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Firmware Update is Complete!", run.Output);
            // Going by the failure rows below, 9 written to 9168 is the erase step and 1 written
            // to 9168 is the flash.
            Assert.Contains("Write 9168 = 9", run.StandInOutput);
            Assert.Contains("Write 9168 = 1", run.StandInOutput);
            Assert.Contains(received, run.StandInOutput);

        }

        [Fact]
        public void VersionReadsTheMotorAndWritesNothing()
        {

            string folder = LoaderRun.NewWorkFolder();
            WriteImage(folder, "gen4_inv_image.bin");

            var run = RunOverTcp(folder, "-ver", "gen4_inv_image.bin");

            Assert.Equal(0, run.ExitCode);
            // These values are the identity texts that Gen4MotorStandIn puts into its registers at
            // start.
            Assert.Matches(@"INV Firmware Version   : 2\.10\s+CIM Firmware Version   : 3\.04\s+Motor Model           : Gen4 3\.0 kW\s+Motor Type            : ECM\s+FSF Revision          : B", run.Output);
            // Gen4MotorStandIn prints only writes to 9168, 9001 and 9000, so this proves none of
            // those were written; other registers go unchecked.
            Assert.DoesNotContain("Write", run.StandInOutput);

        }

        [Fact]
        public void WriteOverRtuRunsTheCimSequence()
        {

            string folder = LoaderRun.NewWorkFolder();
            string received = WriteImage(folder, "gen4_cim_image.bin");

            using Process socat = Process.Start("socat", $"pty,raw,echo=0,link={folder}/motor pty,raw,echo=0,link={folder}/loader");

            // Waits up to 50 × 100 ms, that is 5 s, for socat to create the links.
            for (int x = 0; x < 50 && !File.Exists(Path.Combine(folder, "loader")); x++)
            {
                Thread.Sleep(100);
            }

            // A pseudo terminal holds no parity bit.
            var run = RunAgainstStandIn(folder, new[] { "-rtu", folder + "/motor", "19200", "none", "5" },
                "-rtu:comport=" + folder + "/loader;baudrate=19200;parity=none;slaveaddress=5", "-wrt", "gen4_cim_image.bin");

            // socat is killed before the asserts, so a failed assert leaves no socat running.
            socat.Kill();

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Firmware Update is Complete!", run.Output);
            // 10 written to 9168 and then 12 written to 9001 mark the CIM path, in place of 9 and
            // 1 for the Inverter. The 12 is what makes Gen4MotorStandIn print the digest.
            Assert.Contains("Write 9168 = 10", run.StandInOutput);
            Assert.Contains("Write 9001 = 12", run.StandInOutput);
            Assert.Contains(received, run.StandInOutput);

        }

    }

    // A motor that refuses a step of the sequence, or never answers: the loader stops with an error.
    public class MotorFailureTests
    {

        /// <summary>
        /// Each row makes Gen4MotorStandIn answer one write with exception code 4. In 9200=0, the 0
        /// is the first value of the block write, the block number, so block 0 of the upload is
        /// refused.
        /// </summary>
        [Theory]
        [InlineData("gen4_inv_image.bin", "9168=9", "erased successfully")]
        [InlineData("gen4_cim_image.bin", "9168=10", "erased successfully")]
        [InlineData("gen4_inv_image.bin", "9200=0", "uploaded successfully")]
        [InlineData("gen4_inv_image.bin", "9168=1", "The Inverter has been Flashed")]
        [InlineData("gen4_cim_image.bin", "9000=4764", "The CIM firmware was updated successfully!")]
        public void WriteStopsAtARefusedStep(string firmwareFile, string failingWrite, string successLine)
        {

            string folder = LoaderRun.NewWorkFolder();
            MotorStandInTests.WriteImage(folder, firmwareFile);

            var run = MotorStandInTests.RunOverTcp(folder, "-wrt", firmwareFile, failingWrite);

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("exception code 4", run.Output);
            Assert.DoesNotContain(successLine, run.Output);
            // The refused step comes before the write that would complete the image, or is that
            // write, so the digest line never appears.
            Assert.DoesNotContain("Image received", run.StandInOutput);

        }

        [Fact]
        public void AMotorThatNeverAnswersEndsInAnError()
        {

            string folder = LoaderRun.NewWorkFolder();
            MotorStandInTests.WriteImage(folder, "gen4_inv_image.bin");

            // Once started, the listener lets the loader's connect succeed but never reads or
            // answers, so the loader's first read runs into its timeout.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();

            var (exitCode, output) = LoaderRun.Loader(folder, "-tcp:address=127.0.0.1;port=" + ((IPEndPoint)listener.LocalEndpoint).Port, "-ver", "gen4_inv_image.bin");

            listener.Stop();

            Assert.Equal(1, exitCode);
            Assert.Contains("Failed to read from the motor!", output);

        }

    }

}
