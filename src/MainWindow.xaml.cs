/*
 * Finds file-share servers on the local network by UDP broadcast, lists them, and lets the user
 * open, copy or browse to the selected one. ScanAsync runs DiscoverServers on a background thread.
 * DiscoverServers sends the request to every address from GetBroadcastAddresses and collects
 * parsed replies as ServerInfo items until a time limit passes. The result list goes back to the
 * UI thread through the Dispatcher and is bound to lvServers. The action buttons are re-enabled
 * only by lvServers_SelectionChanged, and every action handler reads lvServers.SelectedItem as a
 * ServerInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FolderShareClient
{
    /// <summary>局域网服务端信息</summary>
    public class ServerInfo
    {
        public string MachineName { get; set; }
        public string IP { get; set; }
        public string ShareName { get; set; }
        public string SharePath { get; set; }
        public string Port { get; set; }
        public string PermText { get; set; }
        /// <summary>UNC 访问地址 \\IP\共享名</summary>
        public string UncPath { get { return "\\\\" + IP + "\\" + ShareName; } }

        /// <summary>
        /// Any value other than exactly "FULL", including null, is shown as read-only.
        /// </summary>
        public void SetPerm(string perm) { PermText = perm == "FULL" ? "完全控制" : "只读"; }
    }

    public partial class MainWindow : Window
    {
        private const int DiscoveryPort = 9999;
        private const string DiscoveryRequest = "MELVIMEX_DISCOVER";
        /// <summary>
        /// Read and written only on the UI thread, where the click handler and the dispatched
        /// callback run, so a second scan cannot start while one is in progress.
        /// </summary>
        private bool _scanning = false;

        public MainWindow()
        {
            InitializeComponent();
            LoadLogo();
            Loaded += (s, e) => ScanAsync();
        }

        private void LoadLogo()
        {
            try
            {
                imgLogo.Source = new BitmapImage(new Uri("pack://application:,,,/images/logo.png"));
            }
            catch { }
        }

        // 扫描局域网服务端
        private void ScanAsync()
        {
            if (_scanning) return;
            _scanning = true;
            // The action buttons stay disabled until a selection exists again, which happens at
            // the SelectedIndex assignment below or through a later user click.
            btnScan.IsEnabled = false;
            btnOpen.IsEnabled = false;
            btnCopy.IsEnabled = false;
            btnMobile.IsEnabled = false;
            txtStatus.Text = "正在扫描局域网，请稍候（约3秒）...";

            var thread = new Thread(() =>
            {
                List<ServerInfo> list = new List<ServerInfo>();
                string error = null;
                try
                {
                    list = DiscoverServers(3);
                }
                catch (Exception ex) { error = ex.Message; }

                // Controls may only be touched on the UI thread, so results and status updates are
                // posted back through the Dispatcher instead of being set from the worker thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // On failure the list is still the empty one created above, so the view is
                    // cleared rather than keeping stale results.
                    lvServers.ItemsSource = list;
                    _scanning = false;
                    btnScan.IsEnabled = true;
                    if (error != null)
                    {
                        txtStatus.Text = "扫描失败：" + error;
                        return;
                    }
                    if (list.Count == 0)
                        txtStatus.Text = "未发现服务端。请确认：\n1. 服务端电脑已运行《一键共享工具》并已开启共享\n2. 两台电脑在同一局域网（同一路由器）";
                    else
                    {
                        txtStatus.Text = "发现 " + list.Count + " 个服务端，选中后点【打开共享】或双击即可访问。";
                        // Selecting the first item raises SelectionChanged, which re-enables the
                        // Open, Copy and Mobile buttons; an empty list leaves them disabled.
                        lvServers.SelectedIndex = 0;
                    }
                }));
            });
            thread.IsBackground = true;
            thread.Start();
        }

        // 广播发现局域网服务端
        private List<ServerInfo> DiscoverServers(int seconds)
        {
            var foundList = new List<ServerInfo>();
            var foundKeys = new HashSet<string>();

            using (var client = new UdpClient())
            {
                client.EnableBroadcast = true;
                // Port 0 lets the OS choose a free local port, and servers reply to that port.
                client.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                // The 300 ms timeout makes Receive throw periodically, so the loop can recheck the
                // deadline; the loop therefore ends at most about 300 ms after it.
                client.Client.ReceiveTimeout = 300;

                byte[] req = Encoding.UTF8.GetBytes(DiscoveryRequest);
                foreach (string target in GetBroadcastAddresses())
                {
                    try
                    {
                        // A failed send to one address is ignored so the remaining addresses are
                        // still tried.
                        client.Send(req, req.Length, new IPEndPoint(IPAddress.Parse(target), DiscoveryPort));
                    }
                    catch { }
                }

                DateTime deadline = DateTime.Now.AddSeconds(seconds);
                while (DateTime.Now < deadline)
                {
                    try
                    {
                        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = client.Receive(ref remote);
                        string text = Encoding.UTF8.GetString(data).Trim();
                        // MELVIMEX_SERVER|机器名|IP|共享名|共享路径|端口[|权限]
                        string[] parts = text.Split('|');
                        // Replies with fewer than six fields or a different first field are
                        // skipped; Trim removes surrounding whitespace before the split.
                        if (parts.Length >= 6 && parts[0] == "MELVIMEX_SERVER")
                        {
                            // One server can answer both the limited broadcast and its subnet
                            // broadcast, so replies are deduplicated by the announced IP text plus
                            // the share name.
                            string key = parts[2] + "|" + parts[3];
                            if (!foundKeys.Contains(key))
                            {
                                foundKeys.Add(key);
                                ServerInfo info = new ServerInfo();
                                info.MachineName = parts[1];
                                IPAddress announced;
                                // If the announced IP cannot be parsed, the address the reply
                                // actually came from is used instead.
                                info.IP = IPAddress.TryParse(parts[2], out announced) ? announced.ToString() : remote.Address.ToString();
                                info.ShareName = parts[3];
                                info.SharePath = parts[4];
                                info.Port = parts[5];
                                // A reply without the optional seventh field is treated as
                                // read-only.
                                info.SetPerm(parts.Length > 6 ? parts[6] : "READ");
                                foundList.Add(info);
                            }
                        }
                    }
                    catch (SocketException) { }
                }
            }
            return foundList;
        }

        // 获取本机各网卡可用的广播地址
        private List<string> GetBroadcastAddresses()
        {
            var list = new List<string>();
            // The limited broadcast is always tried first, even when interface enumeration fails.
            list.Add("255.255.255.255");
            try
            {
                foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    foreach (var ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (ip.IPv4Mask == null) continue;
                        byte[] ipBytes = ip.Address.GetAddressBytes();
                        byte[] maskBytes = ip.IPv4Mask.GetAddressBytes();
                        if (ipBytes.Length != 4 || maskBytes.Length != 4) continue;
                        byte[] broadcast = new byte[4];
                        for (int i = 0; i < 4; i++)
                            broadcast[i] = (byte)(ipBytes[i] | (255 - maskBytes[i]));
                        string addr = broadcast[0] + "." + broadcast[1] + "." + broadcast[2] + "." + broadcast[3];
                        // Several adapters on the same subnet yield the same address, which is
                        // added only once.
                        if (!list.Contains(addr)) list.Add(addr);
                    }
                }
            }
            catch { }
            return list;
        }

        private void btnScan_Click(object sender, RoutedEventArgs e) { ScanAsync(); }

        private void btnOpen_Click(object sender, RoutedEventArgs e) { OpenSelected(); }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            ServerInfo info = lvServers.SelectedItem as ServerInfo;
            if (info == null) return;
            try
            {
                Clipboard.SetText(info.UncPath);
                txtStatus.Text = "已复制访问地址：" + info.UncPath;
            }
            catch (Exception ex)
            {
                MessageBox.Show("复制失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void btnMobile_Click(object sender, RoutedEventArgs e)
        {
            ServerInfo info = lvServers.SelectedItem as ServerInfo;
            if (info == null) return;
            int port;
            // Only a port that parses to 1–65535 counts as mobile access being enabled; an empty
            // or out-of-range value shows the hint instead.
            if (string.IsNullOrEmpty(info.Port) || !int.TryParse(info.Port, out port) || port <= 0 || port > 65535)
            {
                MessageBox.Show("该服务端没有开启手机访问。\n请在服务端程序里点【📱手机浏览器访问】后再试。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            IPAddress address;
            if (!IPAddress.TryParse(info.IP, out address))
            {
                MessageBox.Show("打开手机访问页面失败：地址无效", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            string url = new UriBuilder(Uri.UriSchemeHttp, address.ToString(), port, "/").Uri.AbsoluteUri;
            // UseShellExecute lets the OS hand the URL to the default browser instead of treating
            // it as an executable.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("打开手机访问页面失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void lvServers_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) { OpenSelected(); }

        private void lvServers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool has = lvServers.SelectedItem != null;
            btnOpen.IsEnabled = has;
            btnCopy.IsEnabled = has;
            btnMobile.IsEnabled = has;
        }

        // 打开共享（UNC 路径）
        private void OpenSelected()
        {
            ServerInfo info = lvServers.SelectedItem as ServerInfo;
            if (info == null) return;
            // An empty share name would produce a UNC path ending in a bare backslash, so the user
            // is told to create the share first.
            if (string.IsNullOrEmpty(info.ShareName))
            {
                MessageBox.Show("该服务端还没有创建共享。\n请在服务端电脑上选择文件夹并点击【一键开启共享】。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string unc = info.UncPath;
            try
            {
                // Quotes are stripped from the path and it is wrapped in quotes, so explorer
                // receives it as a single argument.
                Process.Start("explorer.exe", "\"" + unc.Replace("\"", "") + "\"");
                txtStatus.Text = "正在打开：" + unc;
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开共享失败：" + ex.Message + "\n\n地址：" + unc, "提示", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
