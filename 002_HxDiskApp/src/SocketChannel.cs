using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HxDiskApp
{
    public class SocketChannel
    {
        private ReqInfo reqInfo;

        public static bool UseDebug = false;

        public void BeginListen(ReqInfo req)
        {
            try
            {
                reqInfo = req;
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Loopback, req.Port);
                socket.Bind(ipEndPoint);
                ShowMsg("监听成功!");
                socket.Listen(10);
                Thread threadAccept = new Thread(Listen) { IsBackground = true };
                threadAccept.Start(socket);
            }
            catch (Exception ex)
            {
                ShowMsg(ex.Message);
            }
        }

        private Socket socketSend;

        private void Listen(object o)
        {
            try
            {
                Socket serverSocket = o as Socket;
                while (true)
                {
                    socketSend = serverSocket.Accept();
                    ShowMsg(socketSend.RemoteEndPoint.ToString() + ":连接成功!");
                    Thread threadReceived = new Thread(Received) { IsBackground = true };
                    threadReceived.Start(socketSend);
                }
            }
            catch (Exception)
            {
            }
        }

        private void Received(object o)
        {
            try
            {
                Socket socketSend = o as Socket;
                while (true)
                {
                    byte[] buffer = new byte[3 * 1024 * 1024];
                    int length = socketSend.Receive(buffer);
                    if (length == 0)
                    {
                        break;
                    }
                    string msg = Encoding.UTF8.GetString(buffer, 0, length);
                    ShowMsg(socketSend.RemoteEndPoint + ":" + msg);

                    string resultStr = HxHelper.DealCmd(msg);

                    ShowMsg("result:" + resultStr);

                    Send(socketSend, resultStr);
                }
            }
            catch (Exception)
            {

            }
        }

        private void Send(Socket socket, string str)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(str);
            socket.Send(buffer);
        }

        public static void ShowMsg(string msg)
        {
            if (UseDebug)
            {
                Console.WriteLine(msg);
            }
        }

    }
}
