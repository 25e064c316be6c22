/*
 * StartUpdater launches the updater with the keyboard type and interface name as its two arguments
 * and returns at once. Lines it prints become progress events. Started is raised after a
 * successful launch, and Finished or Failed is raised from the exit handler. The events are static
 * and shared by every running update, so handlers tell updates apart by the interface name passed
 * along.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace NorlaLia.Core.Device
{
    enum KeyboardFirmwareUpdaterStatus
    {
        Started = 1,
        Finished = 2,
        Failed = 3
    }

    delegate void KeyboardFirmwareUpdaterStatusEventHandler(KeyboardFirmwareUpdaterStatus status, string interfaceName);
    delegate void KeyboardFirmwareUpdaterProgressEventHandler(int progress, string interfaceName);

    // Runs the updater of a downloaded firmware package for one keyboard interface: the updater prints its progress
    // in percent, one number a line, and exits with 0 when the keyboard is updated.
    static class KeyboardFirmwareUpdater
    {
        public static event KeyboardFirmwareUpdaterStatusEventHandler KeyboardFirmwareUpdaterStatusEvent;
        public static event KeyboardFirmwareUpdaterProgressEventHandler KeyboardFirmwareUpdaterProgressEvent;

        public static void Initialize()
        {
            // Nothing to prepare: each update runs in a process of its own.
        }

        public static bool StartUpdater(string updaterFileName, string workingFolder, KeyboardType keyboardType, string interfaceName)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(updaterFileName)
            {
                WorkingDirectory = workingFolder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // ToString gives the member name, so TKL is passed as the text TKL.
            startInfo.ArgumentList.Add(keyboardType.ToString());
            startInfo.ArgumentList.Add(interfaceName);

            Process process = new Process { StartInfo = startInfo };
            process.OutputDataReceived += (sender, e) =>
            {
                // A line such as 42 or " 42 % " matches, while 42.5 or text around the number does
                // not. At the end of the stream Data is null, which becomes an empty string that
                // does not match.
                Match progress = Regex.Match(e.Data ?? "", @"^\s*(\d+)\s*%?\s*$");
                if (progress.Success)
                {
                    KeyboardFirmwareUpdaterProgressEvent?.Invoke(int.Parse(progress.Groups[1].Value), interfaceName);
                }
            };

            try
            {
                process.Start();
            }
            catch (Exception)
            {
                // When the launch fails, false is returned and no status event is raised.
                return false;
            }
            KeyboardFirmwareUpdaterStatusEvent?.Invoke(KeyboardFirmwareUpdaterStatus.Started, interfaceName);
            process.BeginOutputReadLine();
            process.Exited += (sender, e) =>
            {
                // The parameterless WaitForExit also waits for the asynchronous output reads to
                // finish, so the last progress event comes before Finished or Failed.
                process.WaitForExit();
                KeyboardFirmwareUpdaterStatusEvent?.Invoke(process.ExitCode == 0 ? KeyboardFirmwareUpdaterStatus.Finished : KeyboardFirmwareUpdaterStatus.Failed, interfaceName);
                process.Dispose();
            };
            // Exited is subscribed before raising events is enabled, so a quick exit still reaches
            // the handler.
            process.EnableRaisingEvents = true;
            return true;
        }
    }
}
