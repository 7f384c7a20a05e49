/*
 * Starts the processes of one test run and collects their output. Each Run owns a fresh temporary
 * folder, which is every process's working directory and HOME, and which holds the usb folder that
 * the helper's notifier watches through USB_DEVICE_FOLDER. Part gathers one process's stdout and
 * stderr into a locked list, and WaitFor blocks on that list until matching lines arrive or a
 * deadline passes. Dispose kills what still runs before it deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SWAMIHelper2.Tests
{
    /// <summary>
    /// One run as the README starts it, in a folder of its own: the server stand-in, the device
    /// stand-in and the helper (mono, under the display the tests run in), each read line by line.
    /// </summary>
    class Run : IDisposable
    {
        private static readonly Random random = new Random();
        /// <summary>
        /// Parent of the test binary's folder; stubs/ and build/ are found under it.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "swami-test-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort();
        public readonly int WebPort = FreePort();
        public Part Server;
        public Part Device;
        public Part Helper;

        public Run()
        {
            // The helper's notifier scans this folder, and it exists before any process starts.
            Directory.CreateDirectory(Path.Combine(Folder, "usb"));
        }

        public Part StartServer()
        {
            return Server = Start("python3", "-u " + Path.Combine(Root, "stubs/server.py") + " " + Port + " " + WebPort
                + " " + Path.Combine(Root, "stubs/sample"));
        }

        public Part StartDevice()
        {
            return Device = Start("python3", "-u " + Path.Combine(Root, "stubs/device.py"));
        }

        public Part StartHelper(int uid)
        {
            // The single argument puts uid, Port, localhost and WebPort after a swamihelper2:
            // prefix.
            return Helper = Start("mono", Path.Combine(Root, "build/SWAMIHelper2.exe")
                + " \"swamihelper2:/" + uid + "," + Port + ",localhost/," + WebPort + "/\"");
        }

        private Part Start(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments);
            info.WorkingDirectory = Folder;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.EnvironmentVariables["HOME"] = Folder;
            // Mono keeps its registry under this path, so registry reads such as GetComName's stay
            // within the run.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            info.EnvironmentVariables["USB_DEVICE_FOLDER"] = Path.Combine(Folder, "usb");
            // Lets mono map Windows-style paths, such as backslash-joined ones, onto the Unix file
            // system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (program == "mono")
            {
                // Preloaded only into the helper, not into the python scripts.
                info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Root, "build/libserialshim.so");
            }
            return new Part(Process.Start(info));
        }

        /// <summary>
        /// A port that is free now.
        /// </summary>
        private static int FreePort()
        {
            while (true)
            {
                // Tries random loopback ports from 20000 to 31999 until one binds.
                TcpListener listener = new TcpListener(IPAddress.Loopback, random.Next(20000, 32000));
                try
                {
                    listener.Start();
                    listener.Stop();
                    return ((IPEndPoint)listener.LocalEndpoint).Port;
                }
                catch (SocketException)
                {
                }
            }
        }

        public void Dispose()
        {
            // Stops the helper first, then the device, then the server; parts that were never
            // started are skipped.
            foreach (Part part in new[] { Helper, Device, Server }.Where(p => p != null))
            {
                part.Stop();
            }
            // Runs only after every started process has been killed and waited for.
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// A started process and the lines it has printed.
    /// </summary>
    class Part
    {
        public readonly Process Process;
        private readonly List<string> lines = new List<string>();

        public Part(Process process)
        {
            Process = process;
            // Both streams feed one list, so WaitFor matches a line from either.
            process.OutputDataReceived += Add;
            process.ErrorDataReceived += Add;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        private void Add(object sender, DataReceivedEventArgs e)
        {
            lock (lines)
            {
                // Null data marks the end of a stream and is not stored.
                if (e.Data != null)
                {
                    lines.Add(e.Data);
                    Monitor.PulseAll(lines);
                }
            }
        }

        public List<string> Lines
        {
            // Returns a copy, so callers can query it while new lines keep arriving.
            get { lock (lines) { return new List<string>(lines); } }
        }

        public void Type(string line)
        {
            Process.StandardInput.WriteLine(line);
            Process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits for count lines that start with text and fails the test when they don't come in time.
        /// </summary>
        public void WaitFor(string text, int seconds = 20, int count = 1)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            lock (lines)
            {
                // Monitor.Wait gives up the lock for at most 200 ms, which lets Add store lines
                // and pulse. text is a prefix, so longer lines also match.
                while (lines.Count(line => line.StartsWith(text)) < count && DateTime.Now < end)
                {
                    Monitor.Wait(lines, 200);
                }
                // The count is checked again after the deadline, and the message lists every line
                // printed so far.
                Assert.True(lines.Count(line => line.StartsWith(text)) >= count, "no line '" + text + "' in:\n" + string.Join("\n", lines));
            }
        }

        public void WaitForExit(int seconds = 20)
        {
            Assert.True(Process.WaitForExit(seconds * 1000), "still running; printed:\n" + string.Join("\n", Lines));
        }

        public void Stop()
        {
            // Processes that ended on their own are left alone; the others are killed and awaited.
            if (!Process.HasExited)
            {
                Process.Kill();
                Process.WaitForExit();
            }
        }
    }
}
