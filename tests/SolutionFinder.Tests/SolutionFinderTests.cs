using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using HPUpdate;
using Xunit;

namespace SolutionFinder.Tests
{
    public class SolutionFinderTests : IClassFixture<StandIn>
    {
        private readonly Harness _h;
        private readonly string _online;
        private readonly string _offline = "127.0.0.1:" + Harness.FreePort();

        public SolutionFinderTests(StandIn standIn)
        {
            _h = new Harness(standIn.Url);
            _online = "127.0.0.1:" + standIn.Port;
        }

        private static Dictionary<string, IDFSaveResult> Saved(string file)
        {
            return Harness.Read(file).ToDictionary(r => r.SerialNumber);
        }

        private static string[] Ids(IDFSaveResult result)
        {
            return result.Solutions.Select(s => s.Id).ToArray();
        }

        [Fact]
        public void FindSolutions_SavesEachDevicesSolutionsAndOnlineState()
        {
            _h.Device(true, "cn1online", "Location", _online, "ProductNumber", "A7F64A#ABA", "NickName", "Office");
            _h.Device(true, "cn2offline", "Location", _offline, "ProductNumber", "B3G84A", "NickName", "Home");
            _h.Device(true, "cn3unknown", "Location", _online, "ProductNumber", "ZZ999A", "NickName", "Lab");
            // a device that answers each request with an error status is online too
            string error = "127.0.0.1:" + Harness.FreePort();
            // Its only prefix is /none/, so requests for / or for the LEDM status page get an
            // error status from HttpListener. IdfChecker.IsOnline counts a WebException that
            // carries a response as online.
            HttpListener errorDevice = new HttpListener();
            errorDevice.Prefixes.Add("http://" + error + "/none/");
            errorDevice.Start();
            _h.Device(true, "cn4error", "Location", error, "ProductNumber", "A7F64A", "NickName", "Hall");

            // Arguments are positional; the empty strings hold the places of the serial filter and
            // the mode, which other tests fill.
            Assert.Equal(0, _h.Run("", "", "en-us", "true", "hpsa"));

            var saved = Saved(Harness.ResultFile);
            Assert.Equal(4, saved.Count);
            Assert.True(saved["cn4error"].IsOnline);
            Assert.True(saved["cn1online"].IsOnline);
            Assert.Equal(new[] { "sfs-1001", "sfs-1002", "cqs-2001" }, Ids(saved["cn1online"]));
            IDFSolution first = saved["cn1online"].Solutions[0];
            Assert.Equal(new[] { "High", "en", "Firmware", "Update the printer firmware", "https://support.example/firmware/a7f64a", "Web" },
                new[] { first.Severity, first.LC, first.SolutionType, first.Title, first.Uri, first.UriType });
            Assert.False(saved["cn2offline"].IsOnline);
            Assert.Equal("Security bulletin for &lt;B3G84A&gt;", saved["cn2offline"].Solutions.Single().Title);
            Assert.True(saved["cn3unknown"].IsOnline);
            Assert.Empty(saved["cn3unknown"].Solutions);
            // The files are compared after decryption because Encrypt gives different text for the
            // same input, as DataProtectUtilTests checks.
            Assert.Equal(DataProtectUtil.Decrypt(File.ReadAllText(Harness.ResultFile)), DataProtectUtil.Decrypt(File.ReadAllText(Harness.StatusFile)));
            errorDevice.Close();

            // without optin and client, and with an empty locale, it asks for SFS alone
            Assert.Equal(0, _h.Run("cn1online", "", ""));
            Assert.Equal(new[] { "sfs-1001", "sfs-1002" }, Ids(Saved(Harness.ResultFile)["cn1online"]));
        }

        [Fact]
        public void LedmMode_SavesStatusOnly()
        {
            _h.Device(true, "cn1", "Location", _online, "ProductNumber", "A7F64A", "NickName", "Office");

            Assert.Equal(0, _h.Run("", "ledm", "en-us", "true", "hpsa"));

            Assert.False(File.Exists(Harness.ResultFile));
            Assert.True(Saved(Harness.StatusFile)["cn1"].IsOnline);
        }

        [Fact]
        public void Filters_SerialPicksOneDeviceAndExemptLeavesOneOut()
        {
            foreach (string serial in new[] { "cna", "cnb", "cnc" })
            {
                _h.Device(true, serial, "Location", _online, "ProductNumber", "A7F64A", "NickName", serial);
            }

            // With optin false, only the SFS ids come back, the same as in the run with optin
            // omitted.
            Assert.Equal(0, _h.Run("cnb", "", "en-us", "false", "hpsa"));
            var picked = Saved(Harness.ResultFile);
            Assert.Equal(new[] { "cnb" }, picked.Keys);
            Assert.Equal(new[] { "sfs-1001", "sfs-1002" }, Ids(picked["cnb"]));

            Assert.Equal(0, _h.Run("", "", "en-us", "false", "hpsa", "cnb"));
            Assert.Equal(new[] { "cna", "cnc" }, Saved(Harness.ResultFile).Keys.OrderBy(k => k));
        }

