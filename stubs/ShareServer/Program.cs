// 共享服务端的替身（stand-in）：真正的服务端是另一个程序，这里拿不到。
// 它只做发现应答：收到 MELVIMEX_DISCOVER 就回一条 MELVIMEX_SERVER 报文；
// 不创建 SMB 共享，也不提供手机访问页面。
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ShareServer
{
    public static class Program
    {
        private const int DiscoveryPort = 9999;
        private const string DiscoveryRequest = "MELVIMEX_DISCOVER";

        // 用法：ShareServer <文件夹> [共享名] [手机端口] [FULL|READ]
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("用法：ShareServer <文件夹> [共享名] [手机端口] [FULL|READ]");
                return 1;
            }
            string path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0]));
            string shareName = args.Length > 1 ? args[1] : Path.GetFileName(path);
            string port = args.Length > 2 ? args[2] : "";
            string perm = args.Length > 3 ? args[3] : "READ";

            using (var server = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryPort)))
            {
                Console.WriteLine("正在监听 UDP " + DiscoveryPort + "，共享：" + path);
                while (true)
                {
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data;
                    try
                    {
                        data = server.Receive(ref remote);
                    }
                    // Windows 上对方端口已关闭时，下一次接收会报错，忽略即可
                    catch (SocketException) { continue; }
                    if (Encoding.UTF8.GetString(data).Trim() != DiscoveryRequest) continue;

                    string reply = "MELVIMEX_SERVER|" + Environment.MachineName + "|" + LocalAddressToward(remote) + "|"
                        + shareName + "|" + path + "|" + port + "|" + perm;
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    server.Send(bytes, bytes.Length, remote);
                    Console.WriteLine("已应答 " + remote + "：" + reply);
                }
            }
        }

        // 本机朝向请求方的 IPv4 地址（UDP 连接不发送数据，只选路由）
        private static string LocalAddressToward(IPEndPoint remote)
        {
            using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                probe.Connect(remote);
                return ((IPEndPoint)probe.LocalEndPoint).Address.ToString();
            }
        }
    }
}
