using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CardReader.Tests
{
    public class CardReaderTests
    {
        /// <summary>
        /// Builds a reader from a $-separated parameter string whose first field is the serial port
        /// and whose third is the master key, as StandIn.Params also shows.
        /// </summary>
        internal static CardReader NewReader(string str_Params = "COM1$9600$FFFFFFFFFFFF$0000000000000000")
        {
            return new CardReader { str_Params = str_Params };
        }

        [Fact]
        public void BalanceEncodings()
        {
            CardReader reader = NewReader();
            string money = reader.GetWriteMoney(12.34);
            // 12.34 becomes 1234 (0x4D2). The first four bytes are 1234 little-endian and the next
            // four its bitwise complement 0xFFFFFB2D. GetWriteMoney2 gives the same 1234 as eight
            // big-endian hex digits, and GetReadMoney turns the block back into 12.34.
            Assert.Equal("D20400002DFBFFFFD20400002004760A", money);
            Assert.Equal("D20400002DFBFFFF14C20F238F143F42", reader.GetWriteMoney3(12.34));
            Assert.Equal("000004D2", reader.GetWriteMoney2(12.34));
            Assert.Equal(12.34, reader.GetReadMoney(money));
        }

        [Fact]
        public void UserInfoPadsShortNamesAndKeepsTheLastEightBytesOfLongOnes()
        {
            CardReader reader = NewReader();
            // Tom is padded with spaces (0x20) to eight bytes, in lowercase hex. The 10-character
            // name keeps only its last eight characters, CDEFGHI@. The outer fields pass through
            // unchanged.
            Assert.Equal("00000000" + "546f6d2020202020" + "01", reader.GetWriteUserInfo("00000000", "Tom", "01"));
            Assert.Equal("1111" + "4344454647484940" + "02", reader.GetWriteUserInfo2("1111", "ABCDEFGHI@", "02").ToUpper());
        }

        [Fact]
        public void CheckRegCodeRefusesBadCodesSavesNothingAndCancelGivesZero()
        {
            // Precondition: no saved code for factory code 030 may exist, so any file already at
            // this path fails the test at once.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RegCode_030.dat");
            Assert.False(File.Exists(file));
            //解密后起始日期以字母开头（晚于任何日期），规则必然拒绝
            string[] codes = { "", "12345", "00000000000000000000000000000001" };
            int step = 0, messages = 0, ticks = 0;
            bool waiting = false, seenDialog = false;
            // A WinForms timer ticks while CheckRegCode blocks in the dialog's message loop,
            // letting the handler drive the dialog from the same thread every 100 ms.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form[] forms = Application.OpenForms.Cast<Form>().ToArray();
                Form dialog = forms.FirstOrDefault(f => f.Name == "frmRegCode");
                Form box = forms.FirstOrDefault(f => f != dialog && f.Text == "提示");
                if (dialog == null) return;
                seenDialog = true;
                Button ok = dialog.Controls.OfType<Button>().Single(b => b.Text == "确定");
                Button cancel = dialog.Controls.OfType<Button>().Single(b => b.Text == "取消");
                // An open form titled 提示 is one rejection message. It is counted and closed so the
                // dialog can take the next code.
                if (box != null)
                {
                    messages++;
                    waiting = false;
                    box.Close();
                }
                else if (waiting && ++ticks < 100) { }
                else if (step < codes.Length && ticks < 100)
                {
                    // OK is clicked through BeginInvoke so this tick returns before the click
                    // opens its message box. ticks is one budget of about 10 s shared by all
                    // waits; once it runs out, no more codes are fed.
                    dialog.Controls.OfType<TextBox>().Single().Text = codes[step++];
                    waiting = true;
                    dialog.BeginInvoke(new Action(ok.PerformClick));
                }
                else
                {
                    // With every code tried, stop the timer and press Cancel so CheckRegCode
                    // returns.
                    timer.Stop();
                    dialog.BeginInvoke(new Action(cancel.PerformClick));
                }
            };
            timer.Start();
            string result = NewReader().CheckRegCode();
            timer.Dispose();
            Assert.True(seenDialog);
            // One message per code (empty, wrong format, rejected by the rule), after which Cancel
            // yields "0" and no file is written.
            Assert.Equal(3, messages);
            Assert.Equal("0", result);
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void GetCOMListReadsTheSerialCommKey()
        {
            // Points Mono's file-backed registry at an empty temporary directory. The SERIALCOMM
            // key therefore does not exist yet, and GetCOMList returns an empty string.
            string dir = Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", dir);
            CardReader reader = NewReader();
            Assert.Equal("", reader.GetCOMList());
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM"))
            {
                key.SetValue("\\Device\\Serial0", "COM1");
                key.SetValue("\\Device\\VCP0", "COM3");
            }
            // The port names come back joined with $ in no guaranteed order, so the test sorts
            // them before comparing.
            Assert.Equal(new[] { "COM1", "COM3" }, reader.GetCOMList().Split('$').OrderBy(p => p));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void InterfaceSafetyAndEvents()
        {
            CardReader reader = NewReader();
            IObjectSafety safety = reader;
            // get returns {HRESULT, supported options, enabled options} for one interface ID; set
            // passes the same value as both mask and options.
            Func<string, int[]> get = iid =>
            {
                Guid riid = new Guid(iid);
                int supported = 0, enabled = 0;
                int hr = safety.GetInterfaceSafetyOptions(ref riid, ref supported, ref enabled);
                return new[] { hr, supported, enabled };
            };
            Func<string, int, int> set = (iid, options) =>
            {
                Guid riid = new Guid(iid);
                return safety.SetInterfaceSafetyOptions(ref riid, options, options);
            };
            const string IDispatch = "00020400-0000-0000-C000-000000000046", IDispatchEx = "a6ef9860-c720-11d0-9337-00a0c90dcaa9";
            const string IPersistStorage = "0000010A-0000-0000-C000-000000000046", IPersistStream = "00000109-0000-0000-C000-000000000046";
            const string IPersistPropertyBag = "37D84F60-42CB-11CE-8135-00AA004BB851", IUnknown = "00000000-0000-0000-C000-000000000046";
            foreach (string iid in new[] { IDispatch, IDispatchEx })
            {
                // Both scripting interfaces report supported 3 and enabled 1 and accept only 1.
                // Asking for 2 gets a negative (failure) HRESULT.
                Assert.Equal(new[] { 0, 3, 1 }, get(iid));
                Assert.Equal(0, set(iid, 1));
                Assert.Equal(-2147467259, set(iid, 2));
            }
            foreach (string iid in new[] { IPersistStorage, IPersistStream, IPersistPropertyBag })
            {
                // The three persistence interfaces report enabled 2 and accept only 2.
                Assert.Equal(new[] { 0, 3, 2 }, get(iid));
                Assert.Equal(0, set(iid, 2));
                Assert.Equal(-2147467259, set(iid, 1));
            }
            // Any other interface, here IUnknown, is refused by both calls with the same failure
            // HRESULT.
            Assert.Equal(-2147467262, get(IUnknown)[0]);
            Assert.Equal(-2147467262, set(IUnknown, 1));

            string fired = "";
            reader.FileUploadCompleted += () => fired += "C";
            reader.FileUploadFailed += () => fired += "F";
            // The Fire methods call the subscribed handlers synchronously, so the string records C
            // then F in call order.
            reader.FireFileUploadCompleted();
            reader.FireFileUploadFailed();
            Assert.Equal("CF", fired);
        }
    }
}
