// Stand-in for the resident document tracking service (電子文書追跡管理サービス), which can't be had
// here. It holds none of the service's data: it prints each datagram that RCM sends and answers the
// sender with one line made from it, then ends after terminate or abort.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace 文書追跡管理サービス
{
    class Program
    {
        static void Main(string[] args)
        {
            UdpClient udp = new UdpClient(2222);
            IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
            Console.WriteLine("document service stand-in listening on UDP port 2222.");
            while (true)
            {
                Byte[] bytedata = udp.Receive(ref remoteEndPoint);
                string rectext = Encoding.UTF8.GetString(bytedata, 0, bytedata.Length);
                Console.WriteLine(rectext);
                // 時刻|PC名|COMND|バージョン|コマンド(|引数)
                string[] part = rectext.Split(new char[] { '|' }, 6);
                string command = part.Length > 5 ? part[4] + " " + part[5] : part[4];
                Byte[] sendBytes = Encoding.UTF8.GetBytes(command + " accepted from " + part[1]);
                udp.Send(sendBytes, sendBytes.Length, remoteEndPoint);
                if (part[4] == "terminate" || part[4] == "abort") break;
            }
            udp.Close();
        }
    }
}
