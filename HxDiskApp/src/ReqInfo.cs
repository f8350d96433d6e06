/*
 * Holds the listen port and the two passwords given on the command line.
 */
namespace HxDiskApp
{
    public class ReqInfo
    {
        public int Port { get; set; }
        public string DiskPassword { get; set; }

        public string KeyPassword { get; set; }

        public static ReqInfo Test()
        {
            return new ReqInfo()
            {
                Port = 9987,
                DiskPassword = "123456",
                KeyPassword = "12345678"
            };
        }

        /// <summary>
        /// Needs at least three arguments, and a first argument of exactly four characters that
        /// parses to a positive int. For example, "9987" gives port 9987 and "0080" gives 80, while
        /// "80", "abcd" or "-123" give null.
        /// </summary>
        public static ReqInfo ReadFromArgs(string[] args)
        {
            if (args.Length < 3)
            {
                return null;
            }
            string str = args[0];
            if (str.Length != 4)
            {
                return null;
            }
            int port = 0;
            int.TryParse(str, out port);
            if (port < 1)
            {
                return null;
            }
            return new ReqInfo()
            {
                Port = port,
                DiskPassword = args[1],
                KeyPassword = args[2]
            };
        }
    }
}
