/*
 * Declares the dual COM interface that script and COM clients use to drive a card reader: block
 * reads and writes on sector cards, card formatting, money-value conversion, CPU-card operations,
 * user and download data, and a registration check. Each member carries a fixed DispId, so
 * late-bound callers find members by number rather than by vtable order.
 */
using System;
using System.Runtime.InteropServices;

namespace CardReader
{
    /// <summary>
    /// The fixed Guid is the interface identity registered for COM clients, so changing it breaks
    /// clients already bound to it; InterfaceIsDual exposes both a vtable and IDispatch.
    /// </summary>
    [ComVisible(true), Guid("00FDB5F6-D0CE-4D7E-BA78-629E81E0303C")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    interface IMainUserFunction
    {
        /// <summary>
        /// DispIds must stay unique across the whole interface (101–112, 201–202, 301–307);
        /// renumbering one silently breaks late-bound callers that still use the old number.
        /// </summary>
        [DispId(101)]
        string WriteCard(int Sector, int block, string str_data, bool isbeep);

        [DispId(102)]
        string ReadCard(int Sector, int block, bool isbeep);

        [DispId(103)]
        bool FormatCard(int UserSector1, int UserSector2);

        /// <summary>
        /// GetReadMoney turns a string into a double, and GetWriteMoney turns a double back into a
        /// string.
        /// </summary>
        [DispId(104)]
        double GetReadMoney(string str_data);

        [DispId(105)]
        string GetWriteMoney(double str_data);

        [DispId(106)]
        string getCardBalance(int User1Sector);
        #region 原来的接口函数方法
        [DispId(107)]
        string GetCOMList();

        [DispId(108)]
        string GetQxCard(string str_CardKey);

        /// <summary>
        /// This property and SetDownloadCard use the 200 range, apart from the 100-range methods
        /// around them.
        /// </summary>
        [DispId(201)]
        string str_Params { get; set; }
        #endregion
        #region 添加过的方法
        /// <summary>
        /// 格式化两个扇区 块7 key.    卡恢复出厂设置
        /// </summary>

        [DispId(109)]
        bool FormatCard2(int UserSector1, int UserSector2);

        /// <summary>
        /// 写卡密值，不需要验证卡密值
        /// </summary>

        [DispId(110)]
        string GetWriteMoney2(double str_data);

        /// <summary>
        /// 写终端用户信息：用户口令+用户名+状态号
        /// </summary>

        [DispId(111)]
        string GetWriteUserInfo(string str_Password, string str_UserName, string str_State);

        /// <summary>
        /// 读下发
        /// </summary>

        [DispId(112)]
        string GetDownloadCard();

        [DispId(202)]
        string SetDownloadCard(string str_data);
        #endregion
        #region CPU卡函数方法
        /// <summary>
        /// 写CPU卡
        /// </summary>

        [DispId(301)]
        string WriteCPUCard(string str_data, bool isbeep);

        /// <summary>
        /// 读CPU卡
        /// </summary>
        /// <param name="fileflag">fileflag</param>

        [DispId(302)]
        string ReadCPUCard(string fileflag, bool isbeep);

        /// <summary>
        /// 格式化CPU卡
        /// </summary>

        [DispId(307)]
        bool FormatCPUCard(bool isbeep);

        /// <summary>
        /// 充值计算
        /// </summary>

        [DispId(303)]
        string DispMoneyCPUCard(double e_Money);

        /// <summary>
        /// 充值计算
        /// </summary>

        [DispId(304)]
        string GetWriteMoney3(double str_data);

        /// <summary>
        /// ATM开关钱箱:读ATM数据
        /// </summary>

        [DispId(305)]
        string ReadATMData();
        #endregion
        #region 特殊处理【函数方法】
        /// <summary>
        /// 306 sits between 305 and 307 in number only; the order of declaration has no effect on
        /// dispatch.
        /// </summary>
        [DispId(306)]
        string CheckRegCode();
        #endregion
    }
}
