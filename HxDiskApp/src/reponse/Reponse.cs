/*
 * Reply shapes that add a data string or a stock count.
 */
namespace HxDiskApp.reponse
{
    public class RespDetail : RespBaseInfo
    {
        public string data { get; set; }
    }

    public class RespRemain : RespBaseInfo
    {
        public int remain { get; set; }
    }
}
