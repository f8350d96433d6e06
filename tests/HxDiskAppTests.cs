/*
 * Runs the built HxDiskApp as a child process and talks to it over TCP with JSON requests chosen
 * by operate. The program gets a port and the disk and key passwords as arguments, and the
 * ARTEMIS_DISK file and the stub library folder through its environment. Expected values come from
 * the key=value lines of the stub's disk.txt, read through Disk. App gives each instance its own
 * port from a shared counter, retries until the program listens, and ends it by writing a line to
 * its standard input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// Starts the built HxDiskApp as a user does, with the stand-in of artemis.dll (stubs/artemis), and asks it over TCP.
public class HxDiskAppTests
{
    /// <summary>
    /// FindStub climbs parent folders from the output directory until it finds stubs/artemis, so
    /// that folder must exist above it.
    /// </summary>
    static readonly string Stub = FindStub(AppContext.BaseDirectory);
    static readonly string ShippedDisk = Path.Combine(Stub, "disk.txt");
    static int nextPort = 9400;

    static string FindStub(string dir)
    {
        string stub = Path.Combine(dir, "stubs", "artemis");
        return Directory.Exists(stub) ? stub : FindStub(Path.GetDirectoryName(dir));
    }

    static string Disk(string key)
    {
        // Returns the text after the first "key=" line, so "count=5" gives "5" for count. First
        // throws if no line has the key.
        return File.ReadLines(ShippedDisk).First(l => l.StartsWith(key + "=")).Substring(key.Length + 1);
    }

    static Process Start(string disk, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "HxDiskApp"), args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        info.Environment["ARTEMIS_DISK"] = disk;
        // Makes the dynamic loader search the stub folder, so the program loads the library found
        // there.
        info.Environment["LD_LIBRARY_PATH"] = Stub;
        return Process.Start(info);
    }

    sealed class App : IDisposable
    {
        /// <summary>
        /// The increment is atomic, so Apps created by parallel tests get distinct ports, starting
        /// at 9401.
        /// </summary>
        public readonly int Port = Interlocked.Increment(ref nextPort);
        public readonly Process Process;

        public App(string disk = null, string diskPassword = null)
        {
            // The arguments go in the order port, disk password, key password. Both passwords
            // default to the values in disk.txt.
            Process = Start(disk ?? ShippedDisk, Port.ToString(), diskPassword ?? Disk("diskpassword"), Disk("keypassword"));
        }

        // Sends the request's parts with a pause between them.
        public JObject Ask(params string[] request)
        {
            // Connection failures are retried every 200 ms. Once the 20 second deadline passes,
            // the when filter no longer matches and the SocketException reaches the test.
            for (DateTime deadline = DateTime.Now.AddSeconds(20); ; Thread.Sleep(200))
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", Port);
                    NetworkStream stream = client.GetStream();
                    for (int i = 0; i < request.Length; i++)
                    {
                        if (i > 0) Thread.Sleep(300);
                        stream.Write(Encoding.UTF8.GetBytes(request[i]));
                    }
                    byte[] buffer = new byte[65536];
                    // A single read of up to 64 KiB must hold the whole answer as one JSON object.
                    return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer)));
                }
                catch (SocketException) when (DateTime.Now < deadline) { }
            }
        }

        // Asks for the stock until the software has logged in.
        public int Remain()
        {
            for (DateTime deadline = DateTime.Now.AddSeconds(20); ; Thread.Sleep(200))
            {
                JObject answer = Ask("{\"operate\":7}");
                // A ret of 0 carries the stock. After the deadline the assertion fails and shows
                // the program's last msg.
                if ((int)answer["ret"] == 0) return (int)answer["remain"];
                Assert.True(DateTime.Now < deadline, (string)answer["msg"]);
            }
        }

        // Sends the invoice in two parts, as a large one arrives.
        public JObject Invoice(string queueId)
        {
            string invoice = "{\"fplxdm\":\"" + Disk("fplxdm") + "\",\"gfmc\":\"购方\"}";
            // The invoice is itself a JSON string placed inside data, so serializing escapes its
            // quotes.
            string request = JsonConvert.SerializeObject(new { operate = 1, queueId, data = invoice });
            // Splitting at character 40 makes the program join a request that comes in two writes.
            JObject answer = Ask(request.Substring(0, 40), request.Substring(40));
            // The answer's data is again JSON text, so it is parsed a second time.
            return JObject.Parse((string)answer["data"]);
        }

        public void Dispose()
        {
            Process.StandardInput.WriteLine();
            // An empty line asks the program to exit. It is killed if it is still running after 10
            // seconds.
            if (!Process.WaitForExit(10000)) Process.Kill();
        }
    }

    [Theory]
    [InlineData("9401", "123456")]
    [InlineData("99401", "123456", "12345678")]
    public void BadArgumentsPrintAnError(params string[] args)
    {
        using Process app = Start(ShippedDisk, args);
        Assert.True(app.WaitForExit(10000));
        // The two cases are a missing argument and port 99401, which is above the TCP maximum of
        // 65535. The output must match exactly, with no line ending.
        Assert.Equal("error|args error", app.StandardOutput.ReadToEnd());
    }

    [Fact]
    public void RemainAnswersTheDiskCountAndALineEndsTheProgram()
    {
        // The test ends this App itself with the input line instead of using Dispose.
        var app = new App();
        Assert.Equal(int.Parse(Disk("count")), app.Remain());
        app.Process.StandardInput.WriteLine();
        Assert.True(app.Process.WaitForExit(10000));
    }

    [Fact]
    public void WrongPasswordsNeverLogIn()
    {
        using var app = new App(diskPassword: "000000");
        JObject answer = app.Ask("{\"operate\":7}");
        Assert.Equal(-8, (int)answer["ret"]);
        Assert.Equal("通信失败，请等待开票软件登录并初始化完毕。如果还报错，请联系110处理。-10001", (string)answer["msg"]);
    }

    [Fact]
    public void InvoicesTakeTheNextNumbersAndLowerTheStock()
    {
        using var app = new App();
        int before = app.Remain();
        JObject first = app.Invoice("q1"), second = app.Invoice("q2");
        Assert.Equal(Disk("fphm"), (string)first["data"]["fphm"]);
        // The numbers are compared as long, so the second invoice must be the first plus one.
        Assert.Equal(long.Parse(Disk("fphm")) + 1, long.Parse((string)second["data"]["fphm"]));
        Assert.Equal(before - 2, app.Remain());
    }

    [Fact]
    public void QueriesAnswerTheDiskValues()
    {
        using var app = new App();
        Assert.Equal(Disk("taxcardnumber"), (string)app.Ask("{\"operate\":10}")["data"]);
        Assert.Equal(Disk("taxcode"), (string)app.Ask("{\"operate\":11}")["data"]);
        Assert.Equal(Disk("name"), (string)app.Ask("{\"operate\":12}")["data"]);
    }

    [Fact]
    public void UnknownOperateAndTextThatIsNotJsonAreRefused()
    {
        using var app = new App();
        JObject unknown = app.Ask("{\"operate\":99}");
        Assert.Equal(-1, (int)unknown["ret"]);
        // An unknown operate is echoed back whole as msg.
        Assert.Equal("{\"operate\":99}", (string)unknown["msg"]);
        Assert.Equal("{\"ret\":-100,\"msg\":\"error\"}", app.Ask("not json").ToString(Formatting.None));
    }

    [Fact]
    public void PromptMessagesReachTheSoftware()
    {
        string empty = Path.GetTempFileName();
        // The multiline pattern rewrites only the count line, giving a copy of the disk with no
        // stock left.
        File.WriteAllText(empty, Regex.Replace(File.ReadAllText(ShippedDisk), "(?m)^count=.*$", "count=0"));
        using var app = new App(empty);
        // Waits until the program has logged in. The stock it returns is not used.
        app.Remain();
        JObject init = app.Ask("{\"operate\":9}");
        Assert.Equal(0, (int)init["ret"]);
        Assert.Equal("succeed", (string)init["msg"]);
        JObject refused = app.Invoice("q3");
        // Here ret comes back as the string "161" inside the invoice answer.
        Assert.Equal("161", (string)refused["ret"]);
        Assert.Equal("可开发票数量已满。-708", (string)refused["msg"]);
    }
}
