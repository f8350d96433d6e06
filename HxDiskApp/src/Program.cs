/*
 * Starts the service. It parses the port and passwords from the command line, reruns the invoice
 * assistant opener on a background task, and serves the socket until a console line is read.
 */
using HxDiskApp.reponse;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace HxDiskApp
{
    class Program
    {
        static void Main(string[] args)
        {
            bool isDebug = false;
            ReqInfo req = ReqInfo.ReadFromArgs(args);

            if (isDebug)
            {
                req = ReqInfo.Test();
            }

            if (req == null)
            {
                Console.Write("error|args error");
                return;
            }

            Task.Factory.StartNew(() =>
            {
                // The loop never exits; each pass waits 1 s after the native call returns.
                while (true)
                {
                    Console.Write("begin open invoice assistan");
                    HxHelper.OpenInvoiceAssistant(req.DiskPassword, req.KeyPassword);
                    Console.Write("OpenInvoiceAssistant error");
                    Thread.Sleep(1000);
                }
            });

            SocketChannel channel = new SocketChannel();
            SocketChannel.UseDebug = isDebug;
            channel.BeginListen(req);
            Console.ReadLine();
        }
    }

}
