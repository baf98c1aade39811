/*
 * Validates a stored registration code and, when it fails, asks the user for one through a dialog.
 * The 32-character code is read from a per-factory file under common application data. It is
 * decrypted in two 16-character halves with the same key, and the joined plaintext is checked
 * field by field: an optional machine fingerprint, then a start and end date in yyMMdd form.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Windows.Forms;
using System.Management;
using System.Diagnostics;//Process

namespace CardReader
{
    internal class RegCode
    {
        //CPU序列码：wmic cpu get processorid
        private string getCpu()
        {
            string strCpu = null;
            ManagementClass mc = new ManagementClass("win32_Processor");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // Only the first processor instance is used; the loop breaks after one.
                strCpu = mo.Properties["Processorid"].Value.ToString();
                break;
            }
            return strCpu;
        }

        private string GetDiskVolumeSerialNumber()
        {
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            // Binds to the C: logical disk by WMI path and loads it before its volume serial is
            // read.
            ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"c:\"");
            disk.Get();
            return disk.GetPropertyValue("VolumeSerialNumber").ToString();
        }

        private string ReadRegCode(string str_FactCode)
        {
            if (File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\RegCode_" + str_FactCode + ".dat"))
            {
                // The file must hold at least 32 characters, or Substring throws; anything past 32
                // is ignored.
                return File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\RegCode_" + str_FactCode + ".dat").Substring(0, 32);
            }
            // A missing file yields "", which JudgeRegCode rejects.
            return "";
        }

        internal bool JudgeRegCode(string str_key, string str_regcode)
        {
            EncodeUnEncode tdes = new EncodeUnEncode();

            // Rejecting "" here keeps the Substring calls below from throwing on an empty code.
            if (str_regcode == "") { return false; }
            //两次解密才最终生成结果
            string str_SerialEncode = tdes.TriDesOperation(str_regcode.Substring(0, 16), str_key, TDesMode.dmDecry);
            string str_SerialDecode = tdes.TriDesOperation(str_regcode.Substring(16, 16), str_key, TDesMode.dmDecry);
            // The joined plaintext is read as a 2-character type, a 16-character fingerprint at 2,
            // a start date at 18 and an end date at 24, so it needs at least 30 characters.
            string str_SerialAll = str_SerialEncode + str_SerialDecode;
            ////j机器唯一性注册码
            if (str_SerialAll.Substring(0, 2) == "01")
            {
                // With a CPU id of "ABCDEF0012345678" and a volume serial of "1A2B3C", the
                // fingerprint is "12345678" + "001A2B3C".
                if (getCpu().PadLeft(16, '0').Substring(8, 8) + GetDiskVolumeSerialNumber().PadLeft(8, '0') != str_SerialAll.Substring(2, 16)) { return false; }
            }
            //J授权开始日期: yyMMdd
            string str_DataTime = DateTime.Now.ToString("yyMMdd");
            // Equal-length yyMMdd strings compare in chronological order within one century; both
            // bounds are inclusive.
            if (string.Compare(str_DataTime, str_SerialAll.Substring(18, 6)) < 0) 
            {
                return false;
            }
            //J授权结束日期: yyMMdd
            if (string.Compare(str_DataTime, str_SerialAll.Substring(24, 6)) > 0) 
            {
                return false;
            }
            return true;
        }

        internal bool CheckRegCode()
        {
            // The factory code names the file read and goes to the dialog together with the key.
            string str_FactCode = "030";
            string str_key = "00030030030030030030030030030030";
            string str_regcode = ReadRegCode(str_FactCode);
            if (!JudgeRegCode(str_key, str_regcode))
            {
                frmRegCode frm = new frmRegCode(str_FactCode, str_key);
                // Only a cancelled dialog fails; an OK result returns true without this method
                // checking the code again.
                if (frm.ShowDialog() != DialogResult.OK) { return false; }
            }
            return true;
        }
    }
}
