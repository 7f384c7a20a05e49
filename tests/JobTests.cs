/*
 * Drives the helper end to end. Each test builds a Run and starts the scripted server, the helper
 * under mono and sometimes the device script, then types commands into their inputs and waits for
 * lines on their outputs. StartAll gives most tests a helper that is already connected. The update
 * and firmware tests compare what the device printed, or what landed in the run folder, against
 * files under stubs/sample.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SWAMIHelper2.Tests
{
    /// <summary>
    /// Each job from the helper's start, with the server and device stand-ins.
    /// </summary>
    public class JobTests
    {
        private static readonly string Sample = Path.Combine(Run.Root, "stubs/sample/");

        [Fact]
        public void StartSendsUidOnceTheServerListens()
        {
            using (Run run = new Run())
            {
                // The helper starts first and runs for three seconds with nothing listening on
                // Port, so the expected frame can only come from a server that starts later.
                run.StartHelper(1234);
                Thread.Sleep(3000);
                run.StartServer().WaitFor("aa73043012340055");
                // A server that closes the connection is connected to again once it listens.
                run.Server.Stop();
                // The old server is stopped first because the new one binds the same Port.
                // StartServer replaces run.Server, so Dispose sees only the second server.
                run.StartServer().WaitFor("aa73043012340055");
            }
        }

        [Fact]
        public void NoArgumentEndsAtOnce()
        {
            // Runs outside a Run, so no working folder, redirection or environment variables are
            // set.
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(Run.Root, "build/SWAMIHelper2.exe"));
            info.UseShellExecute = false;
            using (Process helper = Process.Start(info))
            {
                Assert.True(helper.WaitForExit(10000));
            }
        }

        [Fact]
        public void SendMapIsAnswered()
        {
            using (Run run = StartAll(false))
            {
                run.Server.Type("sendMap");
                run.Server.WaitFor("AA730433000055");
            }
        }

        [Fact]
        public void LogoutEndsTheHelper()
        {
            using (Run run = StartAll(false))
            {
                run.Server.Type("logout");
                run.Server.WaitFor("aa7304090055");
                run.Helper.WaitForExit();
            }
        }

        [Fact]
        public void DeviceAtStartIsConnected()
        {
            using (Run run = StartAll(true))
            {
                run.Device.WaitFor("connect: COM3");
            }
        }

        [Fact]
        public void PlugConnectsAndUnplugEndsTheHelper()
        {
            using (Run run = StartAll(false))
            {
                // The device starts after StartAll has the helper connected. The notifier
                // announces only devices that appear after it opens, so this goes through the
                // arrival path.
                run.StartDevice().WaitFor("connect: COM3");
                run.Server.WaitFor("aa7304100055");
                run.Device.Type("unplug");
                run.Server.WaitFor("aa7304090055");
                run.Helper.WaitForExit();
            }
        }

        [Fact]
        public void ServerAndDeviceTalkThroughTheHelper()
        {
            using (Run run = StartAll(true))
            {
                // The frame is typed with spaces. The device must report its function and data,
                // and the server must print the frame without spaces.
                run.Server.Type("aa 73 04 09 00 04 55");
                run.Device.WaitFor("function 09: 00");
                run.Server.WaitFor("aa730409000455");
                run.Device.Type("$GPGGA,123519,4807.038,N,01131.000,E");
                run.Server.WaitFor("$GPGGA,123519,4807.038,N,01131.000,E");
            }
        }

        [Fact]
        public void UpdateSendsCoursesWaypointsAndTable()
        {
            using (Run run = StartAll(true))
            {
                run.Server.Type("update sample");
                run.Server.WaitFor("AA7304521000055", 120);
                // Everything the device printed after its connect line must equal the expected
                // list exactly, so extra or reordered lines fail.
                List<string> decoded = run.Device.Lines.SkipWhile(line => line != "connect: COM3").Skip(1).ToList();
                Assert.Equal(ExpectedUpdate(), decoded);
                AssertRisesTo100(run.Server.Lines, "AA730452", 1);
                // A second update in the same session sends the same again, and no more.
                run.Server.Type("update sample");
                run.Device.WaitFor("table update trigger", 120, 2);
                // The lines after the first trigger belong to the second update alone. Matching
                // ExpectedUpdate exactly shows that nothing is skipped or repeated.
                decoded = run.Device.Lines.SkipWhile(line => line != "table update trigger").Skip(1).ToList();
                Assert.Equal(ExpectedUpdate(), decoded);
            }
        }

        [Fact]
        public void FirmwareGoesToTheBootLoader()
        {
            using (Run run = StartAll(true))
            {
                run.Server.Type("firmware sample");
                run.Device.WaitFor("enter boot loader");
                run.Server.WaitFor("AA7304511000055", 60);
                run.Server.WaitFor("aa7304090055");
                run.Helper.WaitForExit();
                // The run folder is every process's working directory; the received file must
                // match the sample byte for byte.
                Assert.Equal(File.ReadAllBytes(Sample + "sample.S19"), File.ReadAllBytes(Path.Combine(run.Folder, "firmware-received.S19")));
                // Firmware progress may start at any value, unlike the update, whose first report
                // must be 1.
                AssertRisesTo100(run.Server.Lines, "AA730451", null);
            }
        }

        /// <summary>
        /// Server and helper, and the device first where asked; the helper has connected.
        /// </summary>
        private static Run StartAll(bool device)
        {
            Run run = new Run();
            try
            {
                run.StartServer();
                if (device)
                {
                    // The device's plugged in line is awaited so the device exists before the
                    // helper starts.
                    run.StartDevice().WaitFor("plugged in");
                }
                run.StartHelper(7);
                // The first server frame differs with and without a device.
                run.Server.WaitFor(device ? "aa7304100055" : "aa73043070055");
                return run;
            }
            catch
            {
                // A failed start still kills the started processes and deletes the folder before
                // the exception goes on.
                run.Dispose();
                throw;
            }
        }

        private static void AssertRisesTo100(List<string> lines, string prefix, int? first)
        {
            // Strips the 8-character prefix and the last 4 characters: AA7304521000055 gives
            // Substring(8, 3), which is 100.
            List<int> percents = lines.Where(line => line.StartsWith(prefix))
                .Select(line => int.Parse(line.Substring(8, line.Length - 12))).ToList();
            Assert.True(first == null || percents[0] == first, string.Join(",", percents));
            Assert.Equal(100, percents.Last());
            // Sorting and removing duplicates gives back the original only if each percent is
            // higher than the one before, so 1,50,50,100 fails.
            Assert.Equal(percents.OrderBy(p => p).Distinct(), percents);
        }

        /// <summary>
        /// What the device decodes of the sample, in the order of the update.
        /// </summary>
        private static List<string> ExpectedUpdate()
        {
            List<string> expected = new List<string>();
            List<List<string[]>> courses = Rows("sample.txt").GroupBy(f => f[0]).Select(g => g.ToList()).ToList();
            for (int c = 0; c < courses.Count; c++)
            {
                expected.Add("course header: index " + c + ", key " + courses[c][0][0] + ", name " + courses[c][0][1]);
                for (int h = 0; h < 18; h++)
                {
                    // Only the first 18 rows of a course count. Missing holes are expected as par
                    // 0 and six values of 200, printed as 200.000000.
                    string[] f = h < courses[c].Count ? courses[c][h] : ",,0,200,200,200,200,200,200".Split(',');
                    expected.Add("course " + c + " hole " + (h + 1) + ": par " + f[2] + ", " + string.Join(" ", f.Skip(3).Select(Float)));
                }
                expected.Add("course commit: index " + c);
            }
            expected.Add("course update trigger");
            expected.Add("clean data");
            int w = 0;
            foreach (string[] f in Rows("waypoints.txt"))
            {
                // A 21-field row starts a waypoint group and increments w. For each such row after
                // the first, the previous group is committed with index w - 2, so the second
                // header commits index 0. The last group is committed after the loop as w - 1.
                if (f.Length == 21 && w++ > 0)
                {
                    expected.Add("waypoint commit: index " + (w - 2));
                }
                expected.Add(f.Length == 21
                    ? "waypoint header: counts " + string.Join(" ", f.Skip(1).Take(18)) + ", " + Float(f[19]) + " " + Float(f[20])
                    : "waypoint: " + string.Join(" ", f));
            }
            expected.Add("waypoint commit: index " + (w - 1));
            expected.Add("waypoint update trigger");
            expected.AddRange(Rows("waypointsTable.txt").Select(f => "table code: " + f[1]));
            expected.Add("table update trigger");
            return expected;
        }

        private static IEnumerable<string[]> Rows(string file)
        {
            return File.ReadAllLines(Sample + file).Where(line => line != "").Select(line => line.Split(','));
        }

        private static string Float(string value)
        {
            // The value is parsed as a float, then printed with six decimals, so 1.5 becomes
            // 1.500000.
            return ((double)float.Parse(value, CultureInfo.InvariantCulture)).ToString("F6", CultureInfo.InvariantCulture);
        }
    }
}
