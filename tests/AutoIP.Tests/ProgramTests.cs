/*
 * Tests run AutoIP against the JSON-backed System.Management classes: each test writes a
 * Win32_NetworkAdapterConfiguration.json into a fresh temp folder, points WMI_STUB_DIR at it, runs
 * the program in-process or as child processes, then reads the file back to check what was
 * rewritten.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

namespace AutoIP.Tests
{
    // Every test that points WMI_STUB_DIR at a folder stays in this class, so none run side by side.
    public class ProgramTests
    {
        private const string Ndis = "Remote NDIS based Internet Sharing Device";

        private static string AdapterFile(string dir) => Path.Combine(dir, "Win32_NetworkAdapterConfiguration.json");

        private static string WriteAdapters(string json)
        {
            // A new folder per call keeps each test's adapter file apart from every other test's
            // file.
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(AdapterFile(dir), json);
            return dir;
        }

        private static JsonArray ReadAdapters(string dir) => JsonNode.Parse(File.ReadAllText(AdapterFile(dir))).AsArray();

        [Fact]
        public void SetIPAddressFixesOnlyEnabledNdisAdaptersWhoseLastIPv4Differs()
        {
            // Only entries 0, 3 and 5 should change: entry 1 is not NDIS, entry 2 is disabled,
            // entry 4's last IPv4 already matches, and entry 5 has no IPv4 at all yet is still
            // expected to be rewritten.
            string adapters = $$"""
                [
                  { "Caption": "[1] {{Ndis}}", "IPEnabled": true, "IPAddress": ["192.168.42.23"] },
                  { "Caption": "[2] Intel(R) Ethernet", "IPEnabled": true, "IPAddress": ["10.0.0.5"], "IPSubnet": ["255.0.0.0"] },
                  { "Caption": "[3] {{Ndis}}", "IPEnabled": false, "IPAddress": ["192.168.42.23"] },
                  { "Caption": "[4] {{Ndis}}", "IPEnabled": true, "IPAddress": ["192.168.42.105", "192.168.42.7"] },
                  { "Caption": "[5] {{Ndis}}", "IPEnabled": true, "IPAddress": ["192.168.42.7", "192.168.42.105", "fe80::1"], "IPSubnet": ["255.255.0.0", "64"] },
                  { "Caption": "[6] {{Ndis}}", "IPEnabled": true, "IPAddress": ["fe80::2"] }
                ]
                """;
            string dir = WriteAdapters(adapters);
            Environment.SetEnvironmentVariable("WMI_STUB_DIR", dir);

            Program.SetIPAddress(new[] { "192.168.42.105" }, new[] { "255.255.255.0" });

            // Parsing the same text gives untouched entries field-for-field equality, including a
            // missing IPSubnet.
            JsonArray expected = JsonNode.Parse(adapters).AsArray();
            foreach (int i in new[] { 0, 3, 5 })
            {
                expected[i]["IPAddress"] = new JsonArray("192.168.42.105");
                expected[i]["IPSubnet"] = new JsonArray("255.255.255.0");
            }
            JsonArray actual = ReadAdapters(dir);
            Assert.True(JsonNode.DeepEquals(expected, actual), actual.ToJsonString());
        }

        [Fact]
        public void RunningCopyFixesDriftedAdapterAndASecondCopyKillsItself()
        {
            string dir = WriteAdapters($$"""[{ "Caption": "{{Ndis}}", "IPEnabled": true, "IPAddress": ["192.168.42.23"] }]""");
            Process first = Start(dir), second = null;
            try
            {
                // Polls the file for up to 15 seconds; SpinUntil returns false on timeout, so a
                // copy that never rewrites the address fails here.
                Assert.True(SpinWait.SpinUntil(() => (string)ReadAdapters(dir)[0]["IPAddress"][0] == "192.168.42.105", 15000));

                second = Start(dir);
                Assert.True(second.WaitForExit(15000));
                // The second copy must end itself with code 137 while the first keeps running.
                Assert.Equal(137, second.ExitCode);
                Assert.False(first.HasExited);
            }
            finally
            {
                // Runs even after a failed assertion, so no child process outlives the test;
                // second is null if it was never started.
                first.Kill();
                second?.Kill();
            }
        }

        private static Process Start(string dir)
        {
            // The child gets WMI_STUB_DIR through its own start info, leaving the test process's
            // environment unchanged.
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "AutoIP.dll"));
            info.Environment["WMI_STUB_DIR"] = dir;
            return Process.Start(info);
        }
    }
}
