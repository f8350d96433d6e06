/*
 * Runs a TCP server on the loopback address. One background thread accepts connections, and each
 * connection gets its own background thread. That thread collects bytes until they form a complete
 * JSON value, hands the text to HxHelper.DealCmd and writes the reply back as raw UTF-8. ShowMsg
 * prints only when the static UseDebug flag is set.
 */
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

        /// <summary>
        /// Because it binds to loopback, only local processes can connect. A bind failure, such as
        /// a port already in use, is only reported through ShowMsg, and no accept thread starts.
        /// </summary>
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
                using Socket socketSend = o as Socket;
                // Holds up to 3 MiB per request; received counts the bytes kept from earlier reads
                // of the same request.
                byte[] buffer = new byte[3 * 1024 * 1024];
                int received = 0;
                while (true)
                {
                    int length = socketSend.Receive(buffer, received, buffer.Length - received, SocketFlags.None);
                    if (length == 0)
                    {
                        break;
                    }
                    received += length;
                    // Decoding the whole prefix each time, not just the new bytes, keeps a
                    // multi-byte UTF-8 character intact when it is split across two reads.
                    string msg = Encoding.UTF8.GetString(buffer, 0, received);
                    //一条请求可能分几次收到，收齐一个完整的 JSON 再处理
                    if (!IsWholeJson(msg))
                    {
                        continue;
                    }
                    // Resetting the count lets the next request reuse the buffer from the start.
                    received = 0;
                    ShowMsg(socketSend.RemoteEndPoint + ":" + msg);

                    string resultStr = HxHelper.DealCmd(msg);

                    ShowMsg("result:" + resultStr);

                    // The reply is sent with no length prefix or delimiter.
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

        /// <summary>
        /// 括号都已闭合（字符串里的不算）
        /// </summary>
        private static bool IsWholeJson(string msg)
        {
            int depth = 0;
            bool inString = false;
            for (int i = 0; i < msg.Length; i++)
            {
                char c = msg[i];
                if (inString)
                {
                    if (c == '\\')
                    {
                        i++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                }
                else if (c == '"')
                {
                    inString = true;
                }
                else if (c == '{' || c == '[')
                {
                    depth++;
                }
                else if (c == '}' || c == ']')
                {
                    depth--;
                }
            }
            return depth <= 0 && !inString;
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
