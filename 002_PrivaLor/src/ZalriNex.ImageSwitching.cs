using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using PrivaLor.Utility;
using static PrivaLor.Utility.Util;
using static PrivaLor.Utility.Global;
using static PrivaLor.Utility.Cmd;
using static PrivaLor.Utility.Share;
using static PrivaLor.Utility.QMI;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Linq.Expressions;
using static PrivaLor.Utility.Util.PCIoT;
using System.Management;


namespace PrivaLor
{
    public partial class ZalriNex : ServiceBase
    {
        private void ImageSwitching()
        {
            Fw_slot_info fw_slot;
            fw_slot.slot = 0;
            fw_slot.status = string.Empty;
            fw_slot.lru = 0;
            fw_slot.version = string.Empty;
            fw_slot.actived = false;

            Version_in_file ver_in_file;
            Version_in_file newestOne;
            fw_count = 0;
            carrier_count = 0;
            oem_count = 0;

            string usbcomp = string.Empty;
            List<Version_in_file> newOnes = new List<Version_in_file>();

            canWriteFactoryModeLog = false;
            factoryModeLogException = ReturnCodeFlashFactoryMode.EXIT;
            currentVer = string.Empty;
            currentCarrier = string.Empty;
            currentCarrierInModule = string.Empty;
            currentCapriVerInModule = string.Empty;
            currentOemPriVerInModule = string.Empty;
            currentSkuInModule = string.Empty;
            preferredVer = string.Empty;
            modelNameInModule = string.Empty;
            efsInHost.Clear();
            setUsbcomp = false;
            efsChecked = false;
            efsLogFileName = string.Empty;
            fsnInModule = string.Empty;
            qcnVerInModule = string.Empty;
            snInModule = string.Empty;
            imeiInModule = string.Empty;
            dpv = string.Empty;
            matchedFound = ZalriNex.MatchedFound.No_Found;
            downloadFiles.Clear();

            // check factory mode log
            if (!File.Exists(FACTORY_MODE_LOG_PATH) && fwUpdate.CompareTo(FACTORY) == 0)
            {
                canWriteFactoryModeLog = true;
                factoryModeLog.Clear();
                factoryModeLog.Add("FAIL");
                factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Unknown");
                WriteLog(FACTORY_MODE_LOG_PATH, factoryModeLog, false);
            }

            factoryModeLog.Clear();
            factoryModeLog.Add(string.Empty);

            switchState = ZalriNex.SwitchState.Switching;

            KillProcess("fastboot");

#if DEBUG
            string filePath = Path.Combine(@"ZalriNex\adb_tool", "fastboot.exe");
#else
            string filePath = Path.Combine((AppDomain.CurrentDomain.BaseDirectory == null) ? "" : AppDomain.CurrentDomain.BaseDirectory,
                                           "adb_tool",
                                           "fastboot.exe");
#endif

            if (!File.Exists(filePath))
            {
                Console.WriteLine(filePath + " doesn't exist. Do nothing.");
                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] " + filePath + " doesn't exist. Do nothing.");
                switchState = ZalriNex.SwitchState.None;
                return;
            }


            // launch ZalriNexNotifier
            if (!FindProcess("ZalriNexNotifier"))
            {
                if (WinAPI_Interop.CreateProcess(new DirectoryInfo(SERVICEFOLDER).FullName + "\\ZalriNexNotifier.exe"))
                {
                    WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Launch ZalriNexNotifier in ImageSwitching() successfully.");
                }
                else
                {
                    WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Launch ZalriNexNotifier in ImageSwitching() failed.");
                    switchState = ZalriNex.SwitchState.None;
                    return;
                }
            }

            RemoveAllTempFile();
            GetModelName();
            LoadMccMncMap();
            ReadRegistryKey();
            GetCurrentSku();
            GetCurrentOem();
            GetCurrentSnImei();

            if (fwUpdate.CompareTo(FACTORY) == 0)
            {
                factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Check_SSID_SKU: " + hostSsid + ", " + currentSkuInModule);
            }
            else
            {
                canWriteFactoryModeLog = false;
                // clean factory mode log
                if (File.Exists(FACTORY_MODE_LOG_PATH))
                {
                    File.Delete(FACTORY_MODE_LOG_PATH);
                }
            }

            string skuValueFromTable;
            // direct return when can't get the value of sku from table
            if (!SsidSetting.SSID_OEM_DPV.TryGetValue(hostSsid, out skuValueFromTable))
            {
                Console.WriteLine("Cannot get the sku value from table. Do nothing.");
                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot get the sku value from table. Do nothing.");
                switchState = ZalriNex.SwitchState.None;
                return;
            }

            if (IsVersionPCIoT(currentVer) != IsSsidPCIoT(hostSsid))
            {
                Console.WriteLine("Version " + currentVer + " and SSID " + hostSsid + " are not of the same type (PCIoT vs. Non-PCIoT).");
                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Version " + currentVer + " and SSID " + hostSsid + " are not of the same type (PCIoT vs. Non-PCIoT).");
                switchState = ZalriNex.SwitchState.None;
                return;
            }

            Thread.Sleep(100);


            // check power cycle
            if (powerCycle > 0)
            {
                switchState = ZalriNex.SwitchState.None;

                Console.WriteLine(string.Format("Power cycle count are {0}, Don't do image switching.", powerCycle));
                WriteLog(string.Format("[{0}] Power cycle count are {1}, Don't do image switching.", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), powerCycle));
                Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                WriteLog("===================================== END =====================================" + Environment.NewLine);
                return;
            }

