/*
 * Wraps two native libraries: exported functions for the business-code JSON calls and the XML
 * front end, plus a native object whose methods are reached through its virtual method table.
 * CreateObj returns the object pointer. Each instance method then looks up a slot by index, turns
 * it into a delegate and calls it with that pointer as the this argument. AisinoBusiness shares
 * one large output buffer among all callers under a lock, so only one native business call runs at
 * a time.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace HxDiskApp
{
    public class HxCom
    {
        //发票调用接口
        [DllImport("artemis.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr CreateObj();

        /// <summary>
        /// The native side writes its JSON reply into the caller's byte array, and the two-argument
        /// wrapper below supplies a fixed-size buffer for it.
        /// </summary>
        [DllImport("artemis.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr AisinoBusiness(uint nBuzCode, string inputJson,
                                                [MarshalAs(UnmanagedType.LPArray)] byte[] outPutJson);

        //operateXmlFront
        [DllImport("atlas.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr OperateXmlFront(string sInputInfo);
        [DllImport("atlas.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern string InitFrontEnd();


        /// <summary>
        /// Each delegate matches one slot of the object's method table. The thiscall convention
        /// passes the object pointer as the hidden this argument.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate bool Artemis_InitializeHandler(IntPtr @this);
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate bool Artemis_UnInitializeHandler(IntPtr @this);
        //金税盘编码
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate bool Artemis_GetTaxCardNumberHandler(IntPtr @this, ref StringBuilder str);

        //企业税码
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate bool Artemis_GetTaxCodeHandler(IntPtr @this, ref StringBuilder str);

        //开票软件是否合法安装
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate bool Artemis_IsAvailableHandler(IntPtr @this);

        //开票软件文件版本
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate bool Artemis_IsAvailableVerHandler(IntPtr @this);

        //开票名称
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate bool Artemis_GetNameHandler(IntPtr @this, ref StringBuilder str);

        //打开发票助手
        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate int Artemis_OpenInvoiceAssistant(IntPtr @this, string DiskPassWord, string KeyPassWord);

        /// <summary>
        /// Output buffer for AisinoBusiness, allocated on first use and reused afterwards. jsLock
        /// guards both its creation and its contents.
        /// </summary>
        static byte[] byts = null;
        static readonly object jsLock = new object();

        /// <summary>
        /// Reads the table pointer stored at offset 0 of the object, then the entry at index
        /// method. On a 64-bit process slot 2 sits at byte offset 2 * 8 = 16; on 32-bit it sits at
        /// 8.
        /// </summary>
        private static T GetInterfaceMethod<T>(IntPtr ptrInterface, Int32 method)
        {
            return (T)(object)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(ptrInterface, 0),
                                    method * Marshal.SizeOf(typeof(IntPtr))), typeof(T));
        }

        public bool Initialize(IntPtr ptrFuncUtil)
        {
            return GetInterfaceMethod<Artemis_InitializeHandler>(ptrFuncUtil, 0).Invoke(ptrFuncUtil);
        }

        public IntPtr CreateJspObj()
        {
            return CreateObj();
        }

        /// <summary>
        /// Decodes the whole 2,048,000-byte buffer as UTF-8 and strips NUL characters; because the
        /// buffer is zeroed between calls, this leaves just the reply. A native exception is
        /// swallowed and an empty string is returned, which PutData treats as a failed call.
        /// </summary>
        public string AisinoBusiness(uint bussinessId, string inputJson)
        {
            string result = string.Empty;
            lock (jsLock)
            {
                if (byts == null)
                {
                    byts = new byte[2048 * 1000];
                }
                try
                {
                    AisinoBusiness(bussinessId, inputJson, byts);
                    result = Encoding.UTF8.GetString(byts);
                    result = result.Replace("\0", "");
                    return result;
                }
                catch (Exception)
                {

                }
                finally
                {
                    // Zeroing here stops a shorter reply from carrying the tail of a longer
                    // earlier one.
                    Array.Clear(byts, 0, byts.Length);
                }
            }
            return result;
        }

        public bool UnInitialize(IntPtr ptrFuncUtil)
        {
            return GetInterfaceMethod<Artemis_UnInitializeHandler>(ptrFuncUtil, 1).Invoke(ptrFuncUtil);
        }

        public bool GetTaxCardNumber(IntPtr ptrFuncUtil, ref StringBuilder str)
        {
            return GetInterfaceMethod<Artemis_GetTaxCardNumberHandler>(ptrFuncUtil, 2).Invoke(ptrFuncUtil, ref str);
        }

        public bool GetTaxCode(IntPtr ptrFuncUtil, ref StringBuilder str)
        {
            return GetInterfaceMethod<Artemis_GetTaxCodeHandler>(ptrFuncUtil, 3).Invoke(ptrFuncUtil, ref str);
        }

        public bool IsAvaliableVer(IntPtr ptrFuncUtil)
        {
            return GetInterfaceMethod<Artemis_IsAvailableHandler>(ptrFuncUtil, 4).Invoke(ptrFuncUtil);
        }

        public bool GetName(IntPtr ptrFuncUtil, ref StringBuilder str)
        {
            return GetInterfaceMethod<Artemis_GetNameHandler>(ptrFuncUtil, 5).Invoke(ptrFuncUtil, ref str);
        }

        /// <summary>
        /// Slot 6 returns an int, which HxHelper.OpenInvoiceAssistant compares against 1.
        /// </summary>
        public int OpenInvoiceAssistant(IntPtr ptrFuncUtil, string diskPassWord, string keyPassWord)
        {
            return GetInterfaceMethod<Artemis_OpenInvoiceAssistant>(ptrFuncUtil, 6).Invoke(ptrFuncUtil, diskPassWord, keyPassWord);
        }

        /// <summary>
        /// service入口
        /// </summary>
        /// <param name="inxml"></param>
        /// <returns></returns>
        public string GetOperateXml(string inxml)
        {
            try
            {
                // The native string is copied into a managed string with ANSI decoding. Exceptions
                // go back to the caller, and a full collection runs after every call.
                return Marshal.PtrToStringAnsi(OperateXmlFront(inxml));
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                GC.Collect();
            }
        }

    }

}
