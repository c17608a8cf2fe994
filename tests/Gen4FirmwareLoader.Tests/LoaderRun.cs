/*
 * Starts built programs through dotnet, each in a fresh temporary folder, and collects their exit
 * code and standard output. NewWorkFolder must come first, since it creates the folder and copies
 * the config file into it from the test output folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Gen4FirmwareLoader.Tests
{
    // Runs a built program of this repository as a user runs it, in a working folder of its own.
    class LoaderRun
    {

        // Lower case: the loader lowercases its arguments, paths among them.
        public static string NewWorkFolder(bool withConfigFile = true)
        {

            // The N format gives 32 lowercase hex digits, so the name stays in lower case and no
            // two runs share a folder.
            string folder = Path.Combine(Path.GetTempPath(), "gen4-" + Guid.NewGuid().ToString("n"));
            Directory.CreateDirectory(folder);

            if (withConfigFile)
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, "Gen4AppConfigFile.txt"), Path.Combine(folder, "Gen4AppConfigFile.txt"));
            }

            return folder;

        }

        public static Process Start(string program, string folder, params string[] args)
        {

            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
            // The programs are run as .dll files beside the test assembly, so the loader and
            // Gen4MotorStandIn must be built into the test output folder.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));

            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }

            return Process.Start(info);

        }

        public static (int ExitCode, string Output) Loader(string folder, params string[] args)
        {

            using Process process = Start("Gen4FirmwareLoader", folder, args);
            // Reading all output before WaitForExit keeps a child that fills the pipe from
            // blocking while this side waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);

        }

    }

}
