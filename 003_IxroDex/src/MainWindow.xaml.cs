/*
 * A hidden WPF window turns marker text files dropped into the RallaNex folder under ProgramData
 * into Windows toast notifications about a RallaNex adapter. It also writes marker files back with
 * the answers to a downgrade prompt. The constructor sets up on-demand loading of the toolkit
 * assembly, starts a FileSystemWatcher, picks or registers an AppUserModelId for the toasts, and
 * on a separate thread removes other registrations with the same display name. FileWatcher_Changed
 * picks a branch by substring of the file name, shows the matching toast, then deletes the marker;
 * a download marker starts a once-a-second ticker that advances a progress toast until an end
 * marker completes it. A downgrade marker starts a two-minute timeout that races the Yes and No
 * buttons under expirationLock, and steps are logged to a daily file through WriteLog.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using Windows.UI.Notifications;

namespace IxroDex
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Raises Changed only for marker files directly in the shared RallaNex data folder, and
        /// only for the change kinds set in its NotifyFilter.
        /// </summary>
        FileSystemWatcher fileSystemWatcher;
        /// <summary>
        /// Ticks once per second while a download progress toast is live. Every later marker event
        /// disposes it, so the bar stops advancing as soon as the next marker arrives.
        /// </summary>
        System.Timers.Timer timer;
        /// <summary>
        /// The pending two-minute timeout for the downgrade prompt. Null means no prompt is
        /// waiting; both the timeout and the button handler check this to decide whether they may
        /// still write a marker.
        /// </summary>
        System.Timers.Timer expirationTimer;
        /// <summary>
        /// Held while the timeout or an answer takes the pending prompt, so only one of them
        /// writes its marker.
        /// </summary>
        readonly object expirationLock = new object();
        /// <summary>
        /// Binds toasts shown by this process to the AppUserModelId passed in; the constructor
        /// calls it once appId is known.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        static extern int SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string AppID);
        string iconPath = string.Empty;
        /// <summary>
        /// Filled by GetAppId and passed to every CreateToastNotifier(appId) call; the downgrade
        /// prompt goes through ToastNotificationManagerCompat instead.
        /// </summary>
        string appId = string.Empty;
        /// <summary>
        /// File names the AssemblyResolve handler will load from the lib folder; any other
        /// unresolved assembly is left to the runtime.
        /// </summary>
        static string[] LOAD_ASSEMBLIES = new string[]{
            "Microsoft.Toolkit.Uwp.Notifications.dll"
        };
        /// <summary>
        /// Seconds since the last download marker, shown as mm:ss on the progress toast. Each
        /// download marker resets it, and both the ticker and the end marker advance it.
        /// </summary>
        int seconds = 0;
        /// <summary>
        /// Progress bar fraction, kept between 0 and 0.99 while downloading; only the end marker
        /// sets the toast to 1.0.
        /// </summary>
        double progress = 0;

        public MainWindow()
        {
            InitializeComponent();
            // Hides the window at once; the program's output is toasts, marker files and log
            // lines, not this window.
            Application.Current.MainWindow.Hide();
            // The resolve handler must be in place before any method touching toolkit notification
            // types runs, such as FileWatcher_Changed or the activation handler.
            initializeAssembly();
            RegisterFolderForNotifications();
            // GetAppId must run before the id is set on the process and before the cleanup thread
            // starts, since it fills appId and may add a registration.
            GetAppId();

            // From here on, toasts from this process carry the registration GetAppId found or
            // wrote, with its display name and icon values.
            SetCurrentProcessExplicitAppUserModelID(appId);

            // The cleanup runs apart from the UI thread and is not awaited; it sees the registry
            // as it stands after GetAppId.
            Thread thread = new Thread(() =>
            {
                // Opened writable because matching subkeys are deleted; when the key cannot be
                // opened, the cleanup only logs and stops.
                using (RegistryKey root = Registry.ClassesRoot.OpenSubKey("AppUserModelId", true))
                {
                    if (root == null)
                    {
                        WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}][Notifier] Cannot open AppUserModelId key.");
                        return;
                    }

                    // Each registered AppUserModelId subkey is checked in turn; one that cannot be
                    // opened is skipped.
                    foreach (var subKeyName in root.GetSubKeyNames())
                    {
                        using (var subKey = root.OpenSubKey(subKeyName))
                        {
                            if (subKey == null)
                            {
                                continue;
                            }

                            // Keys whose names begin with AlviLor are kept, including the one
                            // GetAppId chose or created.
                            if (subKeyName.StartsWith("AlviLor"))
                            {
                                continue;
                            }

                            // Only keys carrying DisplayName "AlviLor", the value GetAppId writes
                            // on new registrations, are candidates; keys without that value are
                            // left alone.
                            var subKeyValue = subKey.GetValue("DisplayName");

                            if (subKeyValue != null && subKeyValue.ToString() == "AlviLor")
                            {
                                try
                                {
                                    // A failed delete is logged and the loop goes on with the next
                                    // key.
                                    root.DeleteSubKeyTree(subKeyName);
                                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}][Notifier] {subKeyName} key deleted.");
                                }
                                catch (Exception ex)
                                {
                                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}][Notifier] {subKeyName} key delete failed: {ex.Message}.");
                                }
                            }
                        }
                    }
                }
            });
            thread.Start();
        }

        /// <summary>
        /// Registers a resolver that loads the listed toolkit assemblies from the lib subfolder of
        /// the application base directory when the runtime cannot find them.
        /// </summary>
        public static void initializeAssembly()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler((sender, args) =>
            {
                // The requested name is a full display name such as
                // "Microsoft.Toolkit.Uwp.Notifications, Version=..., Culture=neutral". The text
                // before the first comma plus ".dll" gives
                // "Microsoft.Toolkit.Uwp.Notifications.dll", which must match a LOAD_ASSEMBLIES
                // entry exactly.
                String assemblyPath = args.Name.Contains(",") ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name;
                assemblyPath = assemblyPath + ".dll";
                if (!LOAD_ASSEMBLIES.Contains(assemblyPath))
                    return null;
                // The path becomes <base directory>\lib\<name>.dll; a missing or unloadable file
                // is caught below.
                assemblyPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lib", assemblyPath);
                try
                {
                    return Assembly.LoadFile(assemblyPath);
                }
                catch (Exception)
                {
                    // Returning null lets the runtime report the load failure as it would without
                    // this handler.
                    return null;
                }
            });
        }

        /// <summary>
        /// Creates the watcher on the first call and only re-enables events on later calls, so the
        /// Changed handler is subscribed once.
        /// </summary>
        void RegisterFolderForNotifications()
        {
            try
            {
                if (fileSystemWatcher != null)
                {
                    fileSystemWatcher.EnableRaisingEvents = true;
                }
                else
                {
                    fileSystemWatcher = new FileSystemWatcher();
                    // The folder must already exist; if it does not, setting Path throws, the
                    // exception goes to the console and events are not enabled.
                    fileSystemWatcher.Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RallaNex");
                    fileSystemWatcher.NotifyFilter = NotifyFilters.Security;
                    fileSystemWatcher.Filter = "*.txt";
                    fileSystemWatcher.IncludeSubdirectories = false;
                    fileSystemWatcher.EnableRaisingEvents = true;
                    fileSystemWatcher.Changed += new FileSystemEventHandler(FileWatcher_Changed);
                }
            }
            catch (Exception ex)
            {
                // Setup errors go only to the console, not to the log, and the constructor carries
                // on.
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Runs on a watcher thread for each Changed event. Branches are tested in order by
        /// substring, so the first marker name contained in the file name wins. After any branch,
        /// matched or not, the handler waits 300 ms and deletes the marker; exceptions raised in
        /// the handler itself are logged, not thrown.
        /// </summary>
        private void FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {

            try
            {
                // Only Name is used, which for this path is the file name with its extension.
                DirectoryInfo fullPath = new DirectoryInfo(e.FullPath);

                // Any marker, not only a download one, stops the progress ticker before its branch
                // runs.
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }

                // Order matters for names that contain another marker. "efs_failed.txt" also
                // contains "failed.txt" but is taken by its own earlier branch, and
                // "factory_update_failed.txt" is kept out of the generic failed branch so it
                // reaches its factory branch.
                if (fullPath.Name.Contains("efs.txt"))
                {
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show efs.txt notifier");

                    var builder = new ToastContentBuilder();

                    var content = builder.AddArgument("action", "viewConversation")
                                    .AddArgument("conversationId", 9813)
                                    .AddText("ZalriNex")
                                    .AddText("RallaNex adapter is updating modem settings.")
                                    .GetToastContent().GetXml();

                    var toast = new ToastNotification(content);

                    // Plain toasts use the notifier bound to appId, the same id set on the process
                    // in the constructor.
                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);
                }
                else if (fullPath.Name.Contains("efs_failed.txt"))
                {
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show efs_failed.txt notifier");

                    var builder = new ToastContentBuilder();

                    var content = builder.AddArgument("action", "viewConversation")
                                    .AddArgument("conversationId", 9813)
                                    .AddText("ZalriNex")
                                    .AddText("Modem settings update failed.")
                                    .GetToastContent().GetXml();

                    var toast = new ToastNotification(content);

                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);
                }
                else if (fullPath.Name.Contains("start.txt"))
                {
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show start.txt notifier");

                    var builder = new ToastContentBuilder();

                    var content = builder.AddArgument("action", "viewConversation")
                                    .AddArgument("conversationId", 9813)
                                    .AddText("ZalriNex")
                                    .AddText("RallaNex adapter is switching firmware images.")
                                    .GetToastContent().GetXml();

                    var toast = new ToastNotification(content);

                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);
                }
                else if (fullPath.Name.Contains("start_downgrade.txt"))
                {
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show start_downgrade.txt notifier");

                    var builder = new ToastContentBuilder();

                    var content = builder.AddArgument("action", "viewConversation")
                                    .AddArgument("conversationId", 9813)
                                    .AddText("ZalriNex")
                                    .AddText("The firmware of RallaNex adapter will be downgraded. Do you want to do it?")
                                    .AddButton(new ToastButton()
                                        .SetContent("Yes")
                                        .AddArgument("action", "downgrade_agree")
                                        .SetBackgroundActivation())
                                    .AddButton(new ToastButton()
                                        .SetContent("No")
                                        .AddArgument("action", "downgrade_disagree")
                                        .SetBackgroundActivation())
                                    .GetToastContent().GetXml();

                    var toast = new ToastNotification(content);

                    // The toast leaves the notification center after two minutes, matching the
                    // 120000 ms timeout started below.
                    toast.ExpirationTime = DateTime.Now.AddMinutes(2);
                    // Button presses use background activation and arrive through
                    // ToastNotificationManagerCompat.OnActivated, not through the appId notifier.
                    // The handler is subscribed once, however many prompts arrive.
                    ToastNotificationManagerCompat.OnActivated -= ToastNotificationManagerCompat_OnActivated;
                    ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;
                    ToastNotificationManagerCompat.CreateToastNotifier().Show(toast);

                    // A newer prompt releases the older prompt's timeout, so only the newest
                    // prompt can time out. An old Elapsed already running sees it is no longer
                    // expirationTimer and returns.
                    if (expirationTimer != null)
                    {
                        expirationTimer.Dispose();
                        expirationTimer = null;
                    }

                    // 1000 * 120 ms is two minutes; with AutoReset false below, it fires once.
                    expirationTimer = new System.Timers.Timer(1000 * 120);
                    expirationTimer.Elapsed += new System.Timers.ElapsedEventHandler((object se, System.Timers.ElapsedEventArgs ev) =>
                    {
                        lock (expirationLock)
                        {
                            // A timer that an answer or a newer prompt has released writes nothing.
                            if (se != expirationTimer)
                            {
                                return;
                            }

                            // Clearing the field under the lock marks the prompt as taken, so a
                            // button press arriving afterwards finds null and writes nothing.
                            expirationTimer.Dispose();
                            expirationTimer = null;

                            // Writes an empty downgrade_timeout.txt into the RallaNex folder as
                            // the marker for an unanswered prompt. File.Create returns an open
                            // stream, which is closed at once so the file is not held.
                            File.Create(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RallaNex", "downgrade_timeout.txt")).Close();
                        }
                    });
                    expirationTimer.AutoReset = false;
                    expirationTimer.Enabled = true;
                }
                else if (fullPath.Name.Contains("downloading.txt"))
                {
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show downloading.txt notifier");

                    StreamReader sr = new StreamReader(File.OpenRead(e.FullPath));

                    //ReadLines
                    while (sr.EndOfStream == false)
                    {
                        sr.ReadLine();
                    }
                    sr.Close();
                    // Each download marker restarts the clock and the bar from zero.
                    seconds = 0;
                    progress = 0;

                    // The progress toast is shown only when appId is set; the ticker below starts
                    // either way.
                    if (string.IsNullOrEmpty(appId) == false)
                    {
                        // Toast unique identifiers
                        string tag = "ImageSwitching";
                        string group = "AlviLor";

                        var content = new ToastContentBuilder()
                            .AddText("ZalriNex")
                            .AddVisualChild(new AdaptiveProgressBar()
                            {
                                Title = "RallaNex firmware image switching in progress",
                                Value = new BindableProgressBarValue("progressValue"),
                                ValueStringOverride = new BindableString("progressValueString"),
                                Status = new BindableString("progressStatus"),
                            })
                            .GetToastContent().GetXml();

                        Windows.UI.Notifications.ToastNotification toastNotification = new Windows.UI.Notifications.ToastNotification(content);
                        // Later Update calls find this toast by the same tag "ImageSwitching" and
                        // group "AlviLor"; both must stay identical in every place they are used.
                        toastNotification.Tag = tag;    // Assign the toast an Tag and Group ID so we can find it later
                        toastNotification.Group = group;
                        // The three Data keys must match the names bound in the progress bar
                        // above; Update later replaces their values without rebuilding the toast.
                        toastNotification.Data = new NotificationData();
                        toastNotification.Data.Values["progressValue"] = "0.0";
                        toastNotification.Data.Values["progressValueString"] = "00:00";
                        toastNotification.Data.Values["progressStatus"] = "Downloading...";
                        toastNotification.Data.SequenceNumber = 0;
                        var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                        notifier.Show(toastNotification);
                    }

                    if (timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }

                    // A 1000 ms period with AutoReset true fires every second until a later marker
                    // event disposes the timer.
                    timer = new System.Timers.Timer(1000);
                    timer.Elapsed += new System.Timers.ElapsedEventHandler((object se, System.Timers.ElapsedEventArgs ev) =>
                    {
                        // Toast unique identifiers
                        string tag = "ImageSwitching";
                        string group = "AlviLor";

                        NotificationData data = new NotificationData();

                        // Post-increment shows the current count and then advances it, so the
                        // first tick shows 00:00 again, like the initial toast, and the next shows
                        // 00:01.
                        var elapsed = new TimeSpan(0, 0, seconds++);
                        // Only the minutes and seconds parts are printed, so past an hour the
                        // hours are dropped: 3725 seconds shows as 02:05.
                        string time = string.Format("{0:00}:{1:00}", elapsed.Minutes, elapsed.Seconds);
                        data.Values["progressValueString"] = time;
                        // 0.99 / 0.008 is about 124 ticks, so the bar reaches its cap after
                        // roughly two minutes: tick 123 gives 0.984, and tick 124 gives 0.992,
                        // which is clamped to 0.99.
                        progress += 0.008; // 2 minute
                        if (progress >= 0.99)
                        {
                            progress = 0.99;
                        }
                        // Invariant culture keeps a dot as the decimal mark, so the value is
                        // written as "0.016" and not "0,016" on locales with a decimal comma.
                        data.Values["progressValue"] = progress.ToString(CultureInfo.InvariantCulture);

                        // Update
                        var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                        notifier.Update(data, tag, group);
                    });
                    timer.AutoReset = true;        // 반복 실행
                    timer.Enabled = true;          // Timer 시작
                }
                else if (fullPath.Name.Contains("end.txt"))
                {
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show end.txt notifier");

                    // Any line of the end marker containing "modem" marks the end of a modem
                    // settings update rather than an image switch, which changes the toasts shown.
                    bool isModemSettingUpdate = false;
                    try
                    {
                        using (StreamReader sr = new StreamReader(e.FullPath))
                        {
                            string str = string.Empty;
                            while((str=sr.ReadLine()) != null)
                            {
                                if (str.Contains("modem") == true)
                                {
                                    isModemSettingUpdate = true;
                                    break;
                                }
                            }
                            sr.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // An unreadable marker is treated as the end of an image switch.
                        isModemSettingUpdate = false;
                    }

                    // For an image switch, the progress toast is finished: bar at 1.0, status
                    // "Download completed", and a time one second past the last tick's. A
                    // completion toast follows.
                    if (isModemSettingUpdate == false)
                    {
                        // Toast unique identifiers
                        string tag = "ImageSwitching";
                        string group = "AlviLor";

                        NotificationData data = new NotificationData();
                        var elapsed = new TimeSpan(0, 0, seconds++);
                        string time = string.Format("{0:00}:{1:00}", elapsed.Minutes, elapsed.Seconds);
                        data.Values["progressValueString"] = time;
                        data.Values["progressStatus"] = "Download completed";
                        data.Values["progressValue"] = "1.0";

                        // Update
                        var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                        notifier.Update(data, tag, group);

                        var builder = new ToastContentBuilder();

                        var content = builder.AddArgument("action", "viewConversation")
                                        .AddArgument("conversationId", 9813)
                                        .AddText("ZalriNex")
                                        .AddText("Image switching complete. RallaNex adapter is rebooting.")
                                        .GetToastContent().GetXml();

                        var toast = new ToastNotification(content);
                        // The completion toast reuses the notifier created for the update.
                        notifier.Show(toast);
                    }
                    else
                    {
                        // For a modem settings update, the progress toast is left as it is and
                        // only the reboot message is shown.
                        var builder = new ToastContentBuilder();

                        var content = builder.AddArgument("action", "viewConversation")
                                        .AddArgument("conversationId", 9813)
                                        .AddText("ZalriNex")
                                        .AddText("RallaNex adapter is rebooting.")
                                        .GetToastContent().GetXml();

                        var toast = new ToastNotification(content);

                        var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                        notifier.Show(toast);
                    }
                }
                else if (fullPath.Name.Contains("rebooted.txt"))
                {
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show rebooted.txt notifier");

                    try
                    {
                        var builder = new ToastContentBuilder();

                        var content = builder.AddArgument("action", "viewConversation")
                                        .AddArgument("conversationId", 9813)
                                        .AddText("ZalriNex")
                                        .AddText("RallaNex adapter boot up complete.")
                                        .GetToastContent().GetXml();
                        var toast = new ToastNotification(content);

                        var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                        notifier.Show(toast);
                    }
                    catch (Exception ex)
                    {
                    }
                }
                else if (fullPath.Name.Contains("no_device.txt"))
                {
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show no_device.txt notifier");

                    var builder = new ToastContentBuilder();

                    var content = builder.AddArgument("action", "viewConversation")
                                    .AddArgument("conversationId", 9813)
                                    .AddText("ZalriNex")
                                    .AddText("RallaNex adapter may be removed. The image switching is cancelled.")
                                    .GetToastContent().GetXml();
                    var toast = new ToastNotification(content);

                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);
                }
                else if (fullPath.Name.Contains("failed.txt") && !fullPath.Name.Contains("factory_update_failed.txt"))
                {
                    // Reached for any name containing "failed.txt" except the efs and factory
                    // failure markers, which have their own branches.
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show failed.txt notifier");

                    var builder = new ToastContentBuilder();

                    var content = builder.AddArgument("action", "viewConversation")
                                    .AddArgument("conversationId", 9813)
                                    .AddText("ZalriNex")
                                    .AddText("Image switching failed.")
                                    .GetToastContent().GetXml();
                    var toast = new ToastNotification(content);

                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);
                }
                else if (fullPath.Name.Contains("mismatch.txt"))
                {
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show mismatch.txt notifier");

                    var builder = new ToastContentBuilder();

                    var content = builder.AddArgument("action", "viewConversation")
                                    .AddArgument("conversationId", 9813)
                                    .AddText("ZalriNex")
                                    .AddText("Firmware version is mismatch. RallaNex adapter will be reset.")
                                    .GetToastContent().GetXml();
                    var toast = new ToastNotification(content);

                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);
                }
                else if (fullPath.Name.Contains("factory_has_updated.txt"))
                {
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show factory_has_updated.txt notifier");

                    var builder = new ToastContentBuilder();

                    var content = builder.AddArgument("action", "viewConversation")
                                    .AddArgument("conversationId", 9813)
                                    .AddText("ZalriNex")
                                    .AddText("Single SKU has been updated.")
                                    .GetToastContent().GetXml();
                    var toast = new ToastNotification(content);

                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);
                }
                else if (fullPath.Name.Contains("factory_update_completed.txt"))
                {
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show factory_update_completed.txt notifier");

                    var builder = new ToastContentBuilder();

                    var content = builder.AddArgument("action", "viewConversation")
                                    .AddArgument("conversationId", 9813)
                                    .AddText("ZalriNex")
                                    .AddText("Single SKU update completed.")
                                    .GetToastContent().GetXml();
                    var toast = new ToastNotification(content);

                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);
                }
                else if (fullPath.Name.Contains("factory_update_failed.txt"))
                {
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show factory_update_failed.txt notifier");

                    var builder = new ToastContentBuilder();

                    var content = builder.AddArgument("action", "viewConversation")
                                    .AddArgument("conversationId", 9813)
                                    .AddText("ZalriNex")
                                    .AddText("Single SKU update failed.")
                                    .GetToastContent().GetXml();
                    var toast = new ToastNotification(content);

                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);
                }
                else if (fullPath.Name.Contains("del_test_profile.txt"))
                {
                    WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] Show del_test_profile.txt notifier");

                    var builder = new ToastContentBuilder();

                    var content = builder.AddArgument("action", "viewConversation")
                                    .AddArgument("conversationId", 9813)
                                    .AddText("ZalriNex")
                                    .AddText("Module configuration")
                                    .GetToastContent().GetXml();
                    var toast = new ToastNotification(content);

                    var notifier = ToastNotificationManager.CreateToastNotifier(appId);
                    notifier.Show(toast);
                }
                // The pause and delete run after every event, whether or not a branch matched; a
                // failed delete reaches the log through the catch below.
                Thread.Sleep(300);
                File.Delete(e.FullPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);

                // Errors go both to the console and to the daily log.
                WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] {ex.Message}");
                WriteLog($"[{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff")}] {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Reuses the first registered AppUserModelId whose name contains "AlviLor-". Otherwise it
        /// creates "AlviLor-" plus 16 random characters under the current user's Classes hive in
        /// HKEY_USERS.
        /// </summary>
        private void GetAppId()
        {
            // Reads the merged Classes root in the registry view matching the operating system's
            // bitness.
            var appIdRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

            var subKeyNames = appIdRoot.OpenSubKey("AppUserModelId").GetSubKeyNames();

            // The first name containing "AlviLor-" wins, so with several registrations the result
            // follows registry enumeration order.
            foreach (var subKeyName in subKeyNames)
            {
                if (subKeyName.Contains("AlviLor-"))
                {
                    appId = subKeyName;
                    return;
                }
            }

            // 16 characters drawn from a 60-character set give a new id: "AlviLor-" followed by 16
            // letters and digits.
            var randomString = GenRandomString(16);

            if (String.IsNullOrEmpty(randomString) == false)
            {
                appId = "AlviLor-" + randomString;

                var userRoot = RegistryKey.OpenBaseKey(RegistryHive.Users,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

                var classesKey = string.Empty;
                // Takes the current user's Classes hive (<SID>_Classes) under HKEY_USERS; if it is
                // not listed, classesKey stays empty and the key is created at the HKEY_USERS root.
                foreach (var user in userRoot.GetSubKeyNames())
                {
                    if (user.Equals(WindowsIdentity.GetCurrent().User?.Value + "_Classes", StringComparison.OrdinalIgnoreCase))
                    {
                        classesKey = user;
                        break;
                    }
                }

                // CreateSubKey makes any missing keys along the path and returns the new or
                // existing key with write access.
                var rkApp = Microsoft.Win32.Registry.Users.CreateSubKey(classesKey + "\\AppUserModelId\\" + appId, RegistryKeyPermissionCheck.ReadWriteSubTree);
                // DisplayName "AlviLor" is what the constructor's cleanup matches on. The id
                // created here escapes that cleanup only because its name starts with "AlviLor".
                rkApp.SetValue("IconUri", iconPath, RegistryValueKind.String);
                rkApp.SetValue("DisplayName", "AlviLor", RegistryValueKind.String);
                rkApp.SetValue("IconBackgroundColor", "FFDDDDDD", RegistryValueKind.String);
            }
            else
            {
                appId = "C:\\";
            }
        }

        /// <summary>
        /// Builds a string of Length characters, each drawn independently from chars.
        /// </summary>
        private string GenRandomString(int Length)
        {
            // 60 characters: the lowercase letters without l, the uppercase letters without I, and
            // the ten digits.
            string chars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ0123456789";
            char[] arr = new char[Length];
            Random rnd = new Random();

            for (int i = 0; i < Length; i++)
            {
                arr[i] = chars[rnd.Next(0, chars.Length)];
            }
            return new string(arr);
        }

        /// <summary>
        /// Handles the Yes and No buttons of the downgrade prompt. Either answer cancels the
        /// pending timeout before writing its own marker, and an answer after the timeout writes
        /// nothing, so the service never sees both an answer and a timeout for one prompt.
        /// </summary>
        private void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat e)
        {
            // Parses the activation string into key-value pairs; only the "action" key is read.
            ToastArguments toastArgs = ToastArguments.Parse(e.Argument);

            string val;
            // Holding the same lock as the timeout makes the pending-prompt check and the marker
            // write one step relative to it.
            lock (expirationLock)
            {
                // No pending prompt: the timeout or an earlier answer has already taken it.
                if (expirationTimer == null)
                {
                    return;
                }

                // Any other action value writes nothing and leaves the timeout running.
                if (toastArgs.TryGetValue("action", out val) && val == "downgrade_agree")
                {
                    if (expirationTimer != null)
                    {
                        expirationTimer.Dispose();
                        expirationTimer = null;
                    }

                    // Written into the RallaNex folder, the same place the watcher reads, and
                    // closed at once so the file is not held.
                    File.Create(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RallaNex", "downgrade_agree.txt")).Close();
                }
                else if (toastArgs.TryGetValue("action", out val) == true && val == "downgrade_disagree")
                {
                    if (expirationTimer != null)
                    {
                        expirationTimer.Dispose();
                        expirationTimer = null;
                    }

                    File.Create(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RallaNex", "downgrade_disagree.txt")).Close();
                }
            }
        }

        /// <summary>
        /// One log file per calendar day, "ZalriNex yyyy-MM-dd.txt" under RallaNex\Logs in
        /// ProgramData; each call appends one line.
        /// </summary>
        private void WriteLog(string str)
        {
            // The date in the name is taken on each call in local time, so entries roll over to a
            // new file at local midnight.
            String logPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\RallaNex\Logs\ZalriNex " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            List<string> val = new List<string>();
            val.Add(str);
            Write(logPath, val);
        }

        /// <summary>
        /// Appends each string as its own line, creating the parent folder first. A line that fails
        /// to write is dropped without notice, and the rest are still tried.
        /// </summary>
        private void Write(string fileName, List<string> vs)
        {
            var parent = Directory.GetParent(fileName);
            if (Directory.Exists(parent.FullName) == false)
            {
                Directory.CreateDirectory(parent.FullName);
            }

            foreach (var x in vs)
            {
                try
                {
                    // The writer is opened in append mode for each line and disposed right after,
                    // so the file is not kept open between log calls.
                    using (var w = new StreamWriter(fileName, true))
                    {
                        w.WriteLine(x);
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }
    }
}
