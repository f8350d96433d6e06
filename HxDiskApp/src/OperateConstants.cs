/*
 * Business codes passed as nBuzCode to the native AisinoBusiness call. They are separate from the
 * socket-level OperateType values; for example, OperateType.RemainInvoice 7 leads to 0x0304 in
 * GetInvoiceCount.
 */
namespace HxDiskApp
{
    public class OperateConstants
    {
        // 开具发票
        public static uint OpenInvoice = 0x203;

        // 发票查询
        public static uint SearchInvoice = 0x201;

        // 发票打印
        public static uint PrintInvoice = 0x207;

        // 发票打印清单
        public static uint PrintInvoiceBill = 0x307;

        // 发票作废操作
        public static uint InvoiceInvalid = 0x020C;

        // 发票痕迹管理
        public static uint InvoiceMessage = 0x0209;

        // 库存发票产看
        public static uint RemainInvoice = 0x0304;

        // 获取税局信息
        public static uint GetTaxAuthorityCode = 0x306;

        // 初始化开票软件相关信息
        public static uint InitInvoiceMessage = 0x0501;

    }

}
