/*
 * Reads an identity card through the native cardapi3.dll library and hands its fields back in a
 * Hashtable. ReadCardId opens the reader, has GetPersonMsgW fill a PERSONINFOW struct while
 * passing it a path to image.bmp in the application base directory, then reads that file as the
 * photo and deletes it, reformats the dates with ConvertDate and closes the reader. On any library
 * failure it returns the library's error text with ht set to null, otherwise "Success". Results
 * are kept in instance fields, so each call on the same object overwrites the previous card's
 * data.
 */
using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;

namespace IdSydeDor
{
    public class IDInterfaceInvoke
    {
        /// <summary>
        /// Filled in place by GetPersonMsgW on every read; the date strings below are derived from
        /// it.
        /// </summary>
        private PERSONINFOW person;
        private string sText;
        private byte[] img;
        private string birthday = "";
        private string validDate = "";

        [DllImport("cardapi3.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int OpenCardReader(int lPort, uint ulFlag, uint ulBaudRate);
        [DllImport("cardapi3.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int GetPersonMsgW(ref PERSONINFOW pInfo, string pszImageFile);
        [DllImport("cardapi3.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int CloseCardReader();
        [DllImport("cardapi3.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void GetErrorTextW(StringBuilder pszBuffer, uint dwBufLen);
        
        //获取身份证信息
        public string ReadCardId(string port, out Hashtable ht)
        {
            int res;
            Hashtable cardInfo = new Hashtable();
            // Capacity matches the length passed to GetErrorTextW, so the library never writes
            // past the buffer.
            StringBuilder bf = new StringBuilder(MaxErrorTextLen);
            // Each library call here treats a return of 0 as success; the reader is opened with
            // fixed arguments 0, 2 and 115200.
            res = OpenCardReader(0, 2, 115200);
            if (res == 0)
            {
                var image = System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase
                            + "image.bmp";
                res = GetPersonMsgW(ref this.person, image);
                if (res == 0)
                {
                    try
                    {
                        // Mode 1 turns "19900215" into "1990-02-15", which Convert.ToDateTime
                        // parses on the next line; a parse failure lands in the catch below.
                        this.birthday = this.ConvertDate(this.person.birthday, 1);
                        var birthday = Convert.ToDateTime(this.birthday + " 00:00:00");
                        // Produces a range such as "2010.01.01-2020.01.01", or "2010.01.01-长期"
                        // when the end date is that literal.
                        this.validDate = this.ConvertDate(this.person.validStart, 2) + "-";
                        this.validDate += this.ConvertDate(this.person.validEnd, 2);
                        // Only an exact match on "男" gives 1; every other value, including empty,
                        // gives 0.
                        short sex = this.person.sex == "男" ? (short)1 : (short)0;
                        // With a null name no keys are added, yet the method still closes the
                        // reader and returns "Success" with an empty table.
                        if (this.person.name != null)
                        {
                            if (!String.IsNullOrWhiteSpace(image))
                            {
                                img = System.IO.File.ReadAllBytes(image);
                                // The file is deleted right after reading so the next card's photo
                                // cannot be confused with this one.
                                System.IO.File.Delete(image);
                            }
                            cardInfo.Add("Name", this.person.name);
                            cardInfo.Add("Sex", sex);
                            cardInfo.Add("CertNo", this.person.cardId);
                            cardInfo.Add("Birthday", birthday);
                            cardInfo.Add("Address", this.person.address);
                            cardInfo.Add("Photo", img);
                        }
                    }
                    catch
                    {
                        // Closes the reader before rethrowing so a conversion or file error does
                        // not leave the device open.
                        CloseCardReader();
                        throw;
                    }
                }
                else
                {
                    GetErrorTextW(bf, MaxErrorTextLen);
                    this.sText = bf.ToString();
                    CloseCardReader();
                    ht = null;
                    return this.sText;
                }
            }
            else
            {
                // The reader never opened, so there is nothing to close here.
                GetErrorTextW(bf, MaxErrorTextLen);
                this.sText = bf.ToString();
                ht = null;
                return this.sText;
            }
            // The close result decides the outcome: if closing fails, the card data already read
            // is dropped and the error text returned.
            res = CloseCardReader();
            if (res == 0)
            {
                ht = cardInfo;
                return "Success";
            }
            else
            {
                GetErrorTextW(bf, MaxErrorTextLen);
                this.sText = bf.ToString();
                ht = null;
                return this.sText;
            }

        }
        
        /// <summary>
        /// Expects at least eight leading characters in year, month, day order; mode 1 joins them
        /// with dashes, mode 2 with dots, and anything shorter or any other mode yields "".
        /// </summary>
        private string ConvertDate(string str, int mode)
        {
            if (1 == mode)
            {
                if (str.Length >= 8)
                {
                    var year = str.Substring(0, 4);
                    var month = str.Substring(4, 2);
                    var days = str.Substring(6, 2);
                    return string.Format("{0}-{1}-{2}", year, month, days);
                }
            }
            else if (2 == mode)
            {
                // The "长期" check runs before the length test, as that value has fewer than eight
                // characters.
                if(str.Equals("长期")){
                    return "长期";
                }
                if(str.Length >= 8)
                {
                    var year = str.Substring(0, 4);
                    var month = str.Substring(4, 2);
                    var days = str.Substring(6, 2);
                    return string.Format("{0}.{1}.{2}", year, month, days);
                }
            }
            return "";
        }
        
        /// 错误信息字符串最大长度
        private const int MaxErrorTextLen = 32;
        
        /// 个人信息和证件认证数据
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 8)]
        public struct PERSONINFOW
        {
            /// <summary>
            /// Field order and each SizeConst, counted in UTF-16 characters, must match the native
            /// structure exactly, because the marshaller copies it by position.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string name;						//姓名

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
            public string sex;						//性别

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public string nation;					//民族

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public string birthday;					//生日

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 36)]
            public string address;					//住址

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string cardId;					//身份证号码

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string police;					//证件签发机关

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public string validStart;				//有效期起始日期

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public string validEnd;					//有效期结束日期

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
            public string sexCode;					//性别代码

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
            public string nationCode;				//民族代码

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 36)]
            public string appendMsg;				//国籍或地区代码
        }
    }
}
