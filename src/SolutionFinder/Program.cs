/*
 * Runs as a command-line job that gathers the devices registered for this machine and for the
 * interactive user, asks a diagnostics service for solutions for each one, and writes the results
 * as encrypted JSON files. Main parses the arguments, coordinates with other running copies
 * through CancelHelper, then calls GetMessages, which merges GetProductList (machine-wide
 * registry) with GetRemoteProductList (per-user registry) before querying. The cancel flag is
 * checked before querying, handed to the checker, and checked again before saving and at exit,
 * where a cancelled run exits with code -1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using IXVEVO.SSF.Controllers.IdfClient;
using IXVEVO.SSF.Common;
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Web;
using HPUpdate;

namespace SolutionFinder
{
    /// <summary>
    /// Defines the <see cref="Program" />
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// The Main function
        /// </summary>
        /// <param name="args">The <see cref="string[]"/></param>
        private static void Main(string[] args)
        {
            string serialNumber = string.Empty;
            string mode = string.Empty;
            string lc = string.Empty;
            string cc = string.Empty;
            string client = string.Empty;
            string exemptSN = string.Empty;
            string optin = string.Empty;

            int argsLen = args.Count();

            // A lone "cancel" argument, in any case, marks this run cancelled in memory only; the
            // run still reaches CheckProcess below, which drops a marker file for every other
            // copy, so it serves to stop them and then exits with -1.
            if (argsLen == 1 && string.Compare(args[0], "cancel", true) == 0)
            {
                CancelHelper.IsCancelled = true;
            }

            if (!CancelHelper.IsCancelled)
            {
                // Positional arguments are serial number, mode, locale, opt-in, client and exempt
                // serial; opt-in, client and exempt serial are read only when a locale is given.
                if (argsLen > 0)
                {
                    serialNumber = args[0];
                }
                if (argsLen > 1)
                {
                    mode = args[1];
                }
                if (argsLen > 2)
                {
                    // The locale splits at fixed positions: "en-US" gives lc "en" and cc "us";
                    // "en" or "en-" gives an empty cc, and a one-letter value becomes lc as it is.
                    lc = args[2].Substring(0, Math.Min(2, args[2].Length)).ToLower();
                    cc = args[2].Length > 3 ? args[2].Substring(3).ToLower() : string.Empty;
                    optin = argsLen > 3 ? args[3] : string.Empty;
                    client = argsLen > 4 ? args[4] : string.Empty;
                    if (argsLen > 5)
                    {
                        exemptSN = args[5];
                    }
                }
            }

            // CheckProcess signals every other copy to cancel; if one was found and this run is in
            // "w" mode, this run cancels itself too, while other modes carry on.
            if (!CancelHelper.CheckProcess())
            {
                if (string.Compare(mode, "w", true) == 0)
                {
                    CancelHelper.IsCancelled = true;
                }
            }

            if (!CancelHelper.IsCancelled)
            {
                GetMessages(serialNumber, mode, lc, cc, (string.Compare(optin, "true", true) == 0), client, exemptSN);
            }

            if (CancelHelper.IsCancelled)
            {
                // Setting the flag back to false deletes this process's marker file before the
                // exit with code -1.
                CancelHelper.IsCancelled = false;
                Environment.Exit(-1);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("====================SolutionFinder end.==================.");
            }
        }

        /// <summary>
        /// The GetMessages
        /// </summary>
        /// <param name="serialNumber">The <see cref="string"/></param>
        private static void GetMessages(string serialNumber, string mode, string lc, string cc, bool optin, string client, string exemptSN)
        {
            // Local devices come first, so when a serial number appears in both lists the local
            // entry is kept; a remote entry is added only if no serial number already in the list
            // matches it.
            List<DeviceInfo> deviceList = new List<DeviceInfo>();
            List<DeviceInfo> localProdList = GetProductList(lc, cc, client);
            if (localProdList != null)
            {
                deviceList.AddRange(localProdList);
            }

            List<DeviceInfo> remoteProdList = GetRemoteProductList(lc, cc, client);
            if (remoteProdList != null && remoteProdList.Count > 0)
            {
                foreach (var remoteProd in remoteProdList)
                {
                    // avoid duplicate device 
                    if (!deviceList.Exists(o => o.SerialNumber == remoteProd.SerialNumber))
                    {
                        deviceList.Add(remoteProd);
                    }
                }
            }

            // Opting in adds two more services to the request; otherwise only SFS is asked for.
            IdfClientParams param = new IdfClientParams();
            if (optin)
            {
                param.Services = new string[] { "SFS", "OCV", "CQS" };
            }
            else
            {
                param.Services = new string[] { "SFS" };
            }

            bool isLedm = string.Compare(mode, "ledm", true) == 0;
            // The server address comes from the IDF_SERVER_URL environment variable with a
            // built-in fallback; the delegate reads IsCancelled afresh each time it is invoked,
            // which re-checks the marker file until it is found.
            IdfChecker checker = new IdfChecker(Environment.GetEnvironmentVariable("IDF_SERVER_URL") ?? "https://diagnostics.example/ediags", false, null, isLedm, () => CancelHelper.IsCancelled);
            List<IDFSaveResult> ResultForSave = new List<IDFSaveResult>();
            foreach (DeviceInfo dIt in deviceList)
            {
                // An empty serial number selects every device, otherwise only the matching one; a
                // non-empty exemptSN then drops the device with that serial number.
                if (string.IsNullOrEmpty(serialNumber) || dIt.SerialNumber == serialNumber)
                {
                    if (string.IsNullOrEmpty(exemptSN) || dIt.SerialNumber != exemptSN)
                    {
                        // The same param object is reused with only ProductInstances replaced, so
                        // each device is queried on its own with the same services.
                        param.ProductInstances = new ProductInstance[] { dIt.ProdInstance };
                        List<IdfCheckedResult> results = checker.FindSolutions(param);
                        if (results != null)
                        {
                            foreach (IdfCheckedResult item in results)
                            {
                                IDFSaveResult SaveResult = new IDFSaveResult();
                                SaveResult.SerialNumber = dIt.SerialNumber;


                                string IsOnlineStr = Regex.Match(item.ProductInstance.ToLower(), "(^|&)isonline=(.*?)(?=$|&)").Value;
                                SaveResult.IsOnline = false;
                                if (string.Compare(IsOnlineStr, "&isonline=online", true) == 0)
                                {
                                    SaveResult.IsOnline = true;
                                }

                                // Each checked result is saved even with no solutions, so its
                                // online flag is still recorded; solutions typed NoProductFound or
                                // with an empty title are dropped.
                                SaveResult.Solutions = new List<IDFSolution>();
                                if (item.SfsResult != null)
                                {
                                    foreach (SfsResult sfsItem in item.SfsResult)
                                    {
                                        IDFSolution idfSol = new IDFSolution();
                                        idfSol.Id = sfsItem.Id;
                                        idfSol.LC = sfsItem.LC;
                                        idfSol.Severity = sfsItem.Signature.Severity;
                                        idfSol.SolutionType = sfsItem.SolutionType;
                                        idfSol.Title = HttpUtility.HtmlEncode(sfsItem.Title);
                                        idfSol.Uri = sfsItem.Uri;
                                        idfSol.UriType = sfsItem.UriType;
                                        if (!string.Equals(idfSol.SolutionType, "NoProductFound", StringComparison.CurrentCultureIgnoreCase)
                                            && !string.IsNullOrEmpty(idfSol.Title))
                                        {
                                            SaveResult.Solutions.Add(idfSol);
                                        }
                                    }
                                }
                                ResultForSave.Add(SaveResult);
                            }
                        }
                    }
                }
            }

            // The solution file is written only for non-LEDM runs that were not cancelled; the
            // status file below is written in every case, from the same list.
            if (!isLedm && !CancelHelper.IsCancelled)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Save IDF result.");
                }

                try
                {
                    // save in IDFResult.json
                    string filePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\IXVEVO\\IXVEVO Support Framework\\Devices\\IDFResult.json";
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    string Json = ser.Serialize(ResultForSave);
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(Json);
                    }

                    // Encrypt returns an empty string if encryption fails, and any exception here,
                    // such as a missing target folder, is swallowed, so a failed save is silent.
                    string encryptedStr = HPUpdate.DataProtectUtil.Encrypt(Json);

                    File.WriteAllText(filePath, encryptedStr);
                }
                catch
                {

                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Save online status.");
            }
            // Runs even for cancelled or LEDM runs and holds the same serialized list as the
            // solution file; failures are ignored as above.
            try
            {
                // save in Status.json
                string filePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\IXVEVO\\IXVEVO Support Framework\\Devices\\Status.json";
                JavaScriptSerializer ser = new JavaScriptSerializer();
                string Json = ser.Serialize(ResultForSave);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(Json);
                }

                string encryptedStr = HPUpdate.DataProtectUtil.Encrypt(Json);

                File.WriteAllText(filePath, encryptedStr);

            }
            catch
            {

            }
        }

        /// <summary>
        /// The GetProductList
        /// </summary>
        /// <returns>The <see cref="List{DeviceInfo}"/></returns>
        private static List<DeviceInfo> GetProductList(string lc, string cc, string client)
        {
            // Get Local Admin Product List
            RegistryKey rk;

            // Machine-wide device list, reached through Wow6432Node on 64-bit systems; each subkey
            // name is used as the device serial number. Returns null rather than an empty list
            // when the key is missing or has no subkeys.
            rk = Registry.LocalMachine.OpenSubKey("Software\\" + Set64BitPath() + "IXVEVO\\HPActiveSupport\\Devices\\");
            if (rk == null)
            {
                return null;
            }

            string[] devicesList = rk.GetSubKeyNames();
            if (devicesList == null || devicesList.Length == 0)
            {
                return null;
            }
            // If the per-user devices key has any subkeys, visibility is decided by the
            // per-profile values NickProfile and IsRemovedProfile instead of the machine-wide
            // NickName and IsRemoved.
            bool IsDeviceExistInCU = false;
            if (CurrentUserRegistryDevicesKey != null)
            {
                string[] cuDevicesList = CurrentUserRegistryDevicesKey.GetSubKeyNames();
                if (cuDevicesList != null && cuDevicesList.Length > 0)
                {
                    IsDeviceExistInCU = true;
                }
            }
            List<DeviceInfo> listDevice = new List<DeviceInfo>();

            foreach (var item in devicesList)
            {
                RegistryKey rkSub = rk.OpenSubKey(item);
                string ip = (string)rkSub.GetValue("Location", "");
                // The instance address is built from Location, so devices without it are skipped.
                if (string.IsNullOrEmpty(ip))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(item + " has no IP, ignore it.");
                    }
                    continue;
                }

                string productLineCode = (string)rkSub.GetValue("ProductLineCode", "");
                string productName = (string)rkSub.GetValue("ProductName", "");
                string productNumber = (string)rkSub.GetValue("ProductNumber", "");
                string deviceType = (string)rkSub.GetValue("DeviceType", "");
                string nickName = (string)rkSub.GetValue("NickName", "");
                string isRemoved = (string)rkSub.GetValue("IsRemoved", "false");

                string ProfileNickName = (string)rkSub.GetValue("NickProfile", "");
                string IsProfileRemoved = (string)rkSub.GetValue("IsRemovedProfile", "false");

                // Everything from the first '#' on is cut: "ABC123#XYZ" becomes "ABC123"; a '#' at
                // index 0 leaves the value unchanged.
                if (!string.IsNullOrEmpty(productNumber))
                {
                    int pos = productNumber.IndexOf("#");
                    if (pos > 0)
                    {
                        productNumber = productNumber.Substring(0, pos);
                    }
                }

                // product instance definition
                string instance = "http://";
                if (string.Compare(deviceType, "usb", true) == 0)
                {
                    instance = "usb://";
                }
                ProductInstance prodInstance = new ProductInstance(string.Format("{0}?productline={1}&productnumber={2}&productname={3}&lc={4}&cc={5}&client={6}&serialnumber={7}"
                    , instance + ip, productLineCode, productNumber, productName, lc, cc, client, item).ToLowerInvariant());
                // A device is listed only when the chosen nickname is non-empty and the chosen
                // removed flag is not "true"; a missing removed value defaults to "false" and so
                // keeps the device.
                if ((!IsDeviceExistInCU && !string.IsNullOrEmpty(nickName) && string.Compare(isRemoved, "true", true) != 0)
                    || (IsDeviceExistInCU && !string.IsNullOrEmpty(ProfileNickName) && string.Compare(IsProfileRemoved, "true", true) != 0))
                {
                    listDevice.Add(new DeviceInfo() { SerialNumber = item, ProdInstance = prodInstance });
                }
            }

            return listDevice;
        }

        /// <summary>
        /// The GetRemoteProductList
        /// </summary>
        /// <returns>The <see cref="List{DeviceInfo}"/></returns>
        private static List<DeviceInfo> GetRemoteProductList(string lc, string cc, string client)
        {
            // Get Remote Product List
            RegistryKey rk = CurrentUserRegistryDevicesKey;
            // Per-user device list, returning null when the key is missing or empty; unlike the
            // local list no nickname or removed filter applies, so every subkey with a Location is
            // returned.
            if (rk == null)
            {
                return null;
            }

            string[] devicesList = rk.GetSubKeyNames();
            if (devicesList == null || devicesList.Length == 0)
            {
                return null;
            }
            List<DeviceInfo> listDevice = new List<DeviceInfo>();
            foreach (var item in devicesList)
            {
                RegistryKey rkSub = rk.OpenSubKey(item);
                string ip = (string)rkSub.GetValue("Location", "");
                if (string.IsNullOrEmpty(ip))
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(item + " has no IP, ignore it.");
                    }
                    continue;
                }

                string productLineCode = (string)rkSub.GetValue("ProductLineCode", "");
                string productName = (string)rkSub.GetValue("ProductName", "");
                string productNumber = (string)rkSub.GetValue("ProductNumber", "");
                string deviceType = (string)rkSub.GetValue("DeviceType", "");

                if (!string.IsNullOrEmpty(productNumber))
                {
                    int pos = productNumber.IndexOf("#");
                    if (pos > 0)
                    {
                        productNumber = productNumber.Substring(0, pos);
                    }
                }

                // product instance definition
                string instance = "http://";
                if (deviceType.ToLower().Contains("usb"))
                {
                    instance = "usb://";
                }
                ProductInstance prodInstance = new ProductInstance(string.Format("{0}?productline={1}&productnumber={2}&productname={3}&lc={4}&cc={5}&client={6}&serialnumber={7}"
                    , instance + ip, productLineCode, productNumber, productName, lc, cc, client, item).ToLowerInvariant());
                listDevice.Add(new DeviceInfo() { SerialNumber = item, ProdInstance = prodInstance });

            }
            return listDevice;
        }

        /// <summary>
        /// Holds the resolved per-user key; a null result is not stored, so the lookup repeats on
        /// later calls until a key is found.
        /// </summary>
        private static RegistryKey _currentDevicesKey;

        private static RegistryKey CurrentUserRegistryDevicesKey
        {
            get
            {
                if (_currentDevicesKey != null)
                {
                    return _currentDevicesKey;
                }
                RegistryKey currentUserRegistryDevicesKey = null;
                // Looks for a WWAHost process, then a backgroundTaskHost process, and opens the
                // devices key under HKEY_USERS for the SID obtained from the first one found, so
                // the hive read may belong to an account other than the one running this program.
                Process[] processlist = Process.GetProcessesByName("WWAHost");
                if (0 == processlist.Length)
                {
                    processlist = Process.GetProcessesByName("backgroundTaskHost");
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]After get processes.");
                }
                if (0 != processlist.Length)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]HPSA process exist.");
                    }
                    string SID = IXVEVO.SSF.Common.ProcessAPI.GetSidFromPid(processlist[0].Id);
                    if (!string.IsNullOrEmpty(SID))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Info]HPSA process dis=" + SID);
                        }
                        currentUserRegistryDevicesKey = Registry.Users.OpenSubKey(SID + "\\Software\\IXVEVO\\HPSF\\Devices");
                    }
                }
                // Falls back to this process's own current-user hive when no such process, SID or
                // key was found.
                if (currentUserRegistryDevicesKey == null)
                {
                    currentUserRegistryDevicesKey = Registry.CurrentUser.OpenSubKey("Software\\IXVEVO\\HPSF\\Devices");
                }
                _currentDevicesKey = currentUserRegistryDevicesKey;
                return currentUserRegistryDevicesKey;
            }
        }

        /// <summary>
        /// The Set64BitPath
        /// </summary>
        /// <returns>The <see cref="string"/></returns>
        public static string Set64BitPath()
        {
            // Supplies the registry path segment that GetProductList inserts after "Software\".
            if (!Is64BitSystem)
            {
                return string.Empty;
            }
            return @"Wow6432Node\";
        }

        /// <summary>
        /// Gets a value indicating whether Is64BitSystem
        /// </summary>
        public static bool Is64BitSystem
        {
            // A 64-bit system is inferred from notepad.exe in SysWOW64 on the system drive: with
            // SystemDirectory C:\Windows\system32 it checks C:\Windows\syswow64\notepad.exe.
            get { return !string.IsNullOrEmpty(Environment.SystemDirectory) && File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\syswow64\notepad.exe"); }
        }
    }
}
