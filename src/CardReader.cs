/*
 * A COM-visible Windows Forms user control that lets a COM host such as a script in a web page
 * list serial ports, check a registration code, and read, write and format cards. Almost every
 * card method builds a new RWCardBase from the str_Params string at the moment of the call and
 * returns that object's result unchanged, so the host must set str_Params before calling them.
 * GetCOMList and CheckRegCode do not use str_Params. The control also raises two argument-less
 * events through IMainFormEvents, and it answers IObjectSafety queries by matching the requested
 * interface ID against fixed strings.
 */
namespace CardReader
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using System.Management;
    using System.Security.Cryptography;
	using System.Drawing;
	
    /// <summary>
    /// The Guid fixes the class ID that hosts register and create. ClassInterfaceType.None with
    /// ComDefaultInterface means only IMainUserFunction is exposed as the default interface.
    /// ComSourceInterfaces makes the two events below visible to the host as IMainFormEvents.
    /// ProgId is the name that hosts use to create the control.
    /// </summary>
    [Guid("FD41E1DB-12BD-425B-8AAC-395788918742"), ClassInterface(ClassInterfaceType.None), ComDefaultInterface(typeof(IMainUserFunction)), ProgId("ActiveX.CardReader"), ComSourceInterfaces(typeof(IMainFormEvents)), ComVisible(true)]
    public class CardReader : UserControl, IMainUserFunction, IObjectSafety
    {
        /// <summary>
        /// These interface IDs must stay in uppercase braced form, because both safety methods
        /// compare them with riid.ToString("B").ToUpper(). An entry in any other form would never
        /// match, and the call would fall through to E_NOINTERFACE.
        /// </summary>
        private const string _IID_IDispatch = "{00020400-0000-0000-C000-000000000046}";
        private const string _IID_IDispatchEx = "{A6EF9860-C720-11D0-9337-00A0C90DCAA9}";
        private const string _IID_IPersistPropertyBag = "{37D84F60-42CB-11CE-8135-00AA004BB851}";
        private const string _IID_IPersistStorage = "{0000010A-0000-0000-C000-000000000046}";
        private const string _IID_IPersistStream = "{00000109-0000-0000-C000-000000000046}";
        /// <summary>
        /// These are the standard HRESULT failure codes written as signed 32-bit ints: E_FAIL is
        /// 0x80004005 and E_NOINTERFACE is 0x80004002.
        /// </summary>
        private const int E_FAIL = -2147467259;
        private const int E_NOINTERFACE = -2147467262;
        /// <summary>
        /// The two safety methods read these flags, and no member of this class changes them, so
        /// both stay true.
        /// </summary>
        private bool _fSafeForInitializing = true;
        private bool _fSafeForScripting = true;
        /// <summary>
        /// These are bit flags. GetInterfaceSafetyOptions ORs them into 3 as the supported set.
        /// </summary>
        private const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 1;
        private const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 2;
        private IContainer components = null;
        /// <summary>
        /// These hold the handler lists behind the two events. Each is null while no handler is
        /// attached.
        /// </summary>
        private SimpleEventHandler fileUploadCompleted;
        private SimpleEventHandler fileUploadFailed;
        private const int S_OK = 0;
	
		/// <summary>
		/// The add and remove accessors update the delegate field without a lock, using a
		/// compare-and-swap retry loop, so handlers attached from different threads are not lost.
		/// </summary>
		public event SimpleEventHandler FileUploadCompleted
        {
            add
            {
                SimpleEventHandler expected;
                // This takes a snapshot of the current list. Delegates are immutable, so the
                // combine below builds a new list and leaves this one untouched.
                SimpleEventHandler current = this.fileUploadCompleted;
                do
                {
                    expected = current;
                    SimpleEventHandler combined = (SimpleEventHandler) Delegate.Combine(expected, value);
                    // CompareExchange stores the combined list only if the field still equals the
                    // snapshot, and it returns whatever value the field held. If another thread
                    // changed the field in between, that returned value differs from expected, and
                    // the loop retries against it.
                    current = Interlocked.CompareExchange<SimpleEventHandler>(ref this.fileUploadCompleted, combined, expected);
                }
                while (current != expected);
            }
            remove
            {
                SimpleEventHandler expected;
                SimpleEventHandler current = this.fileUploadCompleted;
                do
                {
                    expected = current;
                    // Delegate.Remove drops the last occurrence of value from the list and yields
                    // null when nothing remains. That null is what the Fire methods test for.
                    SimpleEventHandler remaining = (SimpleEventHandler) Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange<SimpleEventHandler>(ref this.fileUploadCompleted, remaining, expected);
                }
                while (current != expected);
            }
        }

        /// <summary>
        /// This uses the same lock-free pattern as FileUploadCompleted, applied to the failure
        /// handler list.
        /// </summary>
        public event SimpleEventHandler FileUploadFailed
        {
            add
            {
                SimpleEventHandler expected;
                SimpleEventHandler current = this.fileUploadFailed;
                do
                {
                    expected = current;
                    SimpleEventHandler combined = (SimpleEventHandler) Delegate.Combine(expected, value);
                    current = Interlocked.CompareExchange<SimpleEventHandler>(ref this.fileUploadFailed, combined, expected);
                }
                while (current != expected);
            }
            remove
            {
                SimpleEventHandler expected;
                SimpleEventHandler current = this.fileUploadFailed;
                do
                {
                    expected = current;
                    SimpleEventHandler remaining = (SimpleEventHandler) Delegate.Remove(expected, value);
                    current = Interlocked.CompareExchange<SimpleEventHandler>(ref this.fileUploadFailed, remaining, expected);
                }
                while (current != expected);
            }
        }
	
        /// <summary>
        /// 初始化类
        /// </summary>
        public CardReader()
        {
            // This only sets the control's size and scaling. No card access happens at
            // construction.
            this.InitializeComponent();
        }
        /// <summary>
        /// This string is handed to every RWCardBase the control creates. It stays null until the
        /// host assigns str_Params.
        /// </summary>
        private string _str_Params;

        /// <summary>
        /// 参数
        /// </summary>
        public string str_Params
        {
            get { return this._str_Params; }
            set
            {
                  this._str_Params = value;
            }
        }

        /// <summary>
        /// 获取串口
        /// </summary>
        /// <returns>例如：ASCII,COM1| UNICODE,COM3| UNICODE,COM13</returns>
        public string GetCOMList()
        {
            // This is a static call, so the port list does not depend on str_Params.
            return RWCardBase.GetCOMList();
        }
        
		/// <summary>
        /// 检测授权码是否正确
        /// </summary>
        /// <returns>1 正确 0 不正确</returns>
        public string CheckRegCode()
        {
            // The boolean result becomes the string "1" or "0", which a script host can compare
            // directly.
            RegCode r = new RegCode();
            return r.CheckRegCode() ? "1" : "0";
        }

        /// <summary>
        /// 写卡-普通卡
        /// </summary>
        /// <param name="Sector">扇区</param>
        /// <param name="block">块</param>
        /// <param name="str_data">数据</param>
        /// <param name="isbeep">听到声音</param>
        /// <returns></returns>
        public string WriteCard(int Sector, int block, string str_data, bool isbeep)
        {

            // A fresh reader object is built on each call, so a change to str_Params takes effect
            // on the next call without any reset.
            RWCardBase r = new RWCardBase(str_Params);
            return r.WriteCard( Sector,  block,  str_data,  isbeep);
        }


        /// <summary>
        /// 读卡
        /// </summary>
        /// <param name="Sector">扇区</param>
        /// <param name="block">块</param>
        /// <param name="isbeep">听到声音</param>
        /// <returns>返回文本数据 字符串</returns>

        public string ReadCard(int Sector, int block,  bool isbeep)
        {
            RWCardBase r = new RWCardBase(str_Params);
            return r.ReadCard(Sector, block, isbeep);

        }

        /// <summary>
        /// 格式化卡
        /// </summary>
        /// <param name="UserSector1">用户区扇区1</param>
        /// <param name="UserSector2">用户区扇区2</param>
        /// <returns>返回是否成功</returns>
        public bool FormatCard(int UserSector1, int UserSector2)
        {

            RWCardBase r = new RWCardBase(str_Params);
            return r.FormatCard(UserSector1, UserSector2);
        }

        /// <summary>
        /// 格式化卡
        /// </summary>
        /// <param name="UserSector1">用户区扇区1</param>
        /// <param name="UserSector2">用户区扇区2</param>
        /// <returns>返回是否成功</returns>
        public bool FormatCard2(int UserSector1, int UserSector2)
        {

            RWCardBase r = new RWCardBase(str_Params);
            return r.FormatCard2(UserSector1, UserSector2);
        }



        /// <summary>
        /// 格式化余额
        /// </summary>
        /// <param name="str_data">属性SecMoney1</param>
        /// <returns>返回余额格式</returns>
        public double GetReadMoney(string str_data)
         {
            RWCardBase r = new RWCardBase(str_Params);
            return r.GetReadMoney(str_data);
            
        }

        

        /// <summary>
        /// 读取操作员卡
        /// </summary>
        /// <param name="str_CardKey">A KEY</param>
        /// <returns>返回数据格式 String 返回 "",UserName,UserNo,Password,UserLevel </returns>
        public string GetQxCard(string str_CardKey)
        {
            RWCardBase r = new RWCardBase(str_Params);
            // The operator card is read through ReadSystemCard with the fixed arguments 0, 1 and
            // true. Only the key comes from the caller.
            return r.ReadSystemCard(0, 1, str_CardKey, true);
        }

        /// <summary>
        /// 写入余额
        /// </summary>
        /// <param name="str_data">余额整数部分</param>       
        /// <returns>返回余额格式</returns>
        public string GetWriteMoney(double str_data)
        {
            RWCardBase r = new RWCardBase(str_Params);
            // GetWriteMoney forwards the amount with a fixed extra argument of 1. GetWriteMoney2
            // and GetWriteMoney3 forward only the amount.
            return r.GetWriteMoney(str_data,1);             
        }

        /// <summary>
        /// 写入余额
        /// </summary>
        /// <param name="str_data">余额整数部分</param>       
        /// <returns>返回余额格式</returns>
        public string GetWriteMoney2(double str_data)
        {
            RWCardBase r = new RWCardBase(str_Params);
            return r.GetWriteMoney2(str_data);
        }

        

        /// <summary>
        /// 写入系统操作员数据 普通12卡
        /// </summary>
        /// <param name="str_Password">密码（Base64编码后）</param>
        /// <param name="str_UserName">用户姓名</param>
        /// <param name="str_State">不用赋值（APP自动维护，用户使用时，默认卡赋值|1即可）</param>
        /// <returns>返回数据格式 String 返回	 ,Password,UserName,State </returns>
        public string GetWriteUserInfo(string str_Password, string str_UserName, string str_State)
        {
            RWCardBase r = new RWCardBase(str_Params);
            return r.GetWriteUserInfo(str_Password, str_UserName,str_State);
        }


        /// <summary>
        /// 读余额
        /// </summary>
        /// <param name="User1Sector">余额扇区</param>
        /// <returns>返回余额 String</returns>
        public string getCardBalance(int User1Sector)
        {
            RWCardBase r = new RWCardBase(str_Params);
            return r.getCardBalance(User1Sector);
        }


        /// <summary>
        /// 读取定时数据
        /// </summary>
        /// <returns>读取定时数据,",BigPic,SmallPic,PlanTime,UserNo,UserName,marqueeStr,PayCount"</returns>
        public string GetDownloadCard()
        {
            RWCardBase r = new RWCardBase(str_Params);
            return r.GetDownloadCard();
        }


        /// <summary>
        /// 写入定时数据
        /// </summary>
        /// <param name="str_data">必须string格式(如果有2个以上的数值，必须用 "," 分隔 第一个是空的  : ,12345,,,,,44567)</param>        
        /// <returns>"",BigPic,SmallPic,PlanTime,UserNo,UserName,marqueeStr,PayCount</returns>
        public string SetDownloadCard(string str_data)
        {
            RWCardBase r = new RWCardBase(str_Params);
            return r.SetDownloadCard(str_data);
        }
        


        /// <summary>
        /// CPY卡同北京CPU
        /// 写CPU卡
        /// </summary>
        /// <param name="str_data">数据</param>
        /// <param name="isbeep">听到声音</param>
        /// <returns>返回String 是否写入成功</returns>

        public string WriteCPUCard(string str_data, bool isbeep)
        {
            RWCardBase r = new RWCardBase(str_Params);
            return r.WriteCPUCard( str_data,  isbeep);
        }

        //读CPU卡
        //返回字符，用“，”分割 PIN卡号，CardType，CardCount属性CardType CPU或CPY，CardCount物理卡号
        //返回空“”，读取卡失败
        public string  ReadCPUCard(string fileflag, bool isbeep)
        {
            RWCardBase r = new RWCardBase(str_Params);
            return r.ReadCPUCard(fileflag, isbeep);

        }
        
        

         /// <summary>
        /// 写入系统操作员数据 普通电信卡
        /// </summary>
        /// <param name="str_Password">密码（Base64编码后）</param>
        /// <param name="str_UserName">用户姓名</param>
        /// <param name="str_State">不用赋值（APP自动维护，用户使用时，默认卡赋值|1即可）</param>
        /// <returns>返回数据格式 String 返回	 ,Password,UserName,State </returns>
        public string GetWriteUserInfo2(string str_Password, string str_UserName, string str_State)
        {
            RWCardBase r = new RWCardBase(str_Params);
            return r.GetWriteUserInfo2(str_Password, str_UserName, str_State);
        }

        
        /// <summary>
        /// 写入余额
        /// </summary>
        /// <param name="str_data">余额整数部分</param>       
        /// <returns>返回余额格式</returns>
        public string GetWriteMoney3(double str_data)
        {
            RWCardBase r = new RWCardBase(str_Params);
            return r.GetWriteMoney3(str_data);
        }

       
        /// <summary>
        /// 格式化CPU卡
        /// </summary>
        /// <param name="isbeep">听到声音</param>
        /// <returns>返回是否成功</returns>
        public bool FormatCPUCard(bool isbeep)
        {
            RWCardBase r = new RWCardBase(str_Params);
            return r.FormatCPUCard(isbeep);
        }
     

         /// <summary>
        /// CPY卡同北京CPU
        /// 充值钱到CPU卡
        /// </summary>
        /// <param name="e_Money">钱数</param>
        /// <returns>返回一个充值前的钱数</returns> 
        public string DispMoneyCPUCard(double e_Money)
        {
            RWCardBase r = new RWCardBase(str_Params);
            return r.DispMoneyCPUCard(e_Money);
        }



        /// <summary>
        /// 读取ATM数据 格式 UID,Boxsn,ucCount
        /// </summary>
        /// <returns></returns>
        public string ReadATMData()
        {
            RWCardBase r = new RWCardBase(str_Params);
            return r.ReadATMData();
        }


        /// <summary>
        /// The null check skips the call when no handler is attached, because invoking a null
        /// delegate would throw NullReferenceException.
        /// </summary>
        public void FireFileUploadCompleted()
        {
            if (this.fileUploadCompleted != null)
            {
                this.fileUploadCompleted();
            }
        }

        /// <summary>
        /// This raises FileUploadFailed to the host's handlers, with the same null check as
        /// FireFileUploadCompleted.
        /// </summary>
        public void FireFileUploadFailed()
        {
            if (this.fileUploadFailed != null)
            {
                this.fileUploadFailed();
            }
        }

        /// <summary>
        /// The method reports which safety options apply to the requested interface. Scripting
        /// interfaces report the untrusted-caller bit, and persistence interfaces report the
        /// untrusted-data bit, each only when its flag is set.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref Guid riid, ref int pdwSupportedOptions, ref int pdwEnabledOptions)
        {
            // Guid.ToString("B") produces lowercase braced text, for example
            // "{00020400-0000-0000-c000-000000000046}". ToUpper turns it into the form of the
            // constants so the switch can match.
            string str = riid.ToString("B").ToUpper();
            int num = E_FAIL;
            // The supported set is written before the switch, so it is 3 even when the interface
            // turns out to be unknown.
            pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
            switch (str)
            {
                // For IDispatch or IDispatchEx, the enabled set is cleared and then set to 1 while
                // _fSafeForScripting is true.
                case _IID_IDispatch:
                case _IID_IDispatchEx:
                    num = S_OK;
                    pdwEnabledOptions = 0;
                    if (this._fSafeForScripting)
                    {
                        pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER;
                    }
                    break;

                // For the three persistence interfaces, the enabled set is 2 while
                // _fSafeForInitializing is true.
                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                    num = S_OK;
                    pdwEnabledOptions = 0;
                    if (this._fSafeForInitializing)
                    {
                        pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_DATA;
                    }
                    break;

                default:
                    // For an unknown interface, pdwEnabledOptions keeps the value the caller
                    // passed in.
                    num = E_NOINTERFACE;
                    break;
            }
			return num;
		}

        /// <summary>
        /// The host asks here to enable options for one interface. The result is S_OK only when the
        /// masked request is exactly the single bit that matches that interface's kind.
        /// </summary>
        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions)
        {
            string str = riid.ToString("B").ToUpper();
            // E_FAIL survives as the result when a known interface's condition below is not met.
            int num = E_FAIL;
            switch (str)
            {
                case _IID_IDispatch:
                case _IID_IDispatchEx:
                    // Only bits inside the mask count. For example, mask 1 with enabled 1 gives 1,
                    // which returns S_OK. Mask 3 with enabled 3 gives 3, and mask 1 with enabled 0
                    // gives 0, and both of those return E_FAIL.
                    if (((dwEnabledOptions & dwOptionSetMask) == INTERFACESAFE_FOR_UNTRUSTED_CALLER) && this._fSafeForScripting)
                    {
                        num = S_OK;
                    }
                    break;

                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                    // The persistence interfaces accept only a masked request equal to 2. For
                    // example, mask 2 with enabled 2 gives S_OK, while mask 3 with enabled 3 gives
                    // E_FAIL.
                    if (((dwEnabledOptions & dwOptionSetMask) == INTERFACESAFE_FOR_UNTRUSTED_DATA) && this._fSafeForInitializing)
                    {
                        num = S_OK;
                    }
                    break;

                default:
                    num = E_NOINTERFACE;
                    break;
            }
            return num;
        }

        /// <summary>
        /// components is only disposed when it is not null. InitializeComponent never creates it,
        /// so in practice only the base UserControl cleanup runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended while the properties are set, so that scaling and size are applied
        /// once. The 10×10 size keeps the control almost invisible on the host page. It scales by
        /// font against a 6×12 design unit.
        /// </summary>
        private void InitializeComponent()
        {
            base.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "CardReader";
            this.Size = new System.Drawing.Size(10, 10);
            base.ResumeLayout(false);
        }

        /// <summary>
        /// Both events use this parameterless delegate, so handlers receive no sender or data.
        /// </summary>
        public delegate void SimpleEventHandler();
    }
}
