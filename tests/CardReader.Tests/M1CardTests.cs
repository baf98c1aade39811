using Xunit;

namespace CardReader.Tests
{
    public class M1CardTests
    {
        /// <summary>
        /// Sixteen bytes, one block of data.
        /// </summary>
        private const string Data = "00112233445566778899AABBCCDDEEFF";

        [Fact]
        public void WriteCardThenReadCardGivesTheDataBack()
        {
            using (StandIn stand = new StandIn())
            {
                CardReader reader = stand.NewReader();
                Assert.Equal("1|写卡成功！", reader.WriteCard(2, 1, Data, true));
                Assert.Equal("1|" + Data, reader.ReadCard(2, 1, false));
            }
        }

        [Fact]
        public void NoCardMissingPortAndWrongKeyAreReported()
        {
            using (StandIn stand = new StandIn("--no-card"))
            {
                Assert.Equal("0|天线范围内没有卡，操作失败！", stand.NewReader().ReadCard(2, 1, false));
                Assert.Equal("0|天线范围内没有卡，操作失败！", stand.NewReader().WriteCard(2, 1, Data, false));
            }
            using (StandIn stand = new StandIn())
            {
                Assert.Equal("0|第3扇区认证失败！", stand.NewReader("A0A1A2A3A4A5").ReadCard(3, 0, false));
                Assert.Equal("0|第3扇区认证失败！", stand.NewReader("A0A1A2A3A4A5").WriteCard(3, 0, Data, false));
            }
            CardReader missing = CardReaderTests.NewReader("/nonexistent/ttyCARD$9600$FFFFFFFFFFFF$0000000000000000");
            Assert.Equal("0|充值器通讯异常，请检查驱动和数据线！", missing.ReadCard(2, 1, false));
            Assert.Equal("0|充值器通讯异常，请检查驱动和数据线！", missing.WriteCard(2, 1, Data, false));
        }

        [Fact]
        public void FormatCardWritesMasterKeyTrailers()
        {
            const string NewKey = "A0A1A2A3A4A5";
            using (StandIn stand = new StandIn())
            {
                CardReader factory = stand.NewReader();
                // Block 3 is written as key A0A1A2A3A4A5, FF078069 and a zero key, after which the
                // old all-F key no longer opens these sectors.
                Assert.StartsWith("1|", factory.WriteCard(2, 3, NewKey + "FF078069" + "000000000000", false));
                Assert.StartsWith("1|", factory.WriteCard(3, 3, NewKey + "FF078069" + "000000000000", false));
                CardReader reader = stand.NewReader(NewKey);
                // FormatCard(2,3) rewrites block 3 of both sectors so that the last key field also
                // becomes the new key. The all-F reader then fails on sector 2, and its FormatCard
                // returns false.
                Assert.True(reader.FormatCard(2, 3));
                Assert.Equal("1|" + NewKey + "FF078069" + NewKey, reader.ReadCard(2, 3, false));
                Assert.Equal("1|" + NewKey + "FF078069" + NewKey, reader.ReadCard(3, 3, false));
                Assert.Equal("0|第2扇区认证失败！", factory.ReadCard(2, 0, false));
                Assert.False(factory.FormatCard(2, 3));
            }
        }

        [Fact]
        public void FormatCard2ZeroesBlocksZeroToTwoOfBothSectors()
        {
            using (StandIn stand = new StandIn())
            {
                CardReader reader = stand.NewReader();
                foreach (int sector in new[] { 4, 5 })
                    for (int block = 0; block < 3; block++)
                        reader.WriteCard(sector, block, Data, false);
                // Blocks 0 to 2 of sectors 4 and 5 read back as zeros, while block 3 of sector 4
                // holds all-F keys around FF078069.
                Assert.True(reader.FormatCard2(4, 5));
                foreach (int sector in new[] { 4, 5 })
                    for (int block = 0; block < 3; block++)
                        Assert.Equal("1|" + new string('0', 32), reader.ReadCard(sector, block, false));
                Assert.Equal("1|FFFFFFFFFFFFFF078069FFFFFFFFFFFF", reader.ReadCard(4, 3, false));
            }
        }

        [Fact]
        public void BalanceOnTheCard()
        {
            using (StandIn stand = new StandIn())
            {
                CardReader reader = stand.NewReader();
                // Stores the 12.34 encoding in sector 6, block 1. getCardBalance returns it as
                // decimal text, or NO when authentication fails.
                reader.WriteCard(6, 1, reader.GetWriteMoney(12.34), false);
                Assert.Equal("12.34", reader.getCardBalance(6));
                Assert.Equal("NO", stand.NewReader("A0A1A2A3A4A5").getCardBalance(6));
            }
        }

        [Fact]
        public void OperatorCardWrittenBySystemCardIsReadByGetQxCard()
        {
            using (StandIn stand = new StandIn())
            {
                CardReader reader = stand.NewReader();
                // Operator is exactly eight characters, so the data is 8+16+8 = 32 hex digits, one
                // block. GetQxCard returns it uppercased from sector 0, block 1, under the key it
                // is given.
                string data = reader.GetWriteUserInfo("0000000A", "Operator", "00000001");
                Assert.True(new RWCardBase(stand.Params()).WriteSystemCard(0, 1, "FFFFFFFFFFFF", data, false));
                Assert.Equal("1|" + data.ToUpper(), reader.GetQxCard("FFFFFFFFFFFF"));
                Assert.Equal("0|第0扇区认证失败！", reader.GetQxCard("A0A1A2A3A4A5"));
            }
        }

        [Fact]
        public void DownloadCardRoundTrip()
        {
            using (StandIn stand = new StandIn())
            {
                CardReader reader = stand.NewReader();
                // SetDownloadCard returns "1" or "0", and GetDownloadCard gives back the same
                // |-separated text.
                Assert.Equal("1", reader.SetDownloadCard("0102|030405|260101120000|25"));
                Assert.Equal("0102|030405|260101120000|25", reader.GetDownloadCard());
            }
            //读卡器在第一块写完（7帧）后断开
            using (StandIn stand = new StandIn("--unplug-after 7"))
            {
                // Losing the reader before the write finishes makes SetDownloadCard return "0".
                Assert.Equal("0", stand.NewReader().SetDownloadCard("0102|030405|260101120000|25"));
            }
            //写入（15帧）并读完第一块（7帧）后断开
            using (StandIn stand = new StandIn("--unplug-after 22"))
            {
                CardReader reader = stand.NewReader();
                Assert.Equal("1", reader.SetDownloadCard("0102|030405|260101120000|25"));
                // The write completes, but the read loses the reader partway and returns an empty
                // string.
                Assert.Equal("", reader.GetDownloadCard());
            }
        }
    }
}
