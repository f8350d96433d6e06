/*
 * Dispatches each socket request to the invoicing components and serialises the reply as JSON.
 * DealCmd reads the operate code, then either reads the tax card number, tax code or name straight
 * from the native object, or sends a business-code JSON through PutData, which makes up to five
 * attempts. The native object pointer is created lazily once and held in a static field that every
 * call shares. SearchRemain and GetInvoiceCount build the stock query on top of PutData, and
 * InitInvoiceMessage pushes a fixed table of prompt texts.
 */
using HxDiskApp.reponse;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace HxDiskApp
{
    public class HxHelper
    {
        /// <summary>
        /// Pointer from CreateObj, kept for the life of the process; IntPtr.Zero means it has not
        /// been created yet.
        /// </summary>
        public static IntPtr artFuncUtil = IntPtr.Zero;

        /// <summary>
        /// 处理字符串
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static string DealCmd(string msg)
        {
            try
            {
                BaseInfo baseIno = ReadReceived.GetBaseInfo(msg);
                RespBaseInfo baseResult = RespBaseInfo.GetDefault();

                bool succeed = false;
                string errMsg = "";

                //查询发票剩余数量
                if (baseIno.operate == OperateType.RemainInvoice)
                {
                    var result = SearchRemain(out succeed, out errMsg);
                    string strResult = JsonConvert.SerializeObject(result);
                    return strResult;
                }
                else if (baseIno.operate == OperateType.OpenInvoice)
                {
                    DetailInfo detailIno = ReadReceived.GetDetailInfo(msg);
                    if (detailIno != null)
                    {
                        // msg is reused as the out parameter, so PutData's error text replaces the
                        // request text here. Only the raw native result string goes back, wrapped
                        // in data.
                        string strResult = PutData(detailIno.data, OperateConstants.OpenInvoice, detailIno.queueId, out msg);
                        RespDetail detailResult = new RespDetail() { data = strResult };
                        string strDetailResult = JsonConvert.SerializeObject(detailResult);
                        return strDetailResult;
                    }
                }
                else if (baseIno.operate == OperateType.InitInvoiceMessage)
                {
                    // On failure baseResult keeps its default ret -1 "no exec".
                    if (HxHelper.InitInvoiceMessage())
                    {
                        baseResult.WriteSucceed();
                    }
                }
                else if (baseIno.operate == OperateType.QueryTaxCardNumber)
                {
                    string data = HxHelper.GetTaxCardNumber();
                    return JsonConvert.SerializeObject(new RespDetail() { data = data });
                }
                else if (baseIno.operate == OperateType.QueryTaxCode)
                {
                    string data = HxHelper.GetTaxCode();
                    return JsonConvert.SerializeObject(new RespDetail() { data = data });
                }
                else if (baseIno.operate == OperateType.QueryName)
                {
                    string data = HxHelper.GetName();
                    return JsonConvert.SerializeObject(new RespDetail() { data = data });
                }
                else
                {
                    baseResult.msg = msg;
                }
                string outStr = JsonConvert.SerializeObject(baseResult);
                return outStr;

            }
            catch (Exception ex)
            {
                SocketChannel.ShowMsg(ex.Message);
            }

            return "{\"ret\":-100,\"msg\":\"error\"}";
        }

        /// <summary>
        /// 查询库存
        /// </summary>
        /// <returns></returns>
        public static RespRemain SearchRemain(out bool succeed, out string msg)
        {
            string fplxdm = "026";

            string content = "{\"queueId\":\"" + Guid.NewGuid().ToString("N") + "\",\"fplxdm\":\"" + fplxdm + "\"}";
            string sbtid = "";

            int num = GetInvoiceCount(content, sbtid, out succeed, out msg);
            RespRemain remain = new RespRemain();
            if (succeed)
            {
                remain.WriteSucceed();
                remain.remain = num;
                return remain;
            }
            else
            {
                remain.WriteFailed(msg);
                return remain;
            }
        }

        /// <summary>
        /// Creates the native object on first access and returns the same pointer afterwards.
        /// </summary>
        private static IntPtr ArtFuncUtil
        {
            get
            {
                if (HxHelper.artFuncUtil == IntPtr.Zero)
                {
                    HxCom hxCom = new HxCom();
                    HxHelper.artFuncUtil = hxCom.CreateJspObj();
                }
                return artFuncUtil;
            }
        }

        /// <summary>
        /// Returns sb's text after the native call fills it; the call's bool result is not
        /// consulted.
        /// </summary>
        public static string GetTaxCardNumber()
        {
            HxCom hxCom = new HxCom();
            StringBuilder sb = new StringBuilder();
            hxCom.GetTaxCardNumber(ArtFuncUtil, ref sb);
            return sb.ToString();
        }

        public static string GetTaxCode()
        {
            HxCom hxCom = new HxCom();
            StringBuilder sb = new StringBuilder();
            hxCom.GetTaxCode(ArtFuncUtil, ref sb);
            return sb.ToString();
        }

        public static string GetName()
        {
            HxCom hxCom = new HxCom();
            StringBuilder sb = new StringBuilder();
            hxCom.GetName(ArtFuncUtil, ref sb);
            return sb.ToString();
        }

        public static bool OpenInvoiceAssistant(string diskPassWord, string keyPassWord)
        {
            HxCom hxCom = new HxCom();

            int result = hxCom.OpenInvoiceAssistant(ArtFuncUtil, diskPassWord, keyPassWord);
            //成功开启，返回1；失败，返回0.
            if (result == 1)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Makes up to five attempts. An empty result sets a generic failure reply and tries again.
        /// A null parse, or a reply with no ret field, ends the loop and that reply is returned as
        /// is. A ret of 10001 stops at once with a wait-for-login message. Any other ret sleeps 1.2
        /// s and tries again, and on the last attempt a 20001 adds a restart message. For example,
        /// 20001 five times in a row means five sleeps, about 6 s, and the fifth reply is returned.
        /// A reply that is not valid JSON throws out of this method.
        /// </summary>
        public static string PutData(string inputStr, uint bussinessId, string queueId, out string msg)
        {
            HxResultInfo hxResultInfo = new HxResultInfo();
            string hxResultCode = string.Empty;

            HxCom hxCom = new HxCom();

            string result = "";
            msg = "";
            for (int i = 5; i > 0; i--)
            {
                result = hxCom.AisinoBusiness(bussinessId, inputStr);

                if (!string.IsNullOrEmpty(result))
                {
                    hxResultInfo = JsonConvert.DeserializeObject<HxResultInfo>(result);
                    if (hxResultInfo != null && !string.IsNullOrEmpty(hxResultInfo.Ret))
                    {
                        // The "-" prefix turns the native code into the suffix shown in user
                        // messages, so 10001 becomes -10001.
                        hxResultCode = "-" + hxResultInfo.Ret;
                        if (hxResultInfo.Ret == "10001")
                        {
                            msg = "通信失败，请等待开票软件登录并初始化完毕。如果还报错，请联系110处理。" + hxResultCode;
                            break;
                        }
                        if (i == 1)
                        {
                            if (hxResultInfo.Ret == "20001")
                            {
                                msg = "通信失败，请重新启动开票软件。如果还报错，请联系110处理。" + hxResultCode;
                            }
                        }
                        Thread.Sleep(1200);
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    msg = "调用接口异常";
                    result = "{\"msg\" : \"调用接口异常，请确认开票软件版本后重试。\",\"result\" : \"false\",\"ret\" : 9999 }";
                }
            }
           
            return result;
        }


        /// <summary>
        /// Succeeds only when the reply has data with a non-empty fplxdm and a count that parses as
        /// an int. For example, count "50" gives 50 and true, while a missing count gives 0 and
        /// false. Exceptions, such as a reply that is not JSON, end up in msg.
        /// </summary>
        public static int GetInvoiceCount(string inputStr, string queueId, out bool succeed, out string msg)
        {
            succeed = false;
            int retNum = 0;
            try
            {
                string resultStr = PutData(inputStr, OperateConstants.RemainInvoice, queueId, out msg);
                SearchInvoiceModel result = JsonConvert.DeserializeObject <SearchInvoiceModel>(resultStr);
                if (result != null && result.data != null && !string.IsNullOrEmpty(result.data.fplxdm))
                {
                    if (int.TryParse(result.data.count, out retNum))
                    {
                        succeed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                msg = ex.Message;
            }

            return retNum;
        }

        public static void Initialize()
        {
            HxCom hxCom = new HxCom();
            hxCom.Initialize(ArtFuncUtil);
        }

        /// <summary>
        /// 初始化其它开票提示信息
        /// </summary>
        public static bool InitInvoiceMessage()
        {
            bool res = false;
            string JSONStringValue = GetRemarksInit();
            HxCom hxCom = new HxCom();
            //初始化提示信息            
            if (hxCom.AisinoBusiness(OperateConstants.InitInvoiceMessage, JSONStringValue).Contains("true"))
            {
                res = true;
            }
            return res;
        }
        /// <summary>
        /// Builds a JSON array of {tcd, msg} pairs that map native prompt identifiers to
        /// replacement texts. The lowercase names come from ReturnInfo's JsonProperty attributes.
        /// </summary>
        private static string GetRemarksInit()
        {
            List<ReturnInfo> list = new List<ReturnInfo>();
            list.Add(new ReturnInfo() { TCD = "TCD_1521_5", Msg = "金税盘授权失败，请重新插盘。" });
            list.Add(new ReturnInfo() { TCD = "TCD_161_5", Msg = "可开发票数量已满。-708" });
            list.Add(new ReturnInfo() { TCD = "TCD_768_5", Msg = "离线开票时间超限，请等待所有发票上传后重试。-706" });
            list.Add(new ReturnInfo() { TCD = "TCD_457_25", Msg = "已超过单张发票开票金额限额。-707" });
            list.Add(new ReturnInfo() { TCD = "TCD_701_5", Msg = "金税盘处于报税期，不能开票。-710" });
            list.Add(new ReturnInfo() { TCD = "TCD_248_5", Msg = "有票种没有完成征期抄报税，不能继续开票。-711" });
            return JsonConvert.SerializeObject(list);
        }
    }

    public class ReturnInfo
    {
        [JsonProperty("tcd")]
        public string TCD { get; set; }

        [JsonProperty("msg")]
        public string Msg { get; set; }
    }
}
