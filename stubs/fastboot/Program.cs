// Stand-in for Android's fastboot tool talking to the modem held in its bootloader. The "device" is
// the modem stand-in's state file $STANDIN_HOME/modem/modem.ini (key=value lines, see stubs/Modem):
// it is in fastboot while mode=fastboot. The firmware slots and carrier PRIs live in its `bimage` key
// (the at*bimage? lines, '|' separated). Flashing writes there; `reboot` boots the flashed slot and
// brings the modem back (mode=mbim, present=1), so it then reports the new versions.
// Commands: devices | flash frp-unlock <key> | flashing unlock | flash sop-hdr <hdr> |
// flash slot_<n> <fw part> | flash capri <pri parts> | oem boot-flag <flag> [<slot>] | reboot
// Own keys in the state file: fb_frp_unlocked, fb_unlocked, fb_flashed_slot, fb_boot_flag.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// Plays both the fastboot tool and the modem in its bootloader, which real fastboot only reaches
/// over USB. Each run loads the key=value lines of the modem state file into lines, and acts only
/// while present is 0 and mode is fastboot. Get and Set edit those lines in memory, and only Save
/// writes them back. LoadTable parses the bimage key into slots, active and pris, adding EMPTY
/// entries for any missing slot 1 to 3. SaveTable has to run before Save for changes to that table
/// to reach the file. Replies go to stderr in fastboot's format, and failures return 1.
/// </summary>
static class Fastboot
{
    static string StateFile
    {
        get
        {
            string home = Environment.GetEnvironmentVariable("STANDIN_HOME");
            if (string.IsNullOrEmpty(home)) home = Path.Combine(Path.GetTempPath(), "standin");
            return Path.Combine(home, "modem", "modem.ini");
        }
    }

    static List<string> lines;

    static string Get(string key, string def = null)
    {
        string line = lines.FirstOrDefault(l => l.Split('=')[0].Trim() == key);
        return line == null ? def : line.Substring(line.IndexOf('=') + 1).Trim();
    }

    static void Set(string key, string value)
    {
        int i = lines.FindIndex(l => l.Split('=')[0].Trim() == key);
        if (value == null) { if (i >= 0) lines.RemoveAt(i); return; }
        if (i >= 0) lines[i] = key + "=" + value; else lines.Add(key + "=" + value);
    }

    static void Save()
    {
        // Replaced in one rename: the service's watcher never finds the file missing.
        File.WriteAllLines(StateFile + ".tmp", lines);
        if (File.Exists(StateFile)) File.Replace(StateFile + ".tmp", StateFile, null);
        else File.Move(StateFile + ".tmp", StateFile);
    }

    static int Fail(string message)
    {
        Console.Error.WriteLine("FAILED (remote: '" + message + "')");
        Console.Error.WriteLine("fastboot: error: Command failed");
        return 1;
    }

    static int Okay(string what)
    {
        Console.Error.WriteLine(what + " OKAY [  0.010s]");
        Console.Error.WriteLine("Finished. Total time: 0.010s");
        return 0;
    }

    // Image table: FW slots (slot, status, lru, version, suffix), active slot, PRIs (carrier -> version, capri).
    class Slot { public int slot; public string status; public int lru; public string version; public string suffix; }
    static List<Slot> slots = new List<Slot>();
    static int active;
    static SortedDictionary<string, string[]> pris = new SortedDictionary<string, string[]>();

