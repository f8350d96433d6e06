/*
 * Defines the JSON shapes exchanged over the local socket. Incoming requests carry an integer
 * operate code, and some also carry a queue id and a data string. Replies carry a ret code and a
 * message. RespBaseInfo starts at ret -1 "no exec" and is set to 0 on success or -8 on failure.
 */
namespace HxDiskApp
{
    /// <summary>
    /// Values of the operate field in incoming requests, which HxHelper.DealCmd routes on. A code
    /// that DealCmd has no branch for gets a ret -1 reply.
    /// </summary>
    public class OperateType
    {
        //打开发票助手
        public const int OpenInvoice = 1;

        //查询发票
        public const int SearchInvoice = 2;

        //打印发票
        public const int PrintInvoice = 3;

        //打印发票清单
        public const int PrintInvoiceBill = 4;

        //当前发票信息
        public const int InvoiceMessage = 5;

        //发票作废
        public const int InvoiceInvalid = 6;

        //查询发票库存
        public const int RemainInvoice = 7;

        //获取税局信息
        public const int GetTaxAuthorityCode = 8;

        //初始化开票软件相关信息
        public const int InitInvoiceMessage = 9;

        //查询税控盘编号
        public const int QueryTaxCardNumber = 10;


        //查询企业税号码
        public const int QueryTaxCode = 11;

        //查询企业名
        public const int QueryName = 12;
    }

    public class BaseInfo
    {
        public int operate { get; set; }
    }

    public class DetailInfo
    {
        public int operate { get; set; }

        public string queueId { get; set; }

        public string data { get; set; }

    }

    public class RespBaseInfo
    {
        public int ret { get; set; }

        public string msg { get; set; }

        public static RespBaseInfo GetDefault()
        {
            return new RespBaseInfo() { ret = -1, msg = "no exec" };
        }

        public void WriteSucceed()
        {
            this.ret = 0;
            this.msg = "succeed";
        }

        public void WriteFailed(string msg)
        {
            this.ret = -8;
            this.msg = msg;
        }
    }

}