            // check ImageState registry value
            var imageState = GetRegistryKeyValue(Microsoft.Win32.RegistryHive.LocalMachine, imageStateKeyPath, "ImageState");
            if (imageState == null)
            {
                switchState = ZalriNex.SwitchState.None;
                Console.WriteLine("Cannot get \"ImageState\" registry key, Don't do image switching.");
                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot get \"ImageState\" registry key, Don't do image switching.");
                Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                WriteLog("===================================== END =====================================" + Environment.NewLine);
                return;
            }
            else if (((string)imageState).CompareTo("IMAGE_STATE_COMPLETE") != 0)
            {
                switchState = ZalriNex.SwitchState.None;
                Console.WriteLine("\"ImageState\" is not IMAGE_STATE_COMPLETE, Don't do image switching.");
                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] \"ImageState\" is not IMAGE_STATE_COMPLETE, Don't do image switching.");
                Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                WriteLog("===================================== END =====================================" + Environment.NewLine);
                return;
            }

            if (fwUpdate.CompareTo(FACTORY) == 0 || (fwUpdate.CompareTo(AUTO) == 0 && userModeCount <= 0))
            {
                if (fwUpdate.CompareTo(FACTORY) == 0)
                {
                    prefUsbcomp = "101D";
                }
                else
                {
                    prefUsbcomp = "1010";
                }

                if (useQMI)
                {
                    if (QMI.GetUSBComposition(_handle, out usbcomp) == eQCWWANError.QCWWAN_ERR_NONE)
                    {
                        Console.WriteLine("current USBComp : " + usbcomp);
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] current USBComp : " + usbcomp);


                        int rmv = 0x100;
                        int preSysTypeVal;
                        int.TryParse(prefUsbcomp, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out preSysTypeVal);
                        int curTypeVal;
                        int.TryParse(usbcomp, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out curTypeVal);
                        int curSysTypeVal = (curTypeVal >> 8) & 0xff;

                        if ((preSysTypeVal & rmv) != 0)
                        {
                            Console.WriteLine("Prefered USBComp contains RmNet bit. Disable the bit and combine current network type.");
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Prefered USBComp contains RmNet bit. Disable the bit and combine current network type.");
                            rmv = ~rmv;
                            preSysTypeVal &= rmv;
                            preSysTypeVal |= curSysTypeVal << 8;
                            prefUsbcomp = preSysTypeVal.ToString("X");
                            Console.WriteLine("Changed prefUsbcomp: " + prefUsbcomp);
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Changed prefUsbcomp: " + prefUsbcomp);
                        }

                        if (!usbcomp.Contains(prefUsbcomp))
                        {
                            setUsbcomp = true;
                            Console.WriteLine("set USBComp to " + prefUsbcomp);
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] set USBComp to " + prefUsbcomp);
                            if (QMI.SetUSBComposition(_handle, prefUsbcomp) != eQCWWANError.QCWWAN_ERR_NONE)
                            {
                                setUsbcomp = false;
                            }
                        }
                        else
                        {
                            Console.WriteLine("No need to change USBComp.");
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] No need to change USBComp.");
                        }
                    }
                    else
                    {
                        Console.WriteLine("Cannot get USBComp so that it is unable to check USBComp.");
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot get USBComp so that it is unable to check USBComp.");
                    }
                }
                else
                {
                    List<string> response = executeATCmd("at*ucomp?", true);
                    foreach (string resp in response)
                    {
                        Thread.Sleep(50);
                        Console.WriteLine("at*ucomp? response : " + resp);
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] at*ucomp? response : " + resp);
                        if (resp.Contains("Interface bitmask:"))
                        {
                            usbcomp = resp.Substring("Interface bitmask: ".Length, 8);
                            Console.WriteLine("current USBComp : " + usbcomp);
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] current USBComp : " + usbcomp);

                            int rmv = 0x100;
                            int preSysTypeVal = int.Parse(prefUsbcomp, System.Globalization.NumberStyles.HexNumber);
                            int curSysTypeVal = ((int.Parse(usbcomp, System.Globalization.NumberStyles.HexNumber) >> 8) & 0xff);

                            if ((preSysTypeVal & rmv) != 0)
                            {
                                Console.WriteLine("Prefered USBComp contains RmNet bit. Disable the bit and combine current network type.");
                                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Prefered USBComp contains RmNet bit. Disable the bit and combine current network type.");
                                rmv = ~rmv;
                                preSysTypeVal &= rmv;
                                preSysTypeVal |= curSysTypeVal << 8;
                                prefUsbcomp = preSysTypeVal.ToString("X");
                                Console.WriteLine("Changed prefUsbcomp: " + prefUsbcomp);
                                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Changed prefUsbcomp: " + prefUsbcomp);
                            }

                            if (!usbcomp.Contains(prefUsbcomp))
                            {
                                setUsbcomp = true;
                                Console.WriteLine("set USBComp to " + prefUsbcomp);
                                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] set USBComp to " + prefUsbcomp);
                                eventLog1.WriteEntry("Set to normal mode.", EventLogEntryType.Information, 2001);
                                foreach (string comp in executeATCmd("at*ucomp=1,1," + prefUsbcomp, true))
                                {
                                    if (comp.CompareTo("ERROR") == 0)
                                    {
                                        eventLog1.WriteEntry("Set to normal mode fail.", EventLogEntryType.Error, 9002);
                                        setUsbcomp = false;
                                        goto UsbcompFail;
                                    }
                                }
                            }
                            else
                            {
                                Console.WriteLine("No need to change USBComp.");
                                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] No need to change USBComp.");
                            }

                            break;
                        }
                    }
                }
            }
            UsbcompFail:
            if (fwUpdate.CompareTo(NO) == 0)
            {
                Console.WriteLine("FWUpdate is " + fwUpdate + ". Do nothing.");
                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] FWUpdate is " + fwUpdate + ". Do nothing.");

                // check EFS path in the host
                EFSUpdate();

                switchState = ZalriNex.SwitchState.None;

                // if change the setting of USBComp, it should reboot module.
                if (setUsbcomp || IsEfsDownloaded())
                {
                    Console.WriteLine("Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                    WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                    Cmd.NotifyToast(DownloadState.REBOOTING, new List<string>() { "modem" });
                    switchState = ZalriNex.SwitchState.Rebooting;
                    if (useQMI) { QMI.SetOperatingMode(m_MbnInterface.InterfaceID, (uint)QLib.MBIM_DEVICE_OPERATING_MODES.RESET); }
                    else { executeATCmd("at*breset", true); }
                }
                Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                WriteLog("===================================== END =====================================" + Environment.NewLine);
                return;
            }

            // List all image files
            List<Image_info> lstImgFiles = Util.ListAllSOPFiles(detectFolder);

            // Get OEM PRI
            if (SsidSetting.SSIDs.Contains(hostSsid))
            {
                if (allowOemPriUpgrade.CompareTo("0") != 0 && lstImgFiles.Count() != 0 && fwUpdate.CompareTo(NO) != 0)
                {
                    if (!allowDowngrade && GetVersionFormat(allowOemPriUpgrade) == VersionFormat.CaPri)
                    {
                        // current OEM PRI is newer than allowOemPriUpgrade
                        if (VersionCompare(currentOemPriVerInModule, allowOemPriUpgrade, VersionFormat.Oem) > 0)
                        {
                            Console.WriteLine("Current OEM PRI version in module: " + currentOemPriVerInModule + " is newer than preferred: " + allowOemPriUpgrade);
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Current OEM PRI version in module: " + currentOemPriVerInModule + " is newer than preferred: " + allowOemPriUpgrade);
                            goto TheEndOfOEM;
                        }
                    }

                    if (GetVersionFormat(allowOemPriUpgrade) == VersionFormat.CaPri)
                    {
                        if (VersionCompare(currentOemPriVerInModule, allowOemPriUpgrade, VersionFormat.Oem) == 0)
                        {
                            Console.WriteLine("Current OEM PRI version in module: " + currentOemPriVerInModule + " is already preferred: " + allowOemPriUpgrade);
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Current OEM PRI version in module: " + currentOemPriVerInModule + " is already preferred: " + allowOemPriUpgrade);
                            goto TheEndOfOEM;
                        }
                    }

                    var oemType = from f in lstImgFiles where f.type == Image_Type.OEM_TYPE select f;
                    List<OemVersion_in_file> oemVersion_in_files = null;

                    if (oemType.Count() != 0)
                    {
                        List<OemVersion_in_file> tempVersionLists = new List<OemVersion_in_file>();

                        foreach (var v in oemType)
                        {
                            foreach (var i in v.oem_version)
                            {
                                if ((skuValueFromTable.CompareTo(i.sku) == 0)
                                    || (string.IsNullOrEmpty(snInModule) && string.IsNullOrEmpty(imeiInModule) && i.sku.CompareTo("4131999") == 0))
                                {
                                    OemVersion_in_file oemversion;
                                    oemversion.full_filename = v.full_filename;
                                    oemversion.sku = i.sku;
                                    oemversion.version = i.version;

                                    var number = i.version.Split(new char[] { '.', '_' });
                                    oemversion.weighted = uint.Parse(number[0]) * 1000000;
                                    oemversion.weighted += uint.Parse(number[1]) * 1000;
                                    oemversion.weighted += uint.Parse(number[2]);

                                    tempVersionLists.Add(oemversion);
                                }
                            }
                        }

                        if (tempVersionLists.Count() != 0)
                        {
                            // only "4131999" this sku
                            oemVersion_in_files = tempVersionLists.OrderByDescending(item => item.weighted).ToList();

                            if (oemVersion_in_files.First().sku.CompareTo("4131999") == 0)
                            {
                                downloadFiles.Add(oemVersion_in_files.First().full_filename);
                                matchedFound |= ZalriNex.MatchedFound.OEM_Found;
                            }
                            else if (skuValueFromTable.CompareTo(currentSkuInModule) == 0)
                            {
                                bool mdmoemProblem = false;
                                foreach (string mdmresp in executeATCmd("at*mresetoempri=1", true))
                                {
                                    if (mdmresp.StartsWith("2")
                                    || mdmresp.StartsWith("3")
                                    || mdmresp.StartsWith("4")
                                    || mdmresp.StartsWith("5")
                                    || mdmresp.StartsWith("8"))
                                    {
                                        mdmoemProblem = true;
                                        Console.WriteLine("MDMOEM has problem, need to download.");
                                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] MDMOEM has problem, need to download.");
                                        break;
                                    }
                                }

                                if (!string.IsNullOrEmpty(currentOemPriVerInModule)
                                    && VersionCompare(currentOemPriVerInModule, oemVersion_in_files.First().version, VersionFormat.Oem) == 0
                                    && mdmoemProblem == false)
                                {
                                    Console.WriteLine("The version of OEM PRI in the module is the same as host. Don't download OEM PRI.");
                                    WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The version of OEM PRI in the module is the same as host. Don't download OEM PRI.");
                                }
                                else
                                {
                                    downloadFiles.Add(oemVersion_in_files.First().full_filename);
                                    matchedFound |= ZalriNex.MatchedFound.OEM_Found;
                                }
                            }
                            else
                            {
                                downloadFiles.Add(oemVersion_in_files.First().full_filename);
                                matchedFound |= ZalriNex.MatchedFound.OEM_Found;
                            }
                        }
                        else
                        {
                            Console.WriteLine("There is no OEM PRI image that the sku id is same as host's ssid in the host.");
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] There is no OEM PRI image that the sku id is same as host's ssid in the host.");
                        }
                    }
                    else
                    {
                        Console.WriteLine("There is no OEM PRI image in the host.");
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] There is no OEM PRI image in the host.");
                    }

                    if ((matchedFound & ZalriNex.MatchedFound.OEM_Found) == ZalriNex.MatchedFound.OEM_Found)
                    {
                        string[] w = oemVersion_in_files.First().version.Split(new char[] { '.', '_' });
                        string w1 = w[0].Substring(0, 2);
                        string w2 = w[0].Substring(2) + w[1].Substring(0, 1);
                        string w3 = w[1].Substring(1, 2);
                        dpv = "DPV00." + w1 + "." + w2 + "." + w3;
                        Console.WriteLine("Got the target OEM file: " + Path.GetFileName(oemVersion_in_files.First().full_filename) + ", version: " + oemVersion_in_files.First().version
                                          + ", DPVer: " + dpv);
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Got the target OEM file: " + Path.GetFileName(oemVersion_in_files.First().full_filename) + ", version: " + oemVersion_in_files.First().version
                                          + ", DPVer: " + dpv);
                        eventLog1.WriteEntry("Got the target OEM file: " + Path.GetFileName(oemVersion_in_files.First().full_filename) + ", version: " + oemVersion_in_files.First().version
                                          + ", DPVer: " + dpv, EventLogEntryType.Information, 1002);
                        factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] OEM PRI version: " + oemVersion_in_files.First().version);

                        List<string> resultList = executeATCmd("at*mtunecodedel=1", true);
                        bool clearTuneSuccess = false;
                        foreach (string s in resultList)
                        {
                            if (s.Contains("Success Deleted") || s.Contains("No Tunecode Path in Device"))
                            {
                                clearTuneSuccess = true;
                                break;
                            }
                        }

                        if (clearTuneSuccess == false)
                        {
                            Console.WriteLine("But cannot clear tunecode successfully. Don't download OEM PRI.");
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] But cannot clear tunecode successfully. Don't download OEM PRI.");
                            downloadFiles.Clear();
                            matchedFound = ZalriNex.MatchedFound.No_Found;
                        }
                    }
                    else
                    {
                        Console.WriteLine("No target OEM file found.");
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] No target OEM file found.");
                        eventLog1.WriteEntry("No target OEM file found.", EventLogEntryType.Information, 1003);

                        if (fwUpdate.CompareTo(FACTORY) == 0)
                        {
                            factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] No update");
                            factoryModeLog[0] = "PASS";
                            if (canWriteFactoryModeLog)
                            {
                                WriteLog(FACTORY_MODE_LOG_PATH, factoryModeLog, false);
                            }
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("The host SSID " + hostSsid + " is not allowed to update OEM PRI.");
                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The host SSID " + hostSsid + " is not allowed to update OEM PRI.");
            }

            TheEndOfOEM:

            if (preferredVer.CompareTo("0") == 0)
            {
                Console.WriteLine("From settings, do not download " + currentCarrier + " PRI.");
                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] From settings, do not download " + currentCarrier + " PRI.");
                if ((matchedFound & ZalriNex.MatchedFound.OEM_Found) == ZalriNex.MatchedFound.OEM_Found)
                {
                    Console.WriteLine("Start download OEM PRI.");
                    WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Start download OEM PRI.");
                    StartImageSwitching(downloadFiles, false);
                    return;
                }
                else
                {
                    // check EFS path in the host
                    EFSUpdate();

                    switchState = ZalriNex.SwitchState.None;

                    // if change the setting of USBComp, it should reboot module.
                    if (setUsbcomp || IsEfsDownloaded())
                    {
                        Console.WriteLine("Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                        Cmd.NotifyToast(DownloadState.REBOOTING, new List<string>() { "modem" });
                        switchState = ZalriNex.SwitchState.Rebooting;
                        if (useQMI) { QMI.SetOperatingMode(m_MbnInterface.InterfaceID, (uint)QLib.MBIM_DEVICE_OPERATING_MODES.RESET); }
                        else { executeATCmd("at*breset", true); }
                    }
                    Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                    WriteLog("===================================== END =====================================" + Environment.NewLine);
                    return;
                }
            }

            List<Fw_slot_info> lstFw_info = new List<Fw_slot_info>();
            List<Carrier_pri_version> lstPri_info = new List<Carrier_pri_version>();
            // Query modem firmware slot info
            if (useQMI)
            {
                ListFirmware(m_MbnInterface.InterfaceID, ref lstFw_info, ref lstPri_info);
                for (int i = 0; i < lstFw_info.Count; i++)
                {
                    Console.WriteLine(string.Format("slot.slot: {0}, slot.status: {1}, slot.lru: {2}, slot.version: {3}",
                                                    lstFw_info[i].slot, lstFw_info[i].status, lstFw_info[i].lru, lstFw_info[i].version));
                    WriteLog(string.Format("[{0}] slot.slot: {1}, slot.status: {2}, slot.lru: {3}, slot.version: {4}",
                                           DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), lstFw_info[i].slot, lstFw_info[i].status, lstFw_info[i].lru, lstFw_info[i].version));
                    if (lstFw_info[i].actived)
                    {
                        currentVer = lstFw_info[i].version;
                        Console.WriteLine("currentVer: " + currentVer);
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] currentVer: " + currentVer);
                    }
                }
                for (int i = 0; i < lstPri_info.Count; i++)
                {
                    Console.WriteLine("pri.carrier_name: " + lstPri_info[i].carrier_name + ", pri.version: " + lstPri_info[i].version + ", pri.capri_version: " + lstPri_info[i].capri_version);
                    WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] pri.carrier_name: " + lstPri_info[i].carrier_name
                            + ", pri.version: " + lstPri_info[i].version + ", pri.capri_version: " + lstPri_info[i].capri_version);
                }
            }
            else
            {
                foreach (string response in executeATCmd("at*bimage?", true))
                {
                    if (response.StartsWith("FW"))
                    {
                        var tokMap = response.Trim()
                                                .Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        fw_slot.slot = uint.Parse(tokMap[1]);
                        fw_slot.status = tokMap[2];
                        fw_slot.lru = uint.Parse(tokMap[3]);
                        if (fw_slot.status.CompareTo("GOOD") == 0)
                        {
                            var vm = tokMap[7].Split(new char[] { '_' });
                            fw_slot.version = vm[0];
                        }
                        else
                        {
                            fw_slot.version = string.Empty;
                        }
                        fw_slot.actived = false;
                        Console.WriteLine(string.Format("slot.slot: {0}, slot.status: {1}, slot.lru: {2}, slot.version: {3}",
                                                        fw_slot.slot, fw_slot.status, fw_slot.lru, fw_slot.version));
                        WriteLog(string.Format("[{0}] slot.slot: {1}, slot.status: {2}, slot.lru: {3}, slot.version: {4}",
                                               DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"), fw_slot.slot, fw_slot.status, fw_slot.lru, fw_slot.version));
                        lstFw_info.Add(fw_slot);

                        misc_slot_info[(int)fw_slot.slot - 1].build_id = fw_slot.version;
                        misc_slot_info[(int)fw_slot.slot - 1].LRU = (int)fw_slot.lru;
                    }
                    else if (response.StartsWith("Active FW"))
                    {
                        var words = response.Split(' ');
                        uint sid = uint.Parse(words[6]);
                        int slotIndex = lstFw_info.FindIndex(x => x.slot == sid);
                        Fw_slot_info s = lstFw_info[slotIndex];
                        lstFw_info.RemoveAt(slotIndex);
                        s.actived = true;
                        lstFw_info.Insert(slotIndex, s);
                        currentVer = s.version;
                        Console.WriteLine("currentVer: " + currentVer);
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] currentVer: " + currentVer);
                    }
                    else if (response.StartsWith("PRI"))
                    {
                        var tokMap = response.Trim()
                                                .Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        var nameParts = tokMap[7].Split('_');
                        Carrier_pri_version pri;
                        pri.carrier_name = nameParts[1];
                        pri.version = nameParts[0];
                        pri.capri_version = tokMap[6];
                        Console.WriteLine("pri.carrier_name: " + pri.carrier_name + ", pri.version: " + pri.version + ", pri.capri_version: " + pri.capri_version);
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] pri.carrier_name: " + pri.carrier_name
                                 + ", pri.version: " + pri.version + ", pri.capri_version: " + pri.capri_version);
                        lstPri_info.Add(pri);
                    }
                }
            }

            if (String.IsNullOrEmpty(currentVer))
            {
                Console.WriteLine("Cannot get current version. Do nothing.");
                WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Cannot get current version. Do nothing.");

                if ((matchedFound & ZalriNex.MatchedFound.OEM_Found) == ZalriNex.MatchedFound.OEM_Found)
                {
                    Console.WriteLine("Start download OEM PRI.");
                    WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Start download OEM PRI.");
                    StartImageSwitching(downloadFiles, false);
                    return;
                }
                else
                {
                    // check EFS path in the host
                    EFSUpdate();

                    switchState = ZalriNex.SwitchState.None;

                    // if change the setting of USBComp, it should reboot module.
                    if (setUsbcomp || IsEfsDownloaded())
                    {
                        Console.WriteLine("Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                        Cmd.NotifyToast(DownloadState.REBOOTING, new List<string>() { "modem" });
                        switchState = ZalriNex.SwitchState.Rebooting;
                        if (useQMI) { QMI.SetOperatingMode(m_MbnInterface.InterfaceID, (uint)QLib.MBIM_DEVICE_OPERATING_MODES.RESET); }
                        else { executeATCmd("at*breset", true); }
                    }
                    Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                    WriteLog("===================================== END =====================================" + Environment.NewLine);
                    return;
                }
            }

            if (VersionCompare(currentVer, "00.00.04.03", VersionFormat.Unknown) >= 0)
            {
                foreach (string resp in executeATCmd("at*bjpfccautoreboot?", true))
                {
                    if (resp.Trim().CompareTo("0") == 0)
                    {
                        executeATCmd("at*bjpfccautoreboot=1", true);
                        break;
                    }
                }
            }

            if (lstImgFiles.Count() != 0)
            {
                // STEP1. Scan CA PRI for current module from image list.
                var pri = from f in lstImgFiles where f.type == Image_Type.MCF_TYPE select f;

                foreach (var v in pri)
                {
                    foreach (var ver in v.carrier_version)
                    {
                        if (fwUpdate.CompareTo(AUTO) == 0 && IsVersionPCIoT(currentVer) == IsVersionPCIoT(ver.version))
                        {
                            ver_in_file.full_filename = v.full_filename;
                            ver_in_file.new_header_type = v.new_header_type;
                            ver_in_file.type = Image_Type.MCF_TYPE;
                            ver_in_file.carrier_info.carrier_name = ver.carrier_name;
                            ver_in_file.carrier_info.version = ver.version;
                            ver_in_file.carrier_info.capri_version = ver.capri_version;
                            // software weighted
                            var versionParts = ver.version.Split(new char[] { '.' });
                            var capriVersionParts = ver.capri_version.Split(new char[] { '.', '_' });

                            ver_in_file.main_weighted = uint.Parse(versionParts[0]) * 1000000;
                            ver_in_file.main_weighted += uint.Parse(versionParts[1]) * 10000;
                            ver_in_file.main_weighted += uint.Parse(versionParts[2]) * 100;
                            ver_in_file.main_weighted += uint.Parse(versionParts[3]);
                            ver_in_file.ca_weighted = uint.Parse(capriVersionParts[0]) * 1000000;
                            ver_in_file.ca_weighted += uint.Parse(capriVersionParts[1]) * 1000;
                            ver_in_file.ca_weighted += uint.Parse(capriVersionParts[2]);

                            newOnes.Add(ver_in_file);
                        }
                    }
                }

                // STEP2. Scan carrier sop for current module from image list.
                var carrier = from f in lstImgFiles where f.type == Image_Type.SOP_TYPE select f;

                foreach (var v in carrier)
                {
                    foreach (var ver in v.carrier_version)
                    {
                        if (fwUpdate.CompareTo(AUTO) == 0 && IsVersionPCIoT(currentVer) == IsVersionPCIoT(ver.version))
                        {
                            newestOne.full_filename = v.full_filename;
                            newestOne.new_header_type = v.new_header_type;
                            newestOne.type = Image_Type.SOP_TYPE;
                            newestOne.carrier_info.carrier_name = ver.carrier_name;
                            newestOne.carrier_info.version = ver.version;
                            newestOne.carrier_info.capri_version = ver.capri_version;
                            // software weighted
                            var versionParts = ver.version.Split(new char[] { '.' });
                            var capriVersionParts = ver.capri_version.Split(new char[] { '.', '_' });

                            newestOne.main_weighted = uint.Parse(versionParts[0]) * 1000000;
                            newestOne.main_weighted += uint.Parse(versionParts[1]) * 10000;
                            newestOne.main_weighted += uint.Parse(versionParts[2]) * 100;
                            newestOne.main_weighted += uint.Parse(versionParts[3]);
                            newestOne.ca_weighted = uint.Parse(capriVersionParts[0]) * 1000000;
                            newestOne.ca_weighted += uint.Parse(capriVersionParts[1]) * 1000;
                            newestOne.ca_weighted += uint.Parse(capriVersionParts[2]);

                            newOnes.Add(newestOne);
                        }
                    }
                }
            }

            // STEP3. Comparing
            if (fwUpdate.CompareTo(AUTO) == 0)
            {
                // Factory mode don't need this part. Factory mode download OEM first.
                string touchFileForFirmware = string.Empty;

                if (newOnes.Count != 0)
                {
                    // 根據carrier_name來分類 再由各群抓最大的一個
                    var groupByType = from x in newOnes
                                      group x by x.carrier_info.carrier_name into g
                                      select new
                                      {
                                          Key = g.Key,
                                          Items = g.OrderByDescending(item => item.main_weighted).ThenByDescending(item => item.ca_weighted).First()
                                      };

                    foreach (var newest in groupByType)
                    {
                        var current = lstPri_info.Where(c => c.carrier_name == newest.Items.carrier_info.carrier_name).FirstOrDefault();

                        if (current.Equals(default(Util.Carrier_pri_version)))
                        {
                            Console.WriteLine("The " + newest.Key + " PRI is unavailable in module. Download the file " + newest.Items.full_filename + ".");
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The " + newest.Key + " PRI is unavailable in module. Download the file " + newest.Items.full_filename + ".");
                            eventLog1.WriteEntry("The " + newest.Key + " PRI is unavailable in module. Download the file " + newest.Items.full_filename + ".", EventLogEntryType.Information, 1002);
                            matchedFound |= ZalriNex.MatchedFound.MCF_Found;
                            preferredVer = newest.Items.carrier_info.version;

                            if (currentCarrier.CompareTo(newest.Items.carrier_info.carrier_name) == 0)
                            {
                                touchFileForFirmware = newest.Items.full_filename;
                            }
                            else
                            {
                                downloadFiles.Add(newest.Items.full_filename);
                            }
                        }
                        else if (current.version != newest.Items.carrier_info.version)
                        {
                            Console.WriteLine("The version of " + newest.Key + " in module is different with host's. Download the file " + newest.Items.full_filename + ".");
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The version of " + newest.Key + " in host is different with module's. Download the file " + newest.Items.full_filename + ".");
                            eventLog1.WriteEntry("The version of " + newest.Key + " in host is different with module's. Download the file " + newest.Items.full_filename + ".", EventLogEntryType.Information, 1002);
                            matchedFound |= ZalriNex.MatchedFound.MCF_Found;
                            preferredVer = newest.Items.carrier_info.version;

                            if (currentCarrier.CompareTo(newest.Items.carrier_info.carrier_name) == 0)
                            {
                                touchFileForFirmware = newest.Items.full_filename;
                            }
                            else
                            {
                                downloadFiles.Add(newest.Items.full_filename);
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(touchFileForFirmware))
                    {
                        downloadFiles.Add(touchFileForFirmware);
                    }
                }

                // step4. Get FW Install
                var fwfile = from f in lstImgFiles where f.type == Image_Type.FWI_TYPE select f;
                if (fwfile.Count() > 0)
                {
                    List<FwiVersion_in_file> fwiVersion_in_files = new List<FwiVersion_in_file>();

                    foreach (var v in fwfile)
                    {
                        foreach (string fwiVersion in v.fwi_version)
                        {
                            if (IsVersionPCIoT(currentVer) == IsVersionPCIoT(fwiVersion))
                            {
                                FwiVersion_in_file fwiver;
                                fwiver.full_filename = v.full_filename;
                                fwiver.version = fwiVersion;
                                var number = fwiVersion.Split(new char[] { '.' });
                                fwiver.weighted = uint.Parse(number[0]) * 1000000;
                                fwiver.weighted += uint.Parse(number[1]) * 10000;
                                fwiver.weighted += uint.Parse(number[2]) * 100;
                                fwiver.weighted += uint.Parse(number[3]);

                                fwiVersion_in_files.Add(fwiver);
                            }
                        }
                    }

                    if (fwiVersion_in_files.Count != 0)
                    {
                        var newFwFiles = fwiVersion_in_files.OrderByDescending(item => item.weighted).ToList();
                        var current = lstFw_info.Where(f => f.version == newFwFiles.First().version).FirstOrDefault();

                        if (current.Equals(default(Fw_slot_info)))
                        {
                            Console.WriteLine("The version " + newFwFiles.First().version + " of FW is unavailable in module. Download the file " + newFwFiles.First().full_filename + ".");
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] The version " + newFwFiles.First().version + " of FW is unavailable in module. Download the file " + newFwFiles.First().full_filename + ".");
                            eventLog1.WriteEntry("The version " + newFwFiles.First().version + " of FW is unavailable in module. Download the file " + newFwFiles.First().full_filename + ".", EventLogEntryType.Information, 1002);
                            matchedFound |= ZalriNex.MatchedFound.FWI_Found;
                            downloadFiles.Add(newFwFiles.First().full_filename);
                            preferredVer = newFwFiles.First().version;
                        }
                    }
                }

                // Auto SIM part
                bool usbResetFlag = false;
                if (matchedFound == ZalriNex.MatchedFound.OEM_Found)
                {
                    Util.Carrier_pri_version currentPri;
                    if (autoSimMatched && currentCarrier.CompareTo(currentCarrierInModule) != 0)
                    {
                        currentPri = lstPri_info.Where(item => item.carrier_name == currentCarrier).FirstOrDefault();
                        if (currentPri.Equals(default(Util.Carrier_pri_version)))
                        {
                            Console.WriteLine("Auto SIM is ON. It should change the carrier but there is no " + currentCarrier + " PRI in module.");
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Auto SIM is ON. It should change the carrier but there is no " + currentCarrier + " PRI in module.");
                        }
                        else
                        {
                            Console.WriteLine("Auto SIM is ON. Change the carrier to " + currentCarrier + ".");
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Auto SIM is ON. Change the carrier to " + currentCarrier + ".");
                            eventLog1.WriteEntry("Auto SIM is ON. Change the carrier to " + currentCarrier + ".", EventLogEntryType.Information, APPEVENTS_CARRIER_CHANGED);
                            executeATCmd("at*bimpref=" + currentCarrier, true);
                        }
                    }

                    Console.WriteLine("Start download");
                    WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Start download");
                    StartImageSwitching(downloadFiles, false);
                }
                else if (downloadFiles.Count > 0)
                {
                    Console.WriteLine("Start download");
                    WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Start download");
                    StartImageSwitching(downloadFiles, false);
                }
                else
                {
                    Console.WriteLine("There are no applicable image files to download under " + detectFolder + ".");
                    WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] There are no applicable image files to download under " + detectFolder + ".");
                    eventLog1.WriteEntry("There are no applicable image files to download under " + detectFolder + ".", EventLogEntryType.Information, 1003);

                    Util.Carrier_pri_version currentPri;
                    if (autoSimMatched && currentCarrier.CompareTo(currentCarrierInModule) != 0)
                    {
                        currentPri = lstPri_info.Where(item => item.carrier_name == currentCarrier).FirstOrDefault();
                        if (currentPri.Equals(default(Util.Carrier_pri_version)))
                        {
                            Console.WriteLine("Auto SIM is ON. It should change the carrier but there is no " + currentCarrier + " PRI in module.");
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Auto SIM is ON. It should change the carrier but there is no " + currentCarrier + " PRI in module.");
                        }
                        else
                        {
                            Console.WriteLine("Auto SIM is ON. Change the carrier to " + currentCarrier + ".");
                            WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Auto SIM is ON. Change the carrier to " + currentCarrier + ".");
                            eventLog1.WriteEntry("Auto SIM is ON. Change the carrier to " + currentCarrier + ".", EventLogEntryType.Information, APPEVENTS_CARRIER_CHANGED);

                            foreach (string response in executeATCmd("at*bimpref=" + currentCarrier, true))
                            {
                                if (response.StartsWith("Reset required,"))
                                {
                                    usbResetFlag = true;
                                    break;
                                }
                            }

                            // 避免模組可能會處理不及，一開始查詢的值會是錯誤的，因此先進行等待
                            Thread.Sleep(1000);

                            // 重設不需要, 需要進行比對是否已經整個設定完成
                            if (!usbResetFlag)
                            {
                                // 比對模組是否已設定完成, 由於不知道多久才會設定好, 做個5次輪詢
                                int count = 0;

                                while (count < 5)
                                {
                                    string carrierInModuleMbn = string.Empty;

                                    var moduleResponse = executeATCmd("at*bimpref?", true);
                                    count++;

                                    foreach (string response in moduleResponse)
                                    {
                                        if (response.StartsWith("current carrier name:"))
                                        {
                                            carrierInModuleMbn = response.Substring("current carrier name:    ".Length);
                                            break;
                                        }
                                    }

                                    if (!string.IsNullOrEmpty(carrierInModuleMbn) && carrierInModuleMbn.CompareTo(currentCarrier) == 0)
                                    {
                                        Console.WriteLine("Change the carrier to " + currentCarrier + " successfully.");
                                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Change the carrier to " + currentCarrier + " successfully.");
                                        break;
                                    }

                                    Thread.Sleep(2000);
                                }
                            }
                        }
                    }

                    // check EFS path in the host
                    EFSUpdate();

                    switchState = ZalriNex.SwitchState.None;

                    // if reset is required, reboot it immediately. if change the setting of USBComp, it should reboot module.
                    if (usbResetFlag || setUsbcomp || IsEfsDownloaded())
                    {
                        Console.WriteLine("Changed the Carrier or USBComp or downloaded EFS without fw upgrade. Reboot.");
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Changed the Carrier or USBComp or downloaded EFS without fw upgrade. Reboot.");
                        Cmd.NotifyToast(DownloadState.REBOOTING, new List<string>() { "modem" });
                        switchState = ZalriNex.SwitchState.Rebooting;
                        if (useQMI) { QMI.SetOperatingMode(m_MbnInterface.InterfaceID, (uint)QLib.MBIM_DEVICE_OPERATING_MODES.RESET); }
                        else { executeATCmd("at*breset", true); }
                    }
                    Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                    WriteLog("===================================== END =====================================" + Environment.NewLine);
                }
            }
            else if (fwUpdate.CompareTo(FACTORY) == 0)
            {
                // Factory mode download OEM PRI
                if ((matchedFound & ZalriNex.MatchedFound.OEM_Found) == ZalriNex.MatchedFound.OEM_Found)
                {
                    Console.WriteLine("Start download");
                    WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Start download");
                    factoryModeLog.Add("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] START FLASH");
                    StartImageSwitching(downloadFiles, false);
                }
                else
                {
                    Console.WriteLine("There is no OEM PRI image file to factory mode download.");
                    WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] There is no OEM PRI image file to factory mode download.");
                    eventLog1.WriteEntry("There is no OEM PRI image file to factory mode download.", EventLogEntryType.Information, 1003);

                    if (showHasUpdatedInFactoryMode)
                    {
                        Cmd.NotifyToast(DownloadState.FACTORY_HAS_UPDATED, null);
                        showHasUpdatedInFactoryMode = false;
                    }

                    // check EFS path in the host
                    EFSUpdate();

                    switchState = ZalriNex.SwitchState.None;

                    // if change the setting of USBComp, it should reboot module.
                    if (setUsbcomp || IsEfsDownloaded())
                    {
                        Console.WriteLine("Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                        WriteLog("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff") + "] Changed the USBComp or downloaded EFS without fw upgrade. Reboot.");
                        Cmd.NotifyToast(DownloadState.REBOOTING, new List<string>() { "modem" });
                        switchState = ZalriNex.SwitchState.Rebooting;
                        if (useQMI) { QMI.SetOperatingMode(m_MbnInterface.InterfaceID, (uint)QLib.MBIM_DEVICE_OPERATING_MODES.RESET); }
                        else { executeATCmd("at*breset", true); }
                    }
                    Console.WriteLine("===================================== END =====================================" + Environment.NewLine);
                    WriteLog("===================================== END =====================================" + Environment.NewLine);
                }
            }
        }
    }
}