    static void LoadTable()
    {
        string fw = Get("fw_version", "00.00.04.03"), config = Get("config", "GENERIC_002.009_000");
        foreach (string line in Get("bimage", "FW 1 GOOD 1 0 0 0 " + fw + "_" + config).Split('|'))
        {
            string[] t = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length >= 8 && t[0] == "FW")
            {
                int u = t[7].IndexOf('_');
                slots.Add(new Slot { slot = int.Parse(t[1]), status = t[2], lru = int.Parse(t[3]), version = u < 0 ? t[7] : t[7].Substring(0, u), suffix = u < 0 ? "" : t[7].Substring(u + 1) });
            }
            else if (t.Length >= 7 && t[0] == "Active") active = int.Parse(t[6]);
            else if (t.Length >= 8 && t[0] == "PRI") pris[t[7].Split('_')[1]] = new[] { t[7].Split('_')[0], t[6] };
        }
        for (int n = 1; n <= 3; n++)
            if (!slots.Any(s => s.slot == n)) slots.Add(new Slot { slot = n, status = "EMPTY", lru = 0, version = "", suffix = "" });
        slots = slots.OrderBy(s => s.slot).ToList();
        if (active == 0) active = slots.Where(s => s.status == "GOOD" && s.version == fw).Select(s => s.slot).FirstOrDefault();
    }

    static void SaveTable()
    {
        var table = slots.Select(s => "FW " + s.slot + " " + s.status + " " + s.lru + " 0 0 0 " + (s.status == "GOOD" ? s.version + "_" + s.suffix : "-")).ToList();
        if (active > 0) table.Add("Active FW image is in slot " + active);
        table.AddRange(pris.Select(p => "PRI " + (table.Count) + " GOOD 0 0 0 " + p.Value[1] + " " + p.Value[0] + "_" + p.Key));
        Set("bimage", string.Join("|", table));
    }

    static Dictionary<string, string> Header(byte[] data)
    {
        // The SOP header the service sends: "SOPHDR n" then key=value lines, NUL padded to 1024 bytes.
        var header = new Dictionary<string, string>();
        string text = Encoding.ASCII.GetString(data, 0, Math.Min(1024, data.Length)).TrimEnd('\0');
        string[] hl = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (hl.Length == 0 || !hl[0].StartsWith("SOPHDR ")) return null;
        int n = 0;
        foreach (string l in hl.Skip(1).Where(l => l.Contains('=')))
            header[l.Substring(0, l.IndexOf('=')) + "#" + (n++)] = l.Substring(l.IndexOf('=') + 1);
        return header;
    }

    static int Main(string[] args)
    {
        lines = File.Exists(StateFile) ? File.ReadAllLines(StateFile).ToList() : new List<string>();
        bool inFastboot = Get("present", "0") == "0" && Get("mode", "mbim") == "fastboot";
        string serial = Get("serial", "");
        if (serial == "") serial = "0123456789ABCDEF";
        string cmd = string.Join(" ", args.Take(2));
        if (args.Length == 0) { Console.Error.WriteLine("usage: fastboot <command>"); return 1; }
        if (args[0] == "devices")
        {
            if (inFastboot) Console.WriteLine(serial + "\tfastboot");
            return 0;
        }
        if (!inFastboot)
        {
            // The real tool waits for a device; with none in fastboot it would wait forever.
            Console.Error.WriteLine("< waiting for any device >");
            return 1;
        }
        LoadTable();
        if (cmd == "flash frp-unlock" && args.Length > 2)
        {
            Console.Error.WriteLine("Sending 'frp-unlock' (" + (File.Exists(args[2]) ? new FileInfo(args[2]).Length : 0) + " bytes)");
            if (!File.Exists(args[2]) || new FileInfo(args[2]).Length == 0) return Fail("frp-unlock key missing");
            Set("fb_frp_unlocked", "1");
            Save();
            return Okay("Writing 'frp-unlock'");
        }
        if (cmd == "flashing unlock")
        {
            if (Get("fb_frp_unlocked") != "1") return Fail("frp locked");
            Set("fb_unlocked", "1");
            Save();
            return Okay("Unlocking");
        }
        if (args[0] == "flash" && args.Length > 2)
        {
            if (Get("fb_unlocked") != "1") return Fail("flashing is locked");
            if (!File.Exists(args[2])) { Console.Error.WriteLine("fastboot: error: cannot load '" + args[2] + "'"); return 1; }
            byte[] data = File.ReadAllBytes(args[2]);
            Console.Error.WriteLine("Sending '" + args[1] + "' (" + data.Length + " bytes)");
            if (args[1] == "sop-hdr")
            {
                var header = Header(data);
                if (header == null) return Fail("bad sop header");
                foreach (var kv in header.Where(h => h.Key.StartsWith("part#")))
                {
                    string[] p = kv.Value.Split(',');
                    if (p[0] == "fw")
                    {
                        // The slot holding this build already, else an empty one, else the least recently used.
                        Slot s = slots.FirstOrDefault(x => x.status == "GOOD" && x.version == p[1])
                              ?? slots.FirstOrDefault(x => x.status != "GOOD")
                              ?? slots.Where(x => x.slot != active).OrderBy(x => x.lru).First();
                        Console.Error.WriteLine("(bootloader) slot_" + s.slot);
                    }
                    else if (p[0] == "pri")
                    {
                        string[] mine;
                        string wanted = header.Where(h => h.Key.StartsWith("carrier#") && h.Value.StartsWith(p[1] + ",")).Select(h => h.Value).FirstOrDefault();
                        if (wanted == null || !pris.TryGetValue(p[1], out mine) || p[1] + "," + mine[0] + "," + mine[1] != wanted)
                            Console.Error.WriteLine("(bootloader) capri_c:" + p[1]);
                    }
                    else if (p[0] == "oem")
                    {
                        string wanted = header.Where(h => h.Key.StartsWith("oem#") && h.Value.StartsWith(p[1] + ",")).Select(h => h.Value.Split(',')[1]).FirstOrDefault();
                        if (wanted != Get("oem_version"))
                            Console.Error.WriteLine("(bootloader) mcf_c:" + p[1]);
                    }
                }
                return Okay("Writing 'sop-hdr'");
            }
            if (args[1].StartsWith("slot_"))
            {
                // A firmware part starts with "FW <version>".
                string[] first = Encoding.ASCII.GetString(data).Split('\n')[0].Trim().Split(' ');
                int n;
                if (first[0] != "FW" || first.Length < 2 || !int.TryParse(args[1].Substring(5), out n) || n < 1 || n > 3) return Fail("bad firmware image");
                Slot s = slots.First(x => x.slot == n);
                s.status = "GOOD"; s.version = first[1]; s.suffix = "000";
                Set("fb_flashed_slot", n.ToString());
                SaveTable();
                Save();
                return Okay("Writing '" + args[1] + "'");
            }
            if (args[1] == "capri")
            {
                // Carrier PRI parts "PRI <carrier> <version> <capri>", OEM PRI parts "OEM <sku> <version>".
                foreach (string l in Encoding.ASCII.GetString(data).Split('\n'))
                {
                    string[] t = l.Trim().Split(' ');
                    if (t[0] == "PRI" && t.Length >= 4) pris[t[1]] = new[] { t[2], t[3] };
                    else if (t[0] == "OEM" && t.Length >= 3) Set("oem_version", t[2]);
                }
                SaveTable();
                Save();
                return Okay("Writing 'capri'");
            }
            return Fail("unknown partition " + args[1]);
        }
        if (cmd == "oem boot-flag")
        {
            if (args.Length < 3) return Fail("missing flag");
            Set("fb_boot_flag", args[2]);
            if (args.Length > 3) Set("fb_flashed_slot", (int.Parse(args[3]) + 1).ToString());
            Save();
            return Okay("");
        }
        if (args[0] == "reboot")
        {
            // Boot flag 9 boots the flashed slot; the carrier's PRI for that build becomes the configuration.
            int flashed;
            if (Get("fb_boot_flag") == "9" && int.TryParse(Get("fb_flashed_slot"), out flashed))
            {
                active = flashed;
                Slot s = slots.First(x => x.slot == active);
                s.lru = slots.Max(x => x.lru) + 1;
                Set("fw_version", s.version);
                Set("pref_fw_version", s.version);
            }
            string carrier = Get("pref_carrier", Get("carrier", "GENERIC"));
            if (carrier == "AUTO-SIM") carrier = Get("carrier", "GENERIC");
            string[] pri;
            if (pris.TryGetValue(carrier, out pri))
            {
                Set("carrier", carrier);
                Set("config", carrier + "_" + pri[1]);
                Set("pref_config", carrier + "_" + pri[1]);
            }
            SaveTable();
            foreach (string k in new[] { "fb_frp_unlocked", "fb_unlocked", "fb_flashed_slot", "fb_boot_flag" }) Set(k, null);
            Set("mode", "mbim");
            Set("boothold", "0");
            Save();
            Console.Error.WriteLine("Rebooting OKAY [  0.010s]");
            Console.Error.WriteLine("Finished. Total time: 0.010s");
            // The modem comes back on the bus a moment later.
            Thread.Sleep(1000);
            // Real fastboot exits once the reboot is acknowledged. This process also plays the
            // modem coming back, so it rereads the file after the pause and sets present and ready
            // on the current contents.
            lines = File.ReadAllLines(StateFile).ToList();
            Set("present", "1");
            Set("ready", "INITIALIZED");
            Save();
            return 0;
        }
        return Fail("unknown command " + cmd);
    }
}
