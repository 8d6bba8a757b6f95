/*
 * Runs a tray application for a Windows service named "Agent". At startup it reads a saved
 * language, then either opens the local web UI and quits (with /openlocal) or takes a global mutex
 * so only one instance stays alive and builds the tray icon and its localized menu. Discovery
 * events add ClientConnection entries to the shared static Clients collection on the UI thread. A
 * 2-second timer removes duplicate and stale clients, pings the rest, and refreshes the service
 * menu items and tooltip. Menu items open docs, start or stop the service through
 * AgentController.exe, switch language or quit.
 */
using FontAwesome.WPF;
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Timer = System.Timers.Timer;

namespace AgentNotifications
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held for the whole run; a second instance finds the name already created and exits.
        /// </summary>
        private static Mutex mutex;
        public static System.Drawing.Icon AgentIcon;
        private Timer pollTimer;
        /// <summary>
        /// Counts timer ticks since the last discovery requery; it is reset on reaching 3.
        /// </summary>
        private int tickCount;
        public static TaskbarIcon tbi;
        private MenuItem stopService;
        private MenuItem startService;
        private MenuItem remoteServers;
        /// <summary>
        /// Shared by the timer thread and the UI; every Add and Remove here is done inside
        /// Dispatcher.Invoke.
        /// </summary>
        public static ObservableCollection<ClientConnection> Clients { get; } = new ObservableCollection<ClientConnection>();
        private void App_Startup(object sender, StartupEventArgs e)
        {
            // Stays empty when lang.txt is missing; the empty value then goes to LocRm.Init and
            // into the lang= query.
            string lang = "";

            string langPath = AppContext.BaseDirectory+"lang.txt";
            if (File.Exists(langPath))
            {
                lang = File.ReadAllText(langPath);
            }

            // Arguments are trimmed and lower-cased, so "/OpenLocal " also matches; anything else
            // is ignored.
            for (int i = 0; i!=e.Args.Length;i++)
            {
                string arg = e.Args[i].Trim().ToLowerInvariant();
                switch (arg)
                {
                    case "/openlocal":
                        int port = 8090;
                        string portPath = AppContext.BaseDirectory + "Media/XML/current_port.txt";
                        if (File.Exists(portPath))
                        {
                            port = Convert.ToInt32(File.ReadAllText(portPath));
                        }
                        OpenHelper.Open( $"http://localhost:{port}/?lang=" + lang);
                        // Returns before the mutex is taken, so this path works even while another
                        // tray instance is running.
                        Current.Shutdown();
                        return;
                }
            }
            // The Global\ prefix makes the name shared across sessions, not just the current one.
            mutex = new Mutex(true, @"Global\AgentTrayApp", out var createdNew);
            if (!createdNew)
            {
                // Ends the process at once without running the normal shutdown path.
                Environment.Exit(0);
            }
            else
            {
                // Language must be set before Init, because InitMenus and the tooltip read
                // localized strings.
                LocRm.Init(lang);
                Init();
            }
        }

        private void Init()
        {
            tbi = new TaskbarIcon();
            using (var iconStream = GetResourceStream(new Uri("pack://application:,,,/icon.ico"))
                .Stream)
            {
                AgentIcon = new System.Drawing.Icon(iconStream);
            }

            tbi.TrayPopup = new Summary();
            tbi.ContextMenu = new ContextMenu();
            InitMenus();

            // Makes sure later code can add to Logins without a null check.
            if (AgentNotifications.Properties.Settings.Default.Logins==null)
                AgentNotifications.Properties.Settings.Default.Logins = new System.Collections.Specialized.StringCollection();

            tbi.Icon = GetIcon();
            tbi.TrayMouseDoubleClick += Tbi_TrayMouseDoubleClick;
            discovery.NewDevice += Discovery_NewDevice;
            discovery.Init();
            // System.Timers.Timer raises Elapsed on a pool thread, which is why the handler goes
            // through the dispatcher for UI and collection changes.
            pollTimer = new Timer(2000);
            pollTimer.Elapsed += PollTimer_Elapsed;
            pollTimer.Start();
        }


        /// <summary>
        /// Clears and rebuilds the whole menu, so it can be called again after a language change;
        /// the start/stop fields then point to new items whose visibility is set on the next tick.
        /// </summary>
        private void InitMenus()
        {
            tbi.ContextMenu.Items.Clear();

            var langmenu = new MenuItem
            {
                Header = LocRm.GetLangName(LocRm.Language),
                Icon = new FontAwesome.WPF.FontAwesome()
                    { Icon = FontAwesomeIcon.Language, FontSize = 16 }
            };
            
            // Each item keeps its language code in Tag for Language_Click.
            foreach (var lang in LocRm.Languages)
            {
                var languageItem = new MenuItem
                {
                    Header = LocRm.GetLangName(lang),
                    Tag=lang
                };
                languageItem.Click += Language_Click;
                langmenu.Items.Add(languageItem);
            }
            tbi.ContextMenu.Items.Add(langmenu);

            MenuItem mi;

            mi = new MenuItem
            {
                Header = LocRm.GetString("about"),
                Icon = new FontAwesome.WPF.FontAwesome()
                    {Icon = FontAwesomeIcon.InfoCircle, FontSize = 16}
            };
            mi.Click += Mi_About;
            tbi.ContextMenu.Items.Add(mi);

            mi = new MenuItem
            {
                Header = LocRm.GetString("userguide"),
                Icon = new FontAwesome.WPF.FontAwesome() { Icon = FontAwesomeIcon.Book, FontSize = 16 }
            };
            mi.Click += Mi_Userguide;
            tbi.ContextMenu.Items.Add(mi);
            tbi.ContextMenu.Items.Add(new Separator());

            stopService = new MenuItem
            {
                Header = LocRm.GetString("stopservice"),
                Icon = new FontAwesome.WPF.FontAwesome() { Icon = FontAwesomeIcon.Pause, FontSize = 16 }
            };
            stopService.Click += Mi_StopService;
            tbi.ContextMenu.Items.Add(stopService);

            startService = new MenuItem
            {
                Header = LocRm.GetString("startservice"),
                Icon = new FontAwesome.WPF.FontAwesome() { Icon = FontAwesomeIcon.Play, FontSize = 16 }
            };
            startService.Click += Mi_StartService;
            tbi.ContextMenu.Items.Add(startService);

            remoteServers = new MenuItem
            {
                Header = LocRm.GetString("remoteservers"),
                Icon = new FontAwesome.WPF.FontAwesome() { Icon = FontAwesomeIcon.Server, FontSize = 16 }
            };
            remoteServers.Click += RemoteServers_Click;
            tbi.ContextMenu.Items.Add(remoteServers);
            tbi.ContextMenu.Items.Add(new Separator());

            mi = new MenuItem
            {
                Header = LocRm.GetString("quittrayapp"),
                Icon = new FontAwesome.WPF.FontAwesome() { Icon = FontAwesomeIcon.Times, FontSize = 16 }
            };
            mi.Click += Mi_QuitTray;
            tbi.ContextMenu.Items.Add(mi);
        }

        private void Language_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                // The new language applies at once; writing lang.txt is best effort, so on failure
                // the choice lasts only for this run.
                LocRm.Init(mi.Tag as string);
                try
                {
                    File.WriteAllText(AppContext.BaseDirectory + "lang.txt", LocRm.Language);
                }
                catch (Exception)
                {
                    // ignored
                }

                InitMenus();
            }
        }

        private void RemoteServers_Click(object sender, RoutedEventArgs e)
        {
            var rs = new RemoteServers();
            rs.ShowDialog();
            // ShowDialog blocks until the dialog closes, so the forced requery sees any edited
            // server list.
            discovery.Requery(true);
        }

        private void Discovery_NewDevice(Uri addr, bool isRemote, bool isSecure)
        {
            // Uri equality skips URLs already listed; only new addresses create a connection.
            if (Clients.FirstOrDefault(p => p.url == addr) == null)
            {
                using (var mre = new ManualResetEvent(false))
                {
                    // The add runs on the UI thread while this thread waits on the event until it
                    // is done. A throwing ClientConnection constructor is swallowed and the device
                    // is not added.
                    Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            var cc = new ClientConnection(addr){isRemote = isRemote,isSecure = isSecure};
                            Clients.Add(cc);
                        }
                        catch
                        {
                            // ignored
                        }

                        mre.Set();
                    });
                    mre.WaitOne();
                }
            }

        }
        private void Tbi_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
                // Prefers the local client, then any connected one; with neither, OpenUI gets null
                // and does nothing.
                var obj = Clients.FirstOrDefault(p => p.isLocal);
                if (obj == null)
                    obj = Clients.FirstOrDefault(p => p.connected);

                OpenUI(obj);
        }

        public static void OpenUI(ClientConnection cc)
        {
            if (cc != null)
            {
                OpenHelper.Open(AppendParam(cc.url.AbsoluteUri, "lang=" + LocRm.Language));
            }
        }

        private static string AppendParam(string url, string param)
        {
            if (url.Contains("?"))
                return url + "&" + param;
            return url + "?" + param;
        }

        public static void OpenWebsite(string page = "")
        {
            OpenHelper.OpenDefault("https://www.agentvendor.example/" + page);
        }

        public static ClientConnection LocalClient
        {
            get { return Clients.FirstOrDefault(p => p.isLocal); }
        }

        public static System.Drawing.Icon GetIcon()
        {
            return AgentIcon;
        }
        private static string GetToolTipText()
        {
            var local = LocalClient;
            // A missing local client counts as NotRunning; every status other than NotRunning and
            // Disarmed shows "active".
            switch (local?.status ?? ClientConnection.Status.NotRunning)
            {
                case ClientConnection.Status.NotRunning:
                    return LocRm.GetString("notrunning");
                case ClientConnection.Status.Disarmed:
                    return LocRm.GetString("alertsdisabled");
                default:
                    return LocRm.GetString("active");
            }
        }

        private void PollTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopped during the work so ticks never overlap; restarted at the end, so the real
            // period is 2 s plus the work time.
            pollTimer.Stop();
            try
            {
                // First pass drops clients whose unique id appears more than once. index-- keeps
                // the next element, which shifts down, from being skipped. Example: A and B share
                // an id; at index 0 A sees two matches and is removed, B moves to index 0, sees
                // one and stays, so the last of a group survives.
                for (var index = 0; index < Clients.Count; index++)
                {
                    var client = Clients[index];
                    if (!String.IsNullOrEmpty(client.unique))
                    {
                        var sameUnique = Dispatcher.Invoke(() => Clients.ToList()).Where(p => p.unique == client.unique);
                        if (sameUnique.Count() > 1)
                        {
                            client.Close();
                            using (var mre = new ManualResetEvent(false))
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    Clients.Remove(client);
                                    mre.Set();
                                });
                                // Waits at most 500 ms for the UI-thread removal before moving on.
                                mre.WaitOne(500);
                            }

                            index--;
                        }
                    }
                }

                // Second pass closes and removes non-remote clients with no mDNS ping in the last
                // minute, and also drops their URL from discovery.discovered.
                for (var index = 0; index < Clients.Count; index++)
                {
                    var client = Clients[index];
                    if (client.isRemote)
                        continue;
                    if (client.LastMDNSPing < DateTime.UtcNow.AddMinutes(-1))
                    {
                        //stop this one..
                        client.Close();
                        using (var mre = new ManualResetEvent(false))
                        {
                            Dispatcher.Invoke(() =>
                            {
                                Clients.Remove(client);
                                mre.Set();
                            });
                            mre.WaitOne(500);
                            discovery.discovered.Remove(client.url);
                        }

                        index--;
                    }
                }
                
                // Pings a copy taken on the UI thread, where discovery adds clients meanwhile.
                foreach (var client in Dispatcher.Invoke(() => Clients.ToList()))
                {
                    client.Ping();
                }
            }
            catch (Exception)
            {
            }

            // Menu and tooltip changes must happen on the UI thread.
            Dispatcher.Invoke(() =>
            {
                tbi.Icon = GetIcon();
                var local = LocalClient;
                // Without an Agent service both items are hidden; otherwise Stop shows when the
                // local client is connected and Start shows in every other case.
                if (ServiceExists)
                {
                    if (local!=null && local.connected)
                    {
                        startService.Visibility = Visibility.Collapsed;
                        stopService.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        stopService.Visibility = Visibility.Collapsed;
                        startService.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    stopService.Visibility = Visibility.Collapsed;
                    startService.Visibility = Visibility.Collapsed;
                }

                tbi.ToolTipText = GetToolTipText();
            });
            // The mDNS query is re-sent every third tick, i.e. about every 6 seconds plus the time
            // the ticks take. The clients and known URLs are kept.
            tickCount++;
            if (tickCount >= 3)
            {
                tickCount = 0;
                discovery.Requery(false);
            }
            pollTimer.Start();
        }
        private bool ServiceExists
        {
            get
            {
                var services = ServiceController.GetServices();
                // Compares service names exactly and case-sensitively with "Agent", and enumerates
                // every service on each call, which here is every tick.
                return services.Any(serviceController => serviceController.ServiceName.Equals("Agent"));
            }
        }
        private void Mi_StopService(object sender, RoutedEventArgs e)
        {
            StopAgent();
        }

        /// <summary>
        /// Runs "AgentController.exe stop" and waits up to 10 s. Called from a menu click, this
        /// blocks the UI thread for that wait; any failure to start the process is ignored.
        /// </summary>
        public static void StopAgent()
        {
            const int timeoutMilliseconds = 10000;
            try
            {
                var psi = new ProcessStartInfo(AppContext.BaseDirectory + "AgentController.exe",
                    "stop");
                using (var p = Process.Start(psi))
                    p.WaitForExit(timeoutMilliseconds);
            }
            catch
            {
                // ignored
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {

        }

        /// <summary>
        /// Mirror of StopAgent with the "start" argument, the same 10 s wait and the same swallowed
        /// failures.
        /// </summary>
        public static void StartAgent()
        {
            const int timeoutMilliseconds = 10000;
            try
            {
                var psi = new ProcessStartInfo(AppContext.BaseDirectory + "AgentController.exe",
                    "start");
                using (var p = Process.Start(psi))
                    p.WaitForExit(timeoutMilliseconds);
            }
            catch
            {
                // ignored
            }
        }
        private void Mi_About(object sender, RoutedEventArgs e)
        {
            // Both help items build paths under LocRm.WebFolder, which lets the site serve a
            // language-specific folder.
            OpenWebsite(LocRm.WebFolder + "docs/agent/trayapp");
        }

        private void Mi_Userguide(object sender, RoutedEventArgs e)
        {
            OpenWebsite(LocRm.WebFolder + "docs/agent/");
        }

        private void Mi_StartService(object sender, RoutedEventArgs e)
        {
            StartAgent();
        }

        private void Mi_QuitTray(object sender, RoutedEventArgs e)
        {
            Current.Shutdown();
        }
    }
}
