/*
 * Represents one server connection for data binding. It holds an HttpClient aimed at the server's
 * base URI, polls command/getStatus to fill status, summary and connected state, and raises
 * PropertyChanged so bound views update. Ping drives the polling: it refreshes on every call while
 * connected and backs off through retryDelays while not, and a successful poll resets the backoff.
 * Credentials come from saved Logins entries or SetAuth, and ApplyAuthHeader attaches them before
 * each command call. Device lists, arming and device switching are further GET commands whose JSON
 * is read by small regex and bracket-counting helpers, with UI collections updated through the
 * application dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.IO;
using AgentNotifications.Properties;

namespace AgentNotifications
{
    public class ClientConnection : INotifyPropertyChanged
    {
        public HttpClient client;
        /// <summary>
        /// Backoff delays in seconds used by Ping while disconnected, indexed by retryIndex; the
        /// last entry repeats once the index reaches the end.
        /// </summary>
        public int[] retryDelays = new int[] { 1, 2, 4, 8, 30 };
        /// <summary>
        /// Ping caps this at the last slot, and a successful Refresh or SetAuth puts it back to 0.
        /// </summary>
        public int retryIndex = 0;
        public bool connected = false;
        public string unique;
        /// <summary>
        /// Updated by discovery when the same address is announced again over mDNS.
        /// </summary>
        public DateTime LastMDNSPing = DateTime.UtcNow;
        public Uri url;
        public string name;
        public bool isLocal = false;
        public bool isRemote = false;
        public bool isSecure = false;
        public Status status = Status.NoConnect;
        /// <summary>
        /// Placed after "Basic" in the Authorization header as it stands; null or empty sends no
        /// header.
        /// </summary>
        public string Auth;
        string _summary;
        bool _needsAuth = false;
        string _pendingUsername = "";
        /// <summary>
        /// Start time of the latest Refresh, compared with the backoff delay in Ping; MinValue lets
        /// the first disconnected Ping retry at once.
        /// </summary>
        DateTime _lastPing = DateTime.MinValue;
 
        BitmapImage _preview = new BitmapImage();
 
        /// <summary>
        /// Filled by LoadDevicesAsync with views first, then cameras, and changed only on the
        /// dispatcher thread because bound controls observe it.
        /// </summary>
        public ObservableCollection<DeviceModel> Devices { get; } = new ObservableCollection<DeviceModel>();

        public bool needsAuth { get { return _needsAuth; } }
        public string PendingUsername { get { return _pendingUsername; } set { _pendingUsername = value; Notify("PendingUsername"); } }

  
        public string ToolTipText { get { return isLocal ? LocRm.GetString("thispc") : null; } }
        public string BackColor { get { return isLocal ? "#1a3a1a" : "#202020"; } }
       
        public BitmapImage Preview { get { return _preview; } }
        public string Address { get { return client?.BaseAddress?.ToString() ?? LocRm.GetString("unknown"); } }
        public string DeviceName { get { return name; } }
        public string Summary { get { return _summary; } }
        public bool IsArmed { get { return status == Status.Armed; } }
        public string ArmIcon { get { return status == Status.Armed ? "Unlock" : "Lock"; } }
        public string StatusIcon { get { switch (status) { case Status.Armed: return "Lock"; case Status.Disarmed: return "Unlock"; default: return "CircleOutlineNotch"; } } }
        public bool SpinStatus { get { return status == Status.NoConnect || status == Status.NotRunning; } }
        public Visibility NeedsAuthVisibility { get { return _needsAuth ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility ConnectedVisibility { get { return connected ? Visibility.Visible : Visibility.Collapsed; } }
        public Visibility DisconnectedVisibility { get { return connected ? Visibility.Collapsed : Visibility.Visible; } }

        public event PropertyChangedEventHandler PropertyChanged;
    
        public enum Status { Armed, NotRunning, Disarmed, NoConnect }

        public ClientConnection(Uri uri)
        {
            url = uri;
            name = uri.AbsoluteUri;
            isLocal = IsLocalIpAddress(uri);
            var logins = Settings.Default.Logins;
            for (var i = 0; i < logins.Count; i++)
            {
                if (logins[i].StartsWith(name + "="))
                {
                    try
                    {
                        Auth = logins[i].Substring(name.Length + 1);
                    }
                    catch
                    {
                        Auth = null;
                    }
                    if (!String.IsNullOrWhiteSpace(Auth))
                    {
                        break;
                    }
                    else
                    {
                        Auth = null;
                        break;
                    }
                   
                }

            }
            client = new HttpClient { BaseAddress = uri };
            // Applies to every request on this client, so a silent server fails a poll after 5
            // seconds and the connection shows as disconnected.
            client.Timeout = TimeSpan.FromMilliseconds(5000);
            // Not awaited; Refresh catches its own errors.
            _ = Refresh();
        }

        /// <summary>
        /// Resets backoff so the next disconnected Ping retries after the shortest delay, and
        /// clears the pending username and the login prompt. The credential is not written to
        /// settings here.
        /// </summary>
        public void SetAuth(string auth)
        {
            Auth = auth;
            retryIndex = 0;
            PendingUsername = "";
            SetNeedsAuth(false);
        }

        /// <summary>
        /// Removes every saved entry for this URI and persists settings; stepping the index back
        /// keeps the loop from skipping the entry that slides into the removed slot.
        /// </summary>
        public void ClearAuth()
        {
            Auth = null;
            var col = Settings.Default.Logins;
            for (var i = 0; i < col.Count; i++)
            {
                if (col[i].StartsWith(url.AbsoluteUri + "="))
                {
                    col.RemoveAt(i);
                    i--;
                }
            }
            Settings.Default.Save();
        }

        public void Close()
        {
            try { client?.Dispose(); } catch { }
        }

        /// <summary>
        /// Any failure, including a 401 or another error status, ends in one shared path that marks
        /// the connection NoConnect with a summary asking for login when the server wanted
        /// credentials, or for a firewall check otherwise. On success UpdateStatus sets status and
        /// summary, and the thumbnail is refreshed if the tray popup is open.
        /// </summary>
        async Task Refresh()
        {
            bool ex_thrown = false;
            try
            {
                // Recorded before the request so Ping measures backoff from when the attempt
                // began.
                _lastPing = DateTime.UtcNow;
                ApplyAuthHeader();

                var response = await client.GetAsync("command/getStatus");
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    SetNeedsAuth(true);
                    // Thrown only to reach the shared failure handling below with _needsAuth
                    // already set.
                    throw new ApplicationException("unauthorized");
                }
                else
                {
                    SetNeedsAuth(false);
                    // Other error statuses fail the refresh too, rather than being read as a status.
                    response.EnsureSuccessStatusCode();
                    string value = await response.Content.ReadAsStringAsync();
                    UpdateStatus(value);
                    retryIndex = 0;
                }
            }
            catch
            {
                ex_thrown = true;
            }
          
            if (!ex_thrown) { 
                try
                {
                    // The returned task is not awaited; thumbnail loading continues on its own.
                    Application.Current?.Dispatcher.Invoke<Task>(RefreshThumbnailIfVisible);
                }
                catch { }
            }
            
            if (ex_thrown)
            {
                status = Status.NoConnect;
                _summary = _needsAuth ? LocRm.GetString("needslogin") : LocRm.GetString("checkfirewall");
                connected = false;
                NotifyAll();
            }
            
        }

        async Task RefreshThumbnailIfVisible()
        {
            if (App.tbi?.TrayPopup?.IsVisible ?? false)
            {
                await RefreshThumbnail();
            }
        }

        /// <summary>
        /// Missing fields keep name and unique unchanged and count as "0"; armed is true only for
        /// the exact text "true". Example:
        /// {"name":"Office","armed":true,"devices":3,"active":1,"recording":0} gives name "Office",
        /// status Armed and a summary reading armed • 3 devices, 1 active, 0 recording in localized
        /// words.
        /// </summary>
        void UpdateStatus(string response)
        {
            var d = ParseJsonObject(response);

            name = d.TryGetValue("name", out var n) ? n : name;
            unique = d.TryGetValue("unique", out var u) ? u : unique;
            connected = true;

            var armedStr = d.TryGetValue("armed", out var an) ? an : null;
            var armed = armedStr == "true";
            status = armed ? Status.Armed : Status.Disarmed;
            var devices = d.TryGetValue("devices", out var dv) ? dv : "0";
            var active = d.TryGetValue("active", out var av) ? av : "0";
            var rec = d.TryGetValue("recording", out var rv) ? rv : "0";
            _summary = (armed ? LocRm.GetString("armed") : LocRm.GetString("disarmed")) +
                       " • " + devices + " " + LocRm.GetString("devices") + ", " + active + " " + LocRm.GetString("active") + ", " + rec + " " + LocRm.GetString("Recording");

            NotifyAll();
        }

        /// <summary>
        /// Sends disarm when the last polled status is armed and arm otherwise; on success starts a
        /// Refresh to read the server's new state. HTTP errors and exceptions return false.
        /// </summary>
        public async Task<bool> ToggleArmAsync()
        {
            try
            {
                ApplyAuthHeader();
                var path = IsArmed ? "command/disarm" : "command/arm";
                var response = await client.GetAsync(path);
                if (response.IsSuccessStatusCode)
                {
                    _ = Refresh();   
                }
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Views come from the "views" array and cameras from "objectList" in one reply; a failed
        /// call or exception leaves the current list untouched.
        /// </summary>
        public async Task LoadDevicesAsync()
        {
            try
            {
                ApplyAuthHeader();
                var response = await client.GetAsync("command/getObjects");
                if (!response.IsSuccessStatusCode) return;

                var json = await response.Content.ReadAsStringAsync();
                var views = ParseViewList(json);
                var cameras = ParseCameraList(json);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Devices.Clear();
                    foreach (var d in views) Devices.Add(d);
                    foreach (var d in cameras) Devices.Add(d);
                });
            }
            catch { }
        }

        /// <summary>
        /// Switches the device off if enabled and on otherwise, flipping the local Enabled flag on
        /// the UI thread only after the server accepts the call.
        /// </summary>
        public async Task<bool> ToggleDeviceAsync(DeviceModel device)
        {
            try
            {
                ApplyAuthHeader();
                var path = device.Enabled
                    ? $"command/switchOff?oid={device.Id}&ot={device.OType}"
                    : $"command/switchOn?oid={device.Id}&ot={device.OType}";
                var response = await client.GetAsync(path);
                if (response.IsSuccessStatusCode)
                    Application.Current.Dispatcher.Invoke(() => device.Enabled = !device.Enabled);
                return response.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// <summary>
        /// Disconnected retries wait until the time since _lastPing exceeds the current delay, then
        /// advance the index. Example: from index 0, retries come after more than 1, 2, 4 and 8
        /// seconds, then every 30 seconds until a success resets the index.
        /// </summary>
        public void Ping()
        {
            if (!connected)
            {          
                if ((DateTime.UtcNow - _lastPing).TotalSeconds > retryDelays[retryIndex])
                {
                    retryIndex = Math.Min(retryIndex + 1, retryDelays.Length - 1);
                    _ = Refresh();
                }
            }
            else
            {
                _ = Refresh();
            }
        }

        /// <summary>
        /// An empty body keeps the previous preview and errors are swallowed. The request carries
        /// whatever Authorization header the last ApplyAuthHeader left on the client.
        /// </summary>
        public async Task RefreshThumbnail()
        {
            try
            {
                using (Stream file = await client.GetStreamAsync("grab.jpg?online=1&maintainAR=false&backColor=32,32,32&size=120x80"))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        await file.CopyToAsync(ms);
                        if (ms.Length != 0)
                        {
                            var bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            // OnLoad decodes the whole image during EndInit so the memory stream
                            // can be disposed, and Freeze lets the bitmap be used from other
                            // threads.
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            // CopyToAsync leaves the position at the end, so decoding needs a
                            // rewind to the first byte.
                            ms.Seek(0, SeekOrigin.Begin);
                            bitmap.StreamSource = ms;
                            bitmap.EndInit();
                            bitmap.Freeze();
                            _preview = bitmap;
                            Notify("Preview");                  
                        }
                    }
                }
            }
            catch
            {
            }
        }

        void SetNeedsAuth(bool value)
        {
            if (_needsAuth == value) return;
            _needsAuth = value;
            Notify("NeedsAuthVisibility");
            Notify("Summary");
        }

        /// <summary>
        /// Changes the client's default headers, so the choice holds for every later request on
        /// this client until called again.
        /// </summary>
        void ApplyAuthHeader()
        {
            if (!string.IsNullOrEmpty(Auth))
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Auth);
            else
                client.DefaultRequestHeaders.Authorization = null;
        }

        private void Notify(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// Address, ToolTipText and PendingUsername are not in this list and need their own
        /// notifications.
        /// </summary>
        private void NotifyAll()
        {
            string[] all = { "Summary", "DeviceName", "StatusIcon", "SpinStatus", "Preview", "ArmIcon", "IsArmed",
                 "NeedsAuthVisibility", "ConnectedVisibility", "DisconnectedVisibility", "BackColor" };
            foreach (var n in all) Notify(n);
        }

        /// <summary>
        /// True when the host resolves to a loopback address or to any address of this machine's
        /// host name; any resolution error gives false.
        /// </summary>
        static bool IsLocalIpAddress(Uri uri)
        {
            try
            {
                var hostIps = Dns.GetHostAddresses(uri.DnsSafeHost);
                var selfIps = Dns.GetHostAddresses(Dns.GetHostName());
                foreach (var hostIp in hostIps)
                {
                    if (IPAddress.IsLoopback(hostIp)) return true;
                    foreach (var selfIp in selfIps)
                    {
                        if (hostIp.Equals(selfIp)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Two regex passes over the whole text, so keys inside nested objects are collected too,
        /// and keys compare case-insensitively. Strings are read first; true, false and numbers are
        /// added only for keys not yet present, so a string wins when a key repeats. A number
        /// counts only when followed by a comma, whitespace or closing brace. Example:
        /// {"armed":true,"name":"A"} yields armed "true" and name "A".
        /// </summary>
        static Dictionary<string, string> ParseJsonObject(string json)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Regex.Matches(json, @"""(\w+)""\s*:\s*""([^""]*)"""))
                d[m.Groups[1].Value] = m.Groups[2].Value;
            foreach (Match m in Regex.Matches(json, @"""(\w+)""\s*:\s*(true|false|-?\d+(?:\.\d+)?)(?=[,\s\}])"))
                if (!d.ContainsKey(m.Groups[1].Value))
                    d[m.Groups[1].Value] = m.Groups[2].Value;
            return d;
        }

        /// <summary>
        /// Keeps only objects whose id parses to a nonzero integer and whose typeID is 2; a missing
        /// name becomes "Camera".
        /// </summary>
        static List<DeviceModel> ParseCameraList(string json)
        {
            var result = new List<DeviceModel>();
            var arr = ExtractJsonArray(json, "objectList");
            if (arr == null) return result;
            foreach (var obj in ExtractTopLevelObjects(arr))
            {
                if (obj.TryGetValue("id", out var idStr) && int.TryParse(idStr, out var id) && id != 0 &&
                    obj.TryGetValue("typeID", out var typeStr) && int.TryParse(typeStr, out var otype) && otype == 2)
                {
                    result.Add(new DeviceModel
                    {
                        Id = id,
                        OType = otype,
                        Name = obj.TryGetValue("name", out var n) ? n : "Camera",
                        IsView = false,
                        Enabled = true
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Id is the view's position in the array, which MjpegPath sends as viewIndex. Example:
        /// index 2 with a blank name gives "View 2", and a name of "5" gives "View 5".
        /// </summary>
        static List<DeviceModel> ParseViewList(string json)
        {
            var result = new List<DeviceModel>();
            var arr = ExtractJsonArray(json, "views");
            if (arr == null) return result;
            var objects = ExtractTopLevelObjects(arr);
            for (int i = 0; i < objects.Count; i++)
            {
                objects[i].TryGetValue("name", out var rawName);
                var name = string.IsNullOrWhiteSpace(rawName) ? $"View {i}"
                    : int.TryParse(rawName, out _) ? $"View {rawName}"
                    : rawName;
                result.Add(new DeviceModel { Id = i, Name = name, IsView = true, Enabled = true });
            }
            return result;
        }

        /// <summary>
        /// Counts bracket depth from the opening bracket to its match and returns that span; null
        /// when the key is absent or brackets never balance. Example: {"views":[[1],[2]]} with key
        /// "views" returns "[[1],[2]]".
        /// </summary>
        static string ExtractJsonArray(string json, string key)
        {
            var m = Regex.Match(json, @"""" + key + @"""\s*:\s*\[");
            if (!m.Success) return null;
            // The match ends just after the bracket, so this steps back onto it and the depth
            // count starts there.
            int start = m.Index + m.Length - 1;
            int depth = 0;
            for (int i = start; i < json.Length; i++)
            {
                if (json[i] == '[') depth++;
                else if (json[i] == ']') { if (--depth == 0) return json.Substring(start, i - start + 1); }
            }
            return null;
        }

        /// <summary>
        /// Counts brace depth and parses each outermost object, so keys of nested objects merge
        /// into their parent's dictionary. Square brackets are not counted, so objects inside an
        /// array are outermost here.
        /// </summary>
        static List<Dictionary<string, string>> ExtractTopLevelObjects(string json)
        {
            var result = new List<Dictionary<string, string>>();
            int depth = 0, start = -1;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '{') { if (depth++ == 0) start = i; }
                else if (c == '}') { if (--depth == 0 && start >= 0) { result.Add(ParseJsonObject(json.Substring(start, i - start + 1))); start = -1; } }
            }
            return result;
        }
    }
}
