/*
 * Deserialises a request into the base or detail shape, returning null instead of throwing when
 * the text is not valid JSON.
 */
using Newtonsoft.Json;

namespace HxDiskApp
{
    public class ReadReceived
    {
        public static BaseInfo GetBaseInfo(string msg)
        {
            try
            {
                return JsonConvert.DeserializeObject<BaseInfo>(msg);
            }
            catch { }
            return null;
        }

        public static DetailInfo GetDetailInfo(string msg)
        {
            try
            {
                return JsonConvert.DeserializeObject<DetailInfo>(msg);
            }
            catch { }
            return null;
        }

    }
}
