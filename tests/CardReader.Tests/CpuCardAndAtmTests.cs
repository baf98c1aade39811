using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

namespace CardReader.Tests
{
    public class CpuCardAndAtmTests
    {
        [Fact]
        public void WriteCPUCardThenReadCPUCardGivesTheFilesBack()
        {
            // Files are 86, 34 and 34 hex characters; only the first 84, 32 and 32 come back. 08
            // sits between the first file and the others, and the flags passed to ReadCPUCard pick
            // which files are returned.
            string file1 = "11".PadRight(86, 'A'), file2 = "22".PadRight(34, 'B'), file3 = "33".PadRight(34, 'C');
            using (StandIn stand = new StandIn())
            {
                CardReader reader = stand.NewReader();
                Assert.Equal("1|写卡成功！", reader.WriteCPUCard(file1 + "|" + file2 + "|" + file3 + "|00000064", true));
                // The trailing 00000064 is 100, displayed as 1.00.
                Assert.True(stand.Logged("show 1.00 (00000064)"));
                Assert.Equal("1|" + file1.Substring(0, 84) + "08" + file2.Substring(0, 32) + file3.Substring(0, 32), reader.ReadCPUCard("01|01|01", false));
                Assert.Equal("1|" + file2.Substring(0, 32), reader.ReadCPUCard("00|01|00", false));
                Assert.True(reader.FormatCPUCard(false));
                string zeros = new string('0', 30);
                // After formatting, each file reads back as 01 followed by zeros up to its stored
                // length.
                Assert.Equal("1|01" + new string('0', 82) + "08" + "01" + zeros + "01" + zeros, reader.ReadCPUCard("01|01|01", false));
            }
            //页面脚本经 IDispatch 按 DispId 调用：读卡与格式化等方法不能共用一个 DispId
            int[] ids = typeof(CardReader).GetInterface("IMainUserFunction").GetMembers()
                .Select(m => m.GetCustomAttribute<DispIdAttribute>()).Where(a => a != null).Select(a => a.Value).ToArray();
            Assert.Equal(ids.Length, ids.Distinct().Count());
            using (StandIn stand = new StandIn("--no-card"))
            {
                Assert.Equal("0|天线范围内没有卡，操作失败！", stand.NewReader().WriteCPUCard(file1 + "|" + file2 + "|" + file3 + "|00000064", false));
            }
        }

        [Fact]
        public void DispMoneyCPUCardShowsTheAmount()
        {
            using (StandIn stand = new StandIn())
            {
                Assert.Equal("1|", stand.NewReader().DispMoneyCPUCard(12.34));
                Assert.True(stand.Logged("show 12.34 (000004D2)"));
            }
        }

        [Fact]
        public void ReadATMDataListsTheCashBoxRecords()
        {
            using (StandIn stand = new StandIn("--atm A1B2C3D4 10000 250000 261214093000 --atm 0A0B0C0D 5000 100 260102030405"))
            {
                Assert.Equal("A1B2C3D4|100|2500|2026-12-14 09:30:00&0A0B0C0D|50|1|2026-01-02 03:04:05", stand.NewReader().ReadATMData());
            }
            using (StandIn stand = new StandIn())
            {
                Assert.Equal("", stand.NewReader().ReadATMData());
            }
            //金额带角分；读完第一条后读卡器断开，串口写失败
            using (StandIn stand = new StandIn("--atm A1B2C3D4 12345 250050 261214093000 --atm 0A0B0C0D 5000 100 260102030405 --unplug-after 2"))
            {
                CardReader reader = stand.NewReader();
                // Runs on a task with a 10 s limit, so hanging on the lost reader fails the test
                // instead of blocking it. The first record still comes back, and 2500.5 shows
                // trailing zeros dropped.
                Task<string> read = Task.Run(() => reader.ReadATMData());
                Assert.True(read.Wait(10000));
                Assert.Equal("A1B2C3D4|123.45|2500.5|2026-12-14 09:30:00", read.Result);
            }
        }
    }
}
