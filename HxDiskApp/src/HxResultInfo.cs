/*
 * Reply shape of native business calls. PutData compares the string Ret against fixed codes and
 * stops retrying when Ret is absent.
 */
namespace HxDiskApp
{
    public class HxResultInfo
    {
        [Newtonsoft.Json.JsonProperty("ret")]
        public string Ret { get; set; }

        [Newtonsoft.Json.JsonProperty("msg")]
        public string Message { get; set; }

        /// <summary>
        ///  false是出错了  true是正常
        /// </summary>
        [Newtonsoft.Json.JsonProperty("result")]
        public string Result { get; set; }

        [Newtonsoft.Json.JsonProperty("returnCode")]
        public string ResultCode { get; set; }



    }

}