        [Fact]
        public void DeviceRules_MachineDevicesNeedLocationNickNameAndNotRemoved()
        {
            _h.Device(true, "cna", "Location", _online, "ProductNumber", "A7F64A", "NickName", "Office");
            _h.Device(true, "cnb", "Location", _online, "ProductNumber", "A7F64A");
            _h.Device(true, "cnc", "Location", _online, "ProductNumber", "A7F64A", "NickName", "Gone", "IsRemoved", "true");
            _h.Device(true, "cnd", "ProductNumber", "A7F64A", "NickName", "Nowhere");

            // cnb has no NickName, cnc is marked IsRemoved and cnd has no Location, so only cna is
            // kept.
            Assert.Equal(0, _h.Run("", "", "en-us", "false", "hpsa"));

            Assert.Equal(new[] { "cna" }, Saved(Harness.ResultFile).Keys);
        }

        [Fact]
        public void DeviceRules_WithRemoteDevicesMachineDevicesNeedAProfileNickName()
        {
            _h.Device(true, "cna", "Location", _online, "ProductNumber", "A7F64A", "NickProfile", "Office");
            _h.Device(true, "cnb", "Location", _online, "ProductNumber", "A7F64A", "NickName", "Old");
            _h.Device(true, "cnc", "Location", _online, "ProductNumber", "A7F64A", "NickProfile", "Gone", "IsRemovedProfile", "true");
            _h.Device(false, "cna", "Location", _offline, "ProductNumber", "A7F64A");
            _h.Device(false, "cnr", "Location", _offline, "ProductNumber", "B3G84A", "DeviceType", "USB001");

            // With user devices present, machine devices are judged by NickProfile and
            // IsRemovedProfile. So cnb, with only NickName, and cnc, marked removed, drop out.
            Assert.Equal(0, _h.Run("", "", "en-us", "false", "hpsa"));

            var saved = Saved(Harness.ResultFile);
            Assert.Equal(new[] { "cna", "cnr" }, saved.Keys.OrderBy(k => k));
            // cna exists under both hives. It is online only through the machine entry's Location,
            // so the saved record follows that entry.
            Assert.True(saved["cna"].IsOnline);
            Assert.Equal(new[] { "sfs-3001" }, Ids(saved["cnr"]));
        }

        [Fact]
        public void UnreachableService_KeepsOnlineStateWithoutSolutions()
        {
            _h.IdfUrl = "http://127.0.0.1:" + Harness.FreePort() + "/ediags";
            _h.Device(true, "cn1", "Location", _online, "ProductNumber", "A7F64A", "NickName", "Office");

            Assert.Equal(0, _h.Run("", "", "en-us", "true", "hpsa"));

            IDFSaveResult saved = Saved(Harness.ResultFile)["cn1"];
            Assert.True(saved.IsOnline);
            // Nothing listens at the service URL, so the request fails and SfsResult stays null.
            // The saved record has no solutions but keeps the probe result.
            Assert.Empty(saved.Solutions);
        }

        [Fact]
        public void DebugSetting_WritesTheRunsMessagesToALogFile()
        {
            // IsDebug compares ignoring case, so True turns logging on. TMPDIR moves
            // Path.GetTempPath, and so the log file, into the root.
            _h.Variables["SSF_DEBUG"] = "True";
            _h.Variables["TMPDIR"] = _h.Root;
            _h.Device(true, "cn1", "Location", _online, "ProductNumber", "A7F64A", "NickName", "Office");

            Assert.Equal(0, _h.Run("", "", "en-us", "true", "hpsa"));

            string log = File.ReadAllText(Path.Combine(_h.Root, "SolutionFinder.log"));
            Assert.Contains("Save IDF result.", log);
            Assert.Contains("SolutionFinder end", log);
        }

        [Fact]
        public void Cancel_StopsARunningInstance()
        {
            // The listener accepts the connection but never answers. The device probe therefore
            // hangs until its 3000 ms timeout, holding the run in a known place.
            TcpListener held = new TcpListener(IPAddress.Loopback, 0);
            held.Start();
            string address = "127.0.0.1:" + ((IPEndPoint)held.LocalEndpoint).Port;
            _h.IdfUrl = "http://" + address + "/ediags";
            _h.Device(true, "cn1", "Location", address, "ProductNumber", "A7F64A", "NickName", "Office");
            // A copy of the mono runtime named SolutionFinder gives the running process that name.
            _h.Runtime = Path.Combine(_h.Root, "SolutionFinder");
            File.Copy("/usr/bin/mono-sgen", _h.Runtime);

            using (Process running = _h.Start("", "", "en-us", "true", "hpsa"))
            using (TcpClient device = held.AcceptTcpClient())
            {
                _h.Run("cancel");

                // IdfChecker asks _isCancelled before each device and before each service request,
                // so the next check after the 3000 ms probe comes well inside 20 seconds.
                Assert.True(running.WaitForExit(20000), "the cancelled run did not stop at its next check");
                Assert.Equal(255, running.ExitCode);
                Assert.False(File.Exists(Harness.ResultFile));
                Assert.False(File.Exists(Path.Combine(_h.Root, running.Id.ToString())));
            }
            held.Stop();
        }
    }

    public class DataProtectUtilTests
    {
        [Fact]
        public void EncryptThenDecrypt_GivesTheOriginalBack()
        {
            string json = "[{\"SerialNumber\":\"cn1\",\"Title\":\"Druckkopf prüfen €\"}]";

            string encrypted = DataProtectUtil.Encrypt(json);

            Assert.NotEqual(json, encrypted);
            Assert.NotEqual(encrypted, DataProtectUtil.Encrypt(json));
            Assert.Equal(json, DataProtectUtil.Decrypt(encrypted));
            // Text that is not encrypted decrypts to an empty string rather than throwing.
            Assert.Equal(string.Empty, DataProtectUtil.Decrypt(json));
        }
    }
}
