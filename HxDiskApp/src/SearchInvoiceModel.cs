/*
 * Shape of the stock-query reply. count arrives as a string, and GetInvoiceCount parses it.
 */
namespace HxDiskApp
{
    public class Data
    {
        public string fplxdm { get; set; }

        public string fpdm { get; set; }

        public string fphm { get; set; }

        public string count { get; set; }
    }

    public class SearchInvoiceModel
    {
        public Data data { get; set; }

        public string result { get; set; }

        public string ret { get; set; }

        public string msg { get; set; }
    }

}
