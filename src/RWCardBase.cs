/*
 * Talks to a card reader/writer on a serial port by sending hex-text frames and polling for
 * hex-text replies, and builds the encoded amount, user and download records that go into card
 * blocks. The sector read and write methods each open the port, send four data-less commands, load
 * a six-byte key, authenticate one sector and then read or write one block; WriteCPUCard and
 * ReadCPUCard send command 8F in place of the key and sector steps. Every method that opens the
 * port closes it again in a finally block. SendData turns frame text into bytes and getRecData
 * (getRecData2 for ReadATMData) gathers the reply; the block and CPU-card methods accept a reply
 * only with a leading 20, a trailing 0D and a 00 status byte. The port and the two key strings set
 * by the constructor are the only state the methods share, and results come back as bool, as
 * '1|...' or '0|message' strings, or through message boxes, depending on the method.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Threading;
namespace CardReader
{
    public class RWCardBase
    {
        /// <summary>
        /// Assigned only when the constructor gets exactly four '$'-separated fields. With any
        /// other count it stays null, and each card method then throws NullReferenceException,
        /// since even the CloseCOM in its finally block reads sp.
        /// </summary>
        private SerialPort sp;

        /// <summary>
        /// Expects 'port$baud$masterKey$userKey': a port name such as one from GetCOMList, a
        /// decimal baud rate, 12 hex characters of master key and 16 of user key. These lengths are
        /// what the frame builders assume: the key-load frames read exactly 12 characters of
        /// MasterKey and GetActRunKey reads 16 of UserKey. The line is fixed at 8 data bits, no
        /// parity and one stop bit.
        /// </summary>
        public RWCardBase(string str_Params)
        {
            string[] ary_Params = str_Params.Split('$');
            if (ary_Params != null && ary_Params.Length == 4)
            {
                sp = new SerialPort();
                sp.PortName = ary_Params[0];
                // int.Parse throws FormatException on a non-numeric baud field, so a bad string
                // fails here at construction rather than in a later call.
                sp.BaudRate = int.Parse(ary_Params[1]);
                sp.Parity = Parity.None;
                sp.DataBits = 8;
                sp.StopBits = StopBits.One;
                sp.Encoding = Encoding.GetEncoding(0);
                // Both timeouts are in milliseconds; a write that times out throws, and SendData
                // turns that into false.
                sp.ReadTimeout = 300;
                sp.WriteTimeout = 300;

                MasterKey = ary_Params[2];
                UserKey = ary_Params[3];
            }
        }

        /// <summary>
        /// Turns hex text into bytes two characters at a time, e.g. '200180800D' becomes the five
        /// bytes 20 01 80 80 0D. The integer division drops an odd trailing character, and a
        /// non-hex pair makes Convert.ToByte throw FormatException.
        /// </summary>
        private static byte[] HexStringToByte(string str_data)
        {
            int len = str_data.Length / 2;
            byte[] bytedata = new byte[len];
            for (int i = 0; i < len; i++)
            {
                bytedata[i] = Convert.ToByte(str_data.Substring(i * 2, 2), 16);
            }
            return bytedata;
        }

        /// <summary>
        /// Selectors passed to DesOperation: 1 makes EncodeUnEncode encrypt, 0 makes it decrypt,
        /// and any other value yields an empty string.
        /// </summary>
        private const int i_Con_Encrypt = 1;
        private const int i_Con_Decrypt = 0;
        private const int DL_OK = 0;
        /// <summary>
        /// Used as a count of hex characters: ReadCard, ReadSystemCard and ReadCPUCard take DL_HEAD
        /// = 32 characters, i.e. 16 bytes, of block data from a reply.
        /// </summary>
        private const int DL_HEAD = 32;
        private const int DL_HEAD_ERR = 2;
        private const int DL_END = 13;
        private const int DL_END_ERR = 4;
        private const int DL_SEND_ERR = 5;
        private const int DL_CRC_ERR = 6;
        private const int DL_TIME_OUT = 7;
        private const int DL_CRC_OK = 0;
        /// <summary>
        /// Twelve hex characters (six bytes), loaded into the device before each sector
        /// authentication and written twice, around a fixed four-byte middle, into a sector's
        /// trailing block by FormatUserCard. The constructor's third field replaces it.
        /// </summary>
        private string MasterKey = "000000000000";
        /// <summary>
        /// Sixteen hex characters that GetActRunKey turns into the key GetWriteMoney encrypts its
        /// check block with. The constructor's fourth field replaces it.
        /// </summary>
        private string UserKey = "0000000000000000";
        /// <summary>
        /// Opens the port only if it is closed and reports whether it is open now. SerialPort.Open
        /// throws when the port is missing or held by another program, so callers get an exception
        /// rather than false in that case; each caller calls this inside a try.
        /// </summary>
        private bool OpenCOM()
        {
            if (!sp.IsOpen)
            {
                sp.Open();
            }
            if (sp.IsOpen)
            {
                return true;
            }
            else
            {
                return false;
            }

        }

        /// <summary>
        /// Each card method calls this from its finally block, so the port is released after every
        /// operation, whether that operation succeeded, returned early or threw.
        /// </summary>
        private void CloseCOM()
        {
            if (sp.IsOpen) sp.Close();
        }

        /// <summary>
        /// Writes one hex-text frame as raw bytes. Any exception, whether bad hex from
        /// HexStringToByte or a write error or timeout, is swallowed and reported as false. A
        /// result of true means only that the bytes were handed to the port, not that the device
        /// answered.
        /// </summary>
        private bool SendData(string str_Data)
        {
            bool success = false;
            try
            {
                byte[] data = HexStringToByte(str_Data);
                sp.Write(data, 0, data.Length);
                success = true;

            }
            catch
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Asks only for the bytes already in the receive buffer and returns them as uppercase hex,
        /// two characters per byte. An empty string means nothing has arrived yet; callers poll
        /// this in a loop.
        /// </summary>
        private string ReadData()
        {
            StringBuilder builder = new StringBuilder();
            int n = sp.BytesToRead;
            byte[] comBuffer = new byte[n];
            sp.Read(comBuffer, 0, n);
            for (int i = 0; i < comBuffer.Length; i++)
            {
                builder.Append(comBuffer[i].ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Polls ReadData until a whole reply frame has been gathered or 2000 ms have passed since
        /// the call began, and returns the hex text collected so far, which is empty if nothing
        /// arrived. A frame counts as whole when it is at least four bytes, starts with byte 20,
        /// ends with 0D, and its byte count equals its second byte read as hex. There is no pause
        /// between polls.
        /// </summary>
        public string getRecData()
        {
            string data = string.Empty;
            DateTime time1 = DateTime.Now;
            while (true)
            {
                string str = ReadData();
                if (str != string.Empty)
                {
                    if (str.Length >= 8)
                    {
                        // A chunk that is a whole frame on its own is taken outright:
                        // '20060A0B000D' is six bytes and its second byte is 06, so it passes.
                        // Because it replaces data instead of being appended, any partial bytes
                        // gathered before it are discarded.
                        if (str.Substring(0, 2) == "20" && str.EndsWith("0D") && str.Length / 2 == Convert.ToInt32(str.Substring(2, 2), 16))
                        {
                            data = str;
                            break;
                        }
                        else
                        {
                            // A chunk that is not a whole frame is appended; the accumulated text
                            // is tested for completeness only when a later poll comes back empty.
                            data += str;
                        }
                    }
                    else
                    {
                        data += str;
                    }

                }
                else
                {
                    DateTime time2 = DateTime.Now;
                    // The 2000 ms limit runs from the start of the call, not from the last byte
                    // received, and it is only checked when a poll returns nothing.
                    if ((time2 - time1).TotalMilliseconds > 2000)
                    {
                        break;
                    }

                    if (data.Length >= 8)
                    {
                        // Same completeness test as for a single chunk, applied to the joined
                        // chunks; a frame that arrived across several reads is accepted here.
                        if (data.Substring(0, 2) == "20" && data.EndsWith("0D") && data.Length / 2 == Convert.ToInt32(data.Substring(2, 2), 16))
                            break;
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Variant of getRecData used by ReadATMData. It accepts a frame when its byte count minus
        /// three equals the second byte read as a decimal number: a '2017...' record of 20 bytes
        /// (40 hex characters) passes because 20 - 3 = 17. A frame that is not complete in one
        /// chunk is appended to and tested again on an empty poll, as in getRecData.
        /// </summary>
        public string getRecData2()
        {
            string data = string.Empty;
            DateTime begintime = System.DateTime.Now;

            while (true)
            {

                string str = ReadData();
                if (str != string.Empty)
                {
                    if (str.Length >= 8)
                    {
                        if (str.Substring(0, 2) == "20" && str.EndsWith("0D") && (str.Length / 2 - 3) == int.Parse(str.Substring(2, 2)))
                        {
                            data = str;

                            break;
                        }
                        else
                        {
                            data += str;
                        }
                    }
                    else
                    {
                        data += str;
                    }

                }
                else
                {
                    DateTime time2 = DateTime.Now;
                    // TimeSpan.Seconds is the whole-seconds part of the elapsed time, so the loop
                    // gives up once that part exceeds 2, i.e. after three full seconds have
                    // passed.
                    if ((time2 - begintime).Seconds > 2)
                    {
                        break;
                    }

                    if (data.Length >= 8)
                    {
                        if (data.Substring(0, 2) == "20" && data.EndsWith("0D") && (data.Length / 2 - 3) == Convert.ToInt32(data.Substring(2, 2)))
                            break;
                    }


                }
            }
            return data;
        }

        /// <summary>
        /// Lists the serial port names Windows records under HKLM\Hardware\DeviceMap\SerialComm,
        /// joined with '$', e.g. 'COM1$COM3'. The trailing separator is trimmed, and an empty
        /// string comes back when the key is missing or holds no values. Each name fits the first
        /// field of the constructor string.
        /// </summary>
        public static string GetCOMList()
        {
            string ports = "";
            RegistryKey keCom = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Hardware\\DeviceMap\\SerialComm");
            if (keCom != null)
            {
                String[] sSubKeys = keCom.GetValueNames();
                for (int i = 0; i < sSubKeys.Length; i++)
                {
                    string sName = (String)keCom.GetValue(sSubKeys[i]);
                    ports += sName + "$";
                }
            }

            if (ports.Length > 0)
                return ports.Substring(0, ports.Length - 1);
            else
                return string.Empty;
        }

        /// <summary>
        /// Reads the first four bytes of a block as a little-endian count of hundredths: '10270000'
        /// is reordered to '00002710' = 10000 and returned as 100.00. This undoes the byte order
        /// GetWriteMoney stores, and the input needs at least eight hex characters.
        /// </summary>
        public double GetReadMoney(string str_data)
        {
            string mon_sec = str_data.Substring(0, 8);
            string str_mon = mon_sec.Substring(6, 2) + mon_sec.Substring(4, 2) + mon_sec.Substring(2, 2) + mon_sec.Substring(0, 2);
            return Convert.ToInt64(str_mon, 16) / 100.00;
        }

        /// <summary>
        /// Builds a two-block download record and writes it to sector 1, blocks 0 and 1. The input
        /// is 'a|b|c|d': a must be 4 hex characters, b 6, c 12 and d a decimal number from 0 to
        /// 65535, because GetDownloadCard reads them back from fixed offsets and c plus '6816' must
        /// fill one 16-character block for EncodeUnEncode. Returns '1' only when both block writes
        /// succeed, otherwise '0'.
        /// </summary>
        public string SetDownloadCard(string str_datas)
        {
            string[] ary_Params = str_datas.Split('|');
            string str_WriteData = "A3";
            // The leading A3 is the marker GetDownloadCard checks before it decodes anything.
            str_WriteData += ary_Params[0] + ary_Params[1] + DesOperation(ary_Params[2] + "6816", GetActRunKey("0000000000000000"), i_Con_Encrypt);
            // Second encrypted block: four random bytes, d as four hex digits, then the SumCs2
            // byte sum of everything built so far, A3 marker included. GetDownloadCard recovers d
            // from characters 8-11 of its decryption and does not check the sum.
            str_WriteData += DesOperation(GetRandom(4) + int.Parse(ary_Params[3]).ToString("X4") + SumCs2(str_WriteData), GetActRunKey("0000000000000000"), i_Con_Encrypt);
            // Zero-padding to 64 hex characters, two 16-byte blocks, makes sure both 32-character
            // halves below exist.
            str_WriteData = str_WriteData.PadRight(64, '0');
            Thread.Sleep(500);
            // Block 0 is written without a beep, and block 1, with a beep, only if that first
            // write reported '1|'; a failure on block 1 leaves block 0 already written. WriteCard
            // opens and closes the port on each call, so the full handshake runs twice.
            string res = WriteCard(1, 0, str_WriteData.Substring(0, 32), false);
            if (res.Substring(0, 1) == "1")
            {
                Thread.Sleep(200);
                res = WriteCard(1, 1, str_WriteData.Substring(32, 32), true);
                if (res.Substring(0, 1) == "1")
                    return "1";
            }
            return "0";
        }

        /// <summary>
        /// Reads back a record written by SetDownloadCard and returns 'a|b|c|d' with d in decimal.
        /// It returns an empty string if block 0 cannot be read or does not start with A3, or if
        /// block 1 cannot be read.
        /// </summary>
        public string GetDownloadCard()
        {
            string info = "";
            string ret = ReadCard(1, 0, false);
            if (ret.StartsWith("1|") && ret.Substring(2, 2) == "A3")
            {
                string ret2 = ReadCard(1, 1, true);
                if (!ret2.StartsWith("1|"))
                    return info;
                // Joins the two 32-character payloads, each without its '1|' prefix, into one
                // 64-character string whose offsets mirror SetDownloadCard: 0-1 the marker, 2-5 a,
                // 6-11 b, 12-27 the first encrypted block, 28-43 the second.
                ret = ret.Substring(2) + ret2.Substring(2);
                info = ret.Substring(2, 4) + "|";
                info += ret.Substring(6, 6) + "|";
                // Only the first 12 decrypted characters are c; the next four are the '6816'
                // appended when the record was written.
                info += DesOperation(ret.Substring(12, 16), GetActRunKey("0000000000000000"), i_Con_Decrypt).Substring(0, 12) + "|";
                // Characters 8-11 of the second decrypted block hold d as four hex digits, e.g.
                // '0064' gives 100; the random prefix and the sum are skipped.
                string strTemp = DesOperation(ret.Substring(28, 16), GetActRunKey("0000000000000000"), i_Con_Decrypt).Substring(8, 4);
                info += Convert.ToInt32(strTemp, 16).ToString();
            }
            return info;
        }

        /// <summary>
        /// Encodes an amount into one 32-hex-character block: the amount in hundredths, its 32-bit
        /// complement and the amount again, each little-endian, followed by eight characters taken
        /// from an EncodeUnEncode encryption of the block's second half.
        /// </summary>
        public string GetWriteMoney(double e_money, int block)
        {
            string str_CardData = "";
            string str_Money1, str_Money2, str_Money3;
            // Amount in hundredths, rounded: 12.34 becomes 1234, hex 000004D2. It has to stay
            // between 0 and 0xFFFFFFFF so that X8 gives exactly eight digits and the complement
            // below stays non-negative.
            Int64 i_Money = Convert.ToInt64(Math.Round(e_money * 100, 0));
            str_Money1 = i_Money.ToString("X8");
            // 0xFFFFFFFF minus the value is the bitwise complement of its low 32 bits: 1234 gives
            // FFFFFB2D.
            i_Money = 0xFFFFFFFF - Convert.ToInt64(Math.Round(e_money * 100, 0));
            str_Money2 = i_Money.ToString("X8");
            // Each eight-digit value is reversed byte by byte, so 000004D2 is stored as D2040000
            // and FFFFFB2D as 2DFBFFFF; for 12.34 the 24 characters are D2040000 2DFBFFFF
            // D2040000. GetReadMoney decodes the first copy.
            string str_Money = str_Money1.Substring(6, 2) + str_Money1.Substring(4, 2) + str_Money1.Substring(2, 2) + str_Money1.Substring(0, 2) +
            str_Money2.Substring(6, 2) + str_Money2.Substring(4, 2) + str_Money2.Substring(2, 2) + str_Money2.Substring(0, 2) +
                    str_Money1.Substring(6, 2) + str_Money1.Substring(4, 2) + str_Money1.Substring(2, 2) + str_Money1.Substring(0, 2);
            // Appends '6816' and the SumCs2 sum of the 12 amount bytes: for 12.34 the bytes
            // D2,04,00,00,2D,FB,FF,FF,D2,04,00,00 add up to 1234, giving '04D2', and the block
            // reaches 32 characters.
            str_CardData = str_Money + "6816" + SumCs2(str_Money);
            // Encrypts characters 16-31 (the third amount copy, '6816' and the sum) under a key
            // derived from UserKey and keeps characters 8-15 of the result. These take the place
            // of the clear '6816' and sum in the returned block.
            str_Money3 = DesOperation(str_CardData.Substring(16, 16), GetActRunKey(UserKey), i_Con_Encrypt);
            str_Money3 = str_Money3.Substring(8, 8);
            return str_CardData.Substring(0, 24) + str_Money3;
        }

        /// <summary>
        /// Fixed value that GetActRunKey adds byte by byte to every key it derives.
        /// </summary>
        private string GetMainKey()
        {
            return "0000000000000000";
        }

        /// <summary>
        /// Two hex characters become eight binary digits, e.g. '2A' becomes '00101010'; the input
        /// must be a single byte for the padding to stay at eight.
        /// </summary>
        private string _1HexStrToBin(string str_Data)
        {
            return Convert.ToString(Convert.ToInt32(str_Data, 16), 2).PadLeft(8, '0');
        }

        /// <summary>
        /// Inverse of _1HexStrToBin: eight binary digits become two uppercase hex characters, e.g.
        /// '00001111' becomes '0F'.
        /// </summary>
        private string _1BinStrToHex(string str_Data)
        {
            return Convert.ToString(Convert.ToInt32(str_Data, 2), 16).PadLeft(2, '0').ToUpper();
        }
        /// <summary>
        /// Adds two 8-byte hex strings byte by byte modulo 256, with no carry between bytes; both
        /// inputs need at least 16 hex characters.
        /// </summary>
        private string _8HexAdd(string str_Data1, string str_Data)
        {
            string result = "";
            string str = "";
            int Num = 0;
            for (int i = 0; i < 8; i++)
            {
                Num = Convert.ToInt32(str_Data1.Substring(i * 2, 2), 16) + Convert.ToInt32(str_Data.Substring(i * 2, 2), 16);
                // Formatting the sum as three digits and keeping the last two drops the carry:
                // 0xFF + 0x02 = 0x101, printed '101', kept as '01'. The largest possible sum,
                // 0x1FE, still fits in three digits.
                str = Num.ToString("X3");
                result += str.Substring(1, 2);
            }
            return result;
        }
        /// <summary>
        /// Replaces every byte with 255 minus itself, which is its bitwise complement, so '0F80'
        /// becomes 'F07F'. Any even length works, not only eight bytes.
        /// </summary>
        private string _8ByteHexNot(string str_Data)
        {
            string Result = "";
            for (int i = 0; i < str_Data.Length / 2; i++)
            {
                Result += (255 - Convert.ToInt32(str_Data.Substring(i * 2, 2), 16)).ToString("X2");
            }
            return Result;
        }

        /// <summary>
        /// Derives the key handed to EncodeUnEncode from a 16-hex-character key: the 64 bits are
        /// rotated left by three, added byte-wise to GetMainKey, then complemented. Writing and
        /// reading code depend on this derivation matching, so a change here changes what every
        /// stored encrypted field decodes to.
        /// </summary>
        private string GetActRunKey(string str_RunKey)
        {
            string result = "";
            string str_Temp = "";
            string str1 = "";
            for (int i = 0; i < 8; i++)
            {
                str_Temp += _1HexStrToBin(str_RunKey.Substring(i * 2, 2));
            }
            // Moving the first three bits to the end is a left rotation by three:
            // '2000000000000000' (bits 00100000 followed by zeros) becomes '0000000000000001'.
            str_Temp = str_Temp.Substring(3) + str_Temp.Substring(0, 1) + str_Temp.Substring(1, 1) + str_Temp.Substring(2, 1);
            for (int i = 0; i < 8; i++)
            {
                str1 += _1BinStrToHex(str_Temp.Substring(i * 8, 8));
            }
            result = _8HexAdd(str1, GetMainKey());
            result = _8ByteHexNot(result);
            return result;
        }

        /// <summary>
        /// True only for a non-empty run of hex digits in either case; the '+' makes an empty
        /// string fail.
        /// </summary>
        private bool isHex(string str_data)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(str_data, "^[0-9A-Fa-f]+$");
        }

        /// <summary>
        /// Sums the bytes of a hex string and prints the total as four uppercase hex digits.
        /// Sixteen bytes reach at most 0xFF0, but a total above 0xFFFF would print more than four
        /// digits and lengthen any block built from it.
        /// </summary>
        private string SumCs2(string str_Data)
        {
            int Num = 0;
            for (int i = 0; i < str_Data.Length / 2; i++)
            {
                Num += Convert.ToInt32(str_Data.Substring(i * 2, 2), 16);
            }
            return Num.ToString("X4");
        }
        /// <summary>
        /// Same byte sum as SumCs2 but keeps only its low byte: a total of 0x04D2 gives 'D2'.
        /// </summary>
        private string SumCs(string str_Data)
        {
            int Num = 0;
            for (int i = 0; i < str_Data.Length / 2; i++)
            {
                Num += Convert.ToInt32(str_Data.Substring(i * 2, 2), 16);
            }
            return Num.ToString("X4").Substring(2, 2);
        }

        /// <summary>
        /// Returns i_Times random bytes as uppercase hex. Random.Next excludes its upper bound, so
        /// each byte is 0x00 to 0xFE. A new Random is created on every call.
        /// </summary>
        private string GetRandom(int i_Times)
        {
            string result = "";
            Random rr = new Random();
            for (int i = 1; i <= i_Times; i++)
            {
                result += rr.Next(0, 0xff).ToString("X2");
            }
            return result.ToUpper();
        }

        /// <summary>
        /// Dispatches to EncodeUnEncode: i_Con_Encrypt calls EncryStr, i_Con_Decrypt calls
        /// DecryStr, and any other sign returns an empty string. A new helper object is made per
        /// call.
        /// </summary>
        private string DesOperation(string str_Data, string str_Key, int i_Sign)
        {
            EncodeUnEncode encode = new EncodeUnEncode();
            if (i_Sign == i_Con_Encrypt)
                return encode.EncryStr(str_Data,str_Key);
            else
                if (i_Sign == i_Con_Decrypt)
                    return encode.DecryStr(str_Data, str_Key);
            return "";
        }

        /// <summary>
        /// Encrypts the 16 hex characters (8 bytes) starting at byte offset i_OffSet and splices
        /// the result between the untouched prefix and suffix. It returns an empty string if either
        /// argument is not hex, the key is not 16 characters, or the data is too short: with 24
        /// characters and offset 2, characters 4-19 are encrypted and four stay on each side, while
        /// offset 5 needs 26 characters and fails.
        /// </summary>
        private string OffSetEncryptData(string str_Data, string str_Key, int i_OffSet)
        {
            if (!isHex(str_Data))
                return "";

            if (!isHex(str_Key) || str_Key.Length != 16)
                return "";

            if (i_OffSet * 2 + 16 > str_Data.Length)
                return "";
            string str_temp = this.DesOperation(str_Data.Substring(i_OffSet * 2, 16), str_Key, i_Con_Encrypt);
            string str_temp2 = str_Data.Substring(i_OffSet * 2 + 16, str_Data.Length - i_OffSet * 2 - 16);
            return str_Data.Substring(0, i_OffSet * 2) + str_temp + str_temp2;
        }

        /// <summary>
        /// Decrypting counterpart of OffSetEncryptData, with the same checks and the same splicing
        /// of prefix and suffix.
        /// </summary>
        private string OffSetDecryptData(string str_Data, string str_Key, int i_OffSet)
        {
            string str_temp = "";
            string str_temp2 = "";


            if (!isHex(str_Data))
                return "";

            if (!isHex(str_Key) || str_Key.Length != 16)
                return "";

            if (i_OffSet * 2 + 16 > str_Data.Length)
                return "";

            str_temp = this.DesOperation(str_Data.Substring(i_OffSet * 2, 16), str_Key, i_Con_Decrypt);
            str_temp2 = str_Data.Substring(i_OffSet * 2 + 16, str_Data.Length - i_OffSet * 2 - 16);
            return str_Data.Substring(0, i_OffSet * 2) + str_temp + str_temp2;
        }

        /// <summary>
        /// Fits a name into eight display units counted from its end, where a character above 0xFF
        /// counts as two units and any other as one. Long names keep only their tail, and a wide
        /// character that would cross eight is left out: a wide 'W' before 'abcdefg' reaches 7,
        /// then 9, so 'abcdefg' is returned. Shorter names are padded with spaces, so 'abc' gets
        /// five.
        /// </summary>
        private string GetStr8Len(string OrgStr)
        {
            int OrgLen = 0;
            int CodeLen = 0;
            char[] ss = OrgStr.ToCharArray();
            int i;
            for (i = ss.Length - 1; i > -1; i--)
            {
                if (ss[i] > 0xff)
                {
                    OrgLen += 2;
                }
                else
                    OrgLen++;
                // CodeLen counts only characters that keep the total within eight units; OrgLen
                // can still pass eight, and that is what ends the loop.
                if (OrgLen <= 8)
                    CodeLen++;
                if (OrgLen >= 8)
                    break;
            }
            if (OrgLen >= 8)
                return OrgStr.Substring(OrgStr.Length - CodeLen, CodeLen);
            else
            {
                string tmpStr = string.Empty;
                // OrgLen is below eight on this path, so the single-width spaces make up exactly
                // the missing units.
                for (int j = 0; j < 8 - OrgLen; j++)
                {
                    tmpStr += " ";
                }
                return OrgStr + tmpStr;
            }
        }

        /// <summary>
        /// Encodes the text with Encoding.Default, whose code page depends on the runtime and
        /// system, and writes each byte as two lowercase hex digits, unlike the uppercase used
        /// elsewhere in the class.
        /// </summary>
        private static string StrToAsc(string str_Data)
        {
            string str_temp = "";
            byte[] buf = Encoding.Default.GetBytes(str_Data);
            for (int i = 0; i < buf.Length; i++)
            {
                str_temp += Convert.ToString(buf[i], 16).PadLeft(2, '0');
            }
            return str_temp;
        }

        /// <summary>
        /// Joins the password text, the hex of the name fitted to eight units, and the state text
        /// with no separators, so the name starts right after however many characters the password
        /// has.
        /// </summary>
        public string GetWriteUserInfo(string str_Password, string str_UserName, string str_State)
        {
            return str_Password + StrToAsc(GetStr8Len(str_UserName)) + str_State;
        }

        /// <summary>
        /// Builds the same string as GetWriteUserInfo from the same three parts.
        /// </summary>
        public string GetWriteUserInfo2(string str_Password, string str_UserName, string str_State)
        {
            return str_Password + StrToAsc(GetStr8Len(str_UserName)) + str_State;
        }

        /// <summary>
        /// Amount in hundredths as eight uppercase hex digits, most significant byte first and not
        /// reversed: 12.34 gives '000004D2'. DispMoneyCPUCard sends this as four data bytes.
        /// </summary>
        public string GetWriteMoney2(double e_money)
        {
            Int64 i_Money = Convert.ToInt64(Math.Round(e_money * 100, 0));
            return i_Money.ToString("X8");
        }

        /// <summary>
        /// Builds the same three-copy amount as GetWriteMoney, but appends '0000' instead of '6816'
        /// before the byte sum. Characters 16-31 are encrypted with a fixed key literal handed
        /// straight to EncodeUnEncode, without GetActRunKey, and the whole helper result follows
        /// the first 16 characters, so the output length depends on what the helper returns.
        /// </summary>
        public string GetWriteMoney3(double e_money)
        {
            string str_CardData = "";
            string str_Money1, str_Money2, str_Money3;
            Int64 i_Money = Convert.ToInt64(Math.Round(e_money * 100, 0));
            str_Money1 = i_Money.ToString("X8");
            i_Money = 0xFFFFFFFF - Convert.ToInt64(Math.Round(e_money * 100, 0));
            str_Money2 = i_Money.ToString("X8");
            string str_Money = str_Money1.Substring(6, 2) + str_Money1.Substring(4, 2) + str_Money1.Substring(2, 2) + str_Money1.Substring(0, 2) +
            str_Money2.Substring(6, 2) + str_Money2.Substring(4, 2) + str_Money2.Substring(2, 2) + str_Money2.Substring(0, 2) +
            str_Money1.Substring(6, 2) + str_Money1.Substring(4, 2) + str_Money1.Substring(2, 2) + str_Money1.Substring(0, 2);
            str_CardData = str_Money + "0000" + SumCs2(str_Money);
            str_Money3 = DesOperation(str_CardData.Substring(16, 16), "0000000000000000", i_Con_Encrypt);
            return str_CardData.Substring(0, 16) + str_Money3;
        }

        /// <summary>
        /// Prepares one sector's trailing block, Sector*4+3, through the same handshake, key load
        /// and authentication as WriteCard, then writes MasterKey, a fixed four-byte middle and
        /// MasterKey again. It returns false on any send error, empty reply, bad reply or
        /// exception, and shows a message box only when sending the block write fails. The port is
        /// closed on every path.
        /// </summary>
        private bool FormatUserCard(int Sector)
        {
            // 6 + 4 + 6 bytes make 32 hex characters, which the checksum loop and the 0x12 length
            // byte below expect; this holds only while MasterKey is exactly 12 characters.
            string key = MasterKey + "FF078069" + MasterKey;
            string rec = "";
            string sd_data = "";
            try
            {
                if (OpenCOM())
                {
                    //寻卡
                    sd_data = "200180800D";
                    // Every command here uses one frame layout: 20, a length byte counting the
                    // command byte plus its data, a checksum byte, the command byte, the data,
                    // then 0D. With no data the length is 01 and the checksum equals the command,
                    // as in 20 01 80 80 0D.
                    if (!SendData(sd_data))
                    {
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return false;
                    }
                    // A reply is accepted only if it starts with 20, ends with 0D and its fifth
                    // byte, hex characters 8-9, is 00. A well-framed reply shorter than ten
                    // characters makes Substring throw, and the catch turns that into false.
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                        return false;

                    sd_data = "200181810D";
                    if (!SendData(sd_data))
                    {
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                        return false;

                    sd_data = "200182820D";
                    if (!SendData(sd_data))
                    {
                        return false;
                    }
                    //读取卡号
                    rec = getRecData();
                    if (rec == "")
                    {
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                        return false;
                    sd_data = "200183830D";

                    if (!SendData(sd_data))
                    {
                        return false;
                    }
                    //选卡
                    rec = getRecData();
                    if (rec == "")
                    {
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                        return false;

                    //将密钥发送到充值器,0-5为经过异或校验的密钥
                    int crc = 0x84;//0x84为第一部分说明符异或和
                    // The checksum is the command byte XORed with every data byte: it starts at
                    // the command 0x84 and folds in the six key bytes from the 12 characters of
                    // MasterKey.
                    for (int i = 0; i < 12; i += 2)
                    {
                        crc ^= Convert.ToInt32(MasterKey.Substring(i, 2), 16);
                    }

                    // Length 07 covers the command byte and the six key bytes.
                    sd_data = "2007" + crc.ToString("X2") + "84" + MasterKey + "0D";
                    if (!SendData(sd_data))
                    {
                        return false;
                    }

                    rec = getRecData();
                    if (rec == "")
                    {
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                        return false;

                    //扇区密钥验证
                    crc = 0x85;
                    // For sector 2 the checksum is 0x85 ^ 0x02 ^ 0xAA = 0x2D, so the frame is 20
                    // 03 2D 85 02 AA 0D; length 03 counts the command and its two data bytes.
                    crc ^= Sector;
                    crc ^= 0xAA;
                    sd_data = "2003" + crc.ToString("X2") + "85" + Sector.ToString("X2") + "AA0D";
                    if (!SendData(sd_data))
                    {
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                        return false;

                    //初始化扇区尾块
                    crc = 0x87;
                    // Absolute block numbers are Sector*4 plus the index in the sector, so the
                    // trailing block of sector 1 is 7; that number goes into both the checksum and
                    // the frame.
                    crc ^= (Sector * 4 + 3);
                    for (int i = 0; i < 32; i += 2)
                    {
                        crc ^= Convert.ToInt32(key.Substring(i, 2), 16);
                    }
                    // Length 0x12 = 18 bytes: the command, the block number and 16 data bytes.
                    sd_data = "2012" + crc.ToString("X2") + "87" + (Sector * 4 + 3).ToString("X2") + key + "0D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("写第" + (Sector * 4 + 3).ToString() + "块时出错，操作失败！", "提示");
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return false;
                    }

                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                        return false;
                }
                else
                    return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                CloseCOM();
            }
            return true;
        }

        /// <summary>
        /// Runs FormatUserCard on both sectors. &amp;&amp; stops after a first failure, leaving the
        /// second sector untouched, and each call reopens the port and repeats the whole handshake.
        /// </summary>
        public bool FormatCard(int UserSector1, int UserSector2)
        {
            return FormatUserCard(UserSector1) && FormatUserCard(UserSector2);
        }

        /// <summary>
        /// Clears blocks 0-2 of each sector by writing 32 zero characters through WriteCard2, with
        /// a beep only on the last write. It stops at the first failing write, so earlier blocks
        /// stay cleared; each write opens the port and redoes the handshake and authentication. The
        /// trailing block of each sector is not written.
        /// </summary>
        public bool FormatCard2(int UserSector1, int UserSector2)
        {
            try
            {
                if (!WriteCard2(UserSector1, 0, "0".PadRight(32, '0'), false)) return false;
                if (!WriteCard2(UserSector1, 1, "0".PadRight(32, '0'), false)) return false;
                if (!WriteCard2(UserSector1, 2, "0".PadRight(32, '0'), false)) return false;

                if (!WriteCard2(UserSector2, 0, "0".PadRight(32, '0'), false)) return false;
                if (!WriteCard2(UserSector2, 1, "0".PadRight(32, '0'), false)) return false;
                if (!WriteCard2(UserSector2, 2, "0".PadRight(32, '0'), true)) return false;
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.ToString(), "出错信息");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes 16 bytes to block Sector*4+block after the handshake, key load with MasterKey and
        /// sector authentication, showing a message box for each failure and returning false. block
        /// is the index inside the sector, 0-3, and str_data must be 32 hex characters. An
        /// exception, including one thrown while opening the port, returns false with no message.
        /// </summary>
        private bool WriteCard2(int Sector, int block, string str_data, bool beep)
        {
            string rec = "";
            string sd_data = "";
            int crc;
            int i;
            try
            {
                if (OpenCOM())
                {
                    //寻卡
                    sd_data = "200180800D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("命令发送不成功，操作失败！", "提示");
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("接收数据校验错误，操作失败！", "提示");
                        return false;
                    }

                    sd_data = "200181810D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("天线范围内没有卡，操作失败！", "提示");
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("天线范围内没有卡，操作失败！", "提示");
                        return false;
                    }

                    sd_data = "200182820D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("不能获得IC卡卡号，操作失败！", "提示");
                        return false;
                    }
                    //读取卡号
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("不能获得IC卡卡号，操作失败！", "提示");
                        return false;
                    }
                    sd_data = "200183830D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("选定IC卡时出错，操作失败！", "提示");
                        return false;
                    }
                    //选卡
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("选定IC卡时出错，操作失败！", "提示");
                        return false;
                    }

                    //将密钥发送到充值器,0-5为经过异或校验的密钥
                    crc = 0x84;//0x84为第一部分说明符异或和
                    for (i = 0; i < 12; i += 2)
                    {
                        crc ^= Convert.ToInt32(MasterKey.Substring(i, 2), 16);
                    }

                    sd_data = "2007" + crc.ToString("X2") + "84" + MasterKey + "0D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("下载第" + Sector.ToString() + "扇区密钥过程出错，操作失败！", "提示");
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("下载第" + Sector.ToString() + "扇区密钥过程出错，操作失败！", "提示");
                        return false;
                    }

                    //扇区密钥验证
                    crc = 0x85;
                    crc ^= Sector;
                    crc ^= 0xAA;
                    sd_data = "2003" + crc.ToString("X2") + "85" + Sector.ToString("X2") + "AA0D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("第" + Sector.ToString() + "扇区认证失败！", "提示");
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("第" + Sector.ToString() + "扇区认证失败！", "提示");
                        return false;
                    }

                    //写块
                    crc = 0x87;
                    crc ^= (Sector * 4 + block);
                    for (i = 0; i < 32; i += 2)
                    {
                        crc ^= Convert.ToInt32(str_data.Substring(i, 2), 16);
                    }
                    sd_data = "2012" + crc.ToString("X2") + "87" + (Sector * 4 + block).ToString("X2") + str_data + "0D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("写第" + (Sector * 4 + block).ToString() + "块时出错，操作失败！", "提示");
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("写第" + (Sector * 4 + block).ToString() + "块时出错，操作失败！", "提示");
                        return false;
                    }
                    // The reply to the beep command is neither read nor checked, and a failed send
                    // there does not change the result.
                    if (beep)
                    {
                        sd_data = "20018B8B0D";
                        SendData(sd_data);
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("串口打开失败，串口不存在或者被其他程序占用！", "提示");
                    return false;
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                CloseCOM();
            }
            return true;
        }

        /// <summary>
        /// Same sequence as WriteCard2, but returns '1|' plus a success message, or '0|' plus a
        /// message naming the step that failed; callers test the first character. Exceptions,
        /// including a failure to open the port, all become one generic communication-error
        /// message.
        /// </summary>
        public string WriteCard(int Sector, int block, string str_data, bool beep)
        {
            string rec = "";
            string sd_data = "";
            int crc;
            int i;
            try
            {
                if (OpenCOM())
                {
                    //寻卡
                    sd_data = "200180800D";
                    if (!SendData(sd_data))
                    {
                        return "0|命令发送不成功，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|接收数据校验错误，操作失败！";
                    }

                    sd_data = "200181810D";
                    if (!SendData(sd_data))
                    {
                        return "0|天线范围内没有卡，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|天线范围内没有卡，操作失败！";
                    }

                    sd_data = "200182820D";
                    if (!SendData(sd_data))
                    {
                        return "0|不能获得IC卡卡号，操作失败！";
                    }
                    //读取卡号
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|不能获得IC卡卡号，操作失败！";
                    }
                    sd_data = "200183830D";
                    if (!SendData(sd_data))
                    {
                        return "0|选定IC卡时出错，操作失败！";
                    }
                    //选卡
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|选定IC卡时出错，操作失败！";
                    }

                    //将密钥发送到充值器,0-5为经过异或校验的密钥
                    crc = 0x84;//0x84为第一部分说明符异或和
                    for (i = 0; i < 12; i += 2)
                    {
                        crc ^= Convert.ToInt32(MasterKey.Substring(i, 2), 16);
                    }

                    sd_data = "2007" + crc.ToString("X2") + "84" + MasterKey + "0D";
                    if (!SendData(sd_data))
                    {
                        return "0|下载第" + Sector.ToString() + "扇区密钥过程出错，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|下载第" + Sector.ToString() + "扇区密钥过程出错，操作失败！";
                    }

                    //扇区密钥验证
                    crc = 0x85;
                    crc ^= Sector;
                    crc ^= 0xAA;
                    sd_data = "2003" + crc.ToString("X2") + "85" + Sector.ToString("X2") + "AA0D";
                    if (!SendData(sd_data))
                    {
                        return "0|第" + Sector.ToString() + "扇区认证失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|第" + Sector.ToString() + "扇区认证失败！";
                    }

                    //写块
                    crc = 0x87;
                    // Sector 1, block 1 gives absolute block 5, sent as 05 and folded into the
                    // checksum with 0x87 and the data bytes. Only the first 32 characters of
                    // str_data enter the checksum while all of it is sent, so the data has to be
                    // exactly 32 characters for the checksum and the 0x12 length byte to match it.
                    crc ^= (Sector * 4 + block);
                    for (i = 0; i < 32; i += 2)
                    {
                        crc ^= Convert.ToInt32(str_data.Substring(i, 2), 16);
                    }
                    sd_data = "2012" + crc.ToString("X2") + "87" + (Sector * 4 + block).ToString("X2") + str_data + "0D";
                    if (!SendData(sd_data))
                    {
                        return "0|写第" + (Sector * 4 + block).ToString() + "块时出错，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|写第" + (Sector * 4 + block).ToString() + "块时出错，操作失败！";
                    }
                    if (beep)
                    {
                        sd_data = "20018B8B0D";
                        SendData(sd_data);
                    }
                }
                else
                    return "0|串口打开失败，串口不存在或者被其他程序占用！";
            }
            catch
            {
                return "0|充值器通讯异常，请检查驱动和数据线！";
            }
            finally
            {
                CloseCOM();
            }
            return "1|写卡成功！";
        }

        /// <summary>
        /// Same as WriteCard2, except that the six-byte key loaded before authentication is
        /// str_CardKey, which must be 12 hex characters, instead of MasterKey.
        /// </summary>
        public bool WriteSystemCard(int Sector, int block, string str_CardKey, string str_data, bool beep)
        {
            string rec = "";
            string sd_data = "";
            int crc;
            int i;
            try
            {
                if (OpenCOM())
                {
                    //寻卡
                    sd_data = "200180800D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("命令发送不成功，操作失败！", "提示");
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("接收数据校验错误，操作失败！", "提示");
                        return false;
                    }

                    sd_data = "200181810D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("天线范围内没有卡，操作失败！", "提示");
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("天线范围内没有卡，操作失败！", "提示");
                        return false;
                    }

                    sd_data = "200182820D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("不能获得IC卡卡号，操作失败！", "提示");
                        return false;
                    }
                    //读取卡号
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("不能获得IC卡卡号，操作失败！", "提示");
                        return false;
                    }
                    sd_data = "200183830D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("选定IC卡时出错，操作失败！", "提示");
                        return false;
                    }
                    //选卡
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("选定IC卡时出错，操作失败！", "提示");
                        return false;
                    }

                    //将密钥发送到充值器,0-5为经过异或校验的密钥
                    crc = 0x84;//0x84为第一部分说明符异或和
                    for (i = 0; i < 12; i += 2)
                    {
                        crc ^= Convert.ToInt32(str_CardKey.Substring(i, 2), 16);
                    }

                    sd_data = "2007" + crc.ToString("X2") + "84" + str_CardKey + "0D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("下载第" + Sector.ToString() + "扇区密钥过程出错，操作失败！", "提示");
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("下载第" + Sector.ToString() + "扇区密钥过程出错，操作失败！", "提示");
                        return false;
                    }

                    //扇区密钥验证
                    crc = 0x85;
                    crc ^= Sector;
                    crc ^= 0xAA;
                    sd_data = "2003" + crc.ToString("X2") + "85" + Sector.ToString("X2") + "AA0D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("第" + Sector.ToString() + "扇区认证失败！", "提示");
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("第" + Sector.ToString() + "扇区认证失败！", "提示");
                        return false;
                    }

                    //写块
                    crc = 0x87;
                    crc ^= (Sector * 4 + block);
                    for (i = 0; i < 32; i += 2)
                    {
                        crc ^= Convert.ToInt32(str_data.Substring(i, 2), 16);
                    }
                    sd_data = "2012" + crc.ToString("X2") + "87" + (Sector * 4 + block).ToString("X2") + str_data + "0D";
                    if (!SendData(sd_data))
                    {
                        System.Windows.Forms.MessageBox.Show("写第" + (Sector * 4 + block).ToString() + "块时出错，操作失败！", "提示");
                        return false;
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        System.Windows.Forms.MessageBox.Show("发卡器不响应，请检查连线是否正确！", "提示");
                        return false;
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        System.Windows.Forms.MessageBox.Show("写第" + (Sector * 4 + block).ToString() + "块时出错，操作失败！", "提示");
                        return false;
                    }
                    if (beep)
                    {
                        sd_data = "20018B8B0D";
                        SendData(sd_data);
                    }
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("串口打开失败，串口不存在或者被其他程序占用！", "提示");
                    return false;
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                CloseCOM();
            }
            return true;
        }

        /// <summary>
        /// Reads one block, Sector*4+block, after the handshake, key load with MasterKey and
        /// authentication, and returns '1|' plus 32 hex characters of block data, or '0|' plus a
        /// message. The port is closed before the result is built from the last reply held in rec.
        /// </summary>
        public string ReadCard(int Sector, int block, bool beep)
        {
            string rec = "";
            string sd_data = "";
            int crc;
            int i;
            try
            {
                if (OpenCOM())
                {
                    //寻卡
                    sd_data = "200180800D";
                    if (!SendData(sd_data))
                    {
                        return "0|命令发送不成功，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "") { return "0|发卡器不响应，请检查连线是否正确！"; }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|接收数据校验错误，操作失败！";
                    }

                    sd_data = "200181810D";
                    if (!SendData(sd_data))
                    {
                        return "0|天线范围内没有卡，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|天线范围内没有卡，操作失败！";
                    }

                    sd_data = "200182820D";
                    if (!SendData(sd_data))
                    {
                        return "0|不能获得IC卡卡号，操作失败！";
                    }
                    //读取卡号
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|不能获得IC卡卡号，操作失败！";
                    }
                    sd_data = "200183830D";
                    if (!SendData(sd_data))
                    {
                        return "0|选定IC卡时出错，操作失败！";
                    }
                    //选卡
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|选定IC卡时出错，操作失败！";
                    }

                    //将密钥发送到充值器,0-5为经过异或校验的密钥
                    crc = 0x84;//0x84为第一部分说明符异或和
                    for (i = 0; i < 12; i += 2)
                    {
                        crc ^= Convert.ToInt32(MasterKey.Substring(i, 2), 16);
                    }

                    sd_data = "2007" + crc.ToString("X2") + "84" + MasterKey + "0D";
                    if (!SendData(sd_data))
                    {
                        return "0|下载第" + Sector.ToString() + "扇区密钥过程出错，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|下载第" + Sector.ToString() + "扇区密钥过程出错，操作失败！";
                    }

                    //扇区密钥验证
                    crc = 0x85;
                    crc ^= Sector;
                    crc ^= 0xAA;
                    sd_data = "2003" + crc.ToString("X2") + "85" + Sector.ToString("X2") + "AA0D";
                    if (!SendData(sd_data))
                    {
                        return "0|第" + Sector.ToString() + "扇区认证失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|第" + Sector.ToString() + "扇区认证失败！";
                    }

                    //读块
                    crc = 0x86;
                    crc ^= (Sector * 4 + block);
                    // Read frame: length 02 for the command and block number, checksum 0x86 ^
                    // block; sector 1, block 1 gives 0x86 ^ 0x05 = 0x83 and the frame 20 02 83 86
                    // 05 0D.
                    sd_data = "2002" + crc.ToString("X2") + "86" + (Sector * 4 + block).ToString("X2") + "0D";
                    if (!SendData(sd_data))
                    {
                        return "0|读第" + (Sector * 4 + block).ToString() + "块时出错，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|读第" + (Sector * 4 + block).ToString() + "块时出错，操作失败！";
                    }
                    if (beep)
                    {
                        sd_data = "20018B8B0D";
                        SendData(sd_data);
                    }
                }
                else
                    return "0|串口打开失败，串口不存在或者被其他程序占用！";
            }
            catch
            {
                return "0|充值器通讯异常，请检查驱动和数据线！";
            }
            finally
            {
                CloseCOM();
            }
            // The block data begins after the status byte, at hex character 10, and 32 characters
            // (16 bytes) are taken. rec still holds the read reply because the beep's reply is
            // never read.
            if (rec.Length > DL_HEAD)
                return "1|" + rec.Substring(10, DL_HEAD);
            else
                return "0|读卡失败！";
        }

        /// <summary>
        /// ReadCard with a caller-supplied key of 12 hex characters loaded in place of MasterKey.
        /// </summary>
        public string ReadSystemCard(int Sector, int block, string str_CardKey, bool beep)
        {
            string rec = "";
            string sd_data = "";
            int crc;
            int i;
            try
            {
                if (OpenCOM())
                {
                    //寻卡
                    sd_data = "200180800D";
                    if (!SendData(sd_data))
                    {
                        return "0|命令发送不成功，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "") { return "0|发卡器不响应，请检查连线是否正确！"; }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|接收数据校验错误，操作失败！";
                    }

                    sd_data = "200181810D";
                    if (!SendData(sd_data))
                    {
                        return "0|天线范围内没有卡，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|天线范围内没有卡，操作失败！";
                    }

                    sd_data = "200182820D";
                    if (!SendData(sd_data))
                    {
                        return "0|不能获得IC卡卡号，操作失败！";
                    }
                    //读取卡号
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|不能获得IC卡卡号，操作失败！";
                    }
                    sd_data = "200183830D";
                    if (!SendData(sd_data))
                    {
                        return "0|选定IC卡时出错，操作失败！";
                    }
                    //选卡
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|选定IC卡时出错，操作失败！";
                    }

                    //将密钥发送到充值器,0-5为经过异或校验的密钥
                    crc = 0x84;//0x84为第一部分说明符异或和
                    for (i = 0; i < 12; i += 2)
                    {
                        crc ^= Convert.ToInt32(str_CardKey.Substring(i, 2), 16);
                    }

                    sd_data = "2007" + crc.ToString("X2") + "84" + str_CardKey + "0D";
                    if (!SendData(sd_data))
                    {
                        return "0|下载第" + Sector.ToString() + "扇区密钥过程出错，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|下载第" + Sector.ToString() + "扇区密钥过程出错，操作失败！";
                    }

                    //扇区密钥验证
                    crc = 0x85;
                    crc ^= Sector;
                    crc ^= 0xAA;
                    sd_data = "2003" + crc.ToString("X2") + "85" + Sector.ToString("X2") + "AA0D";
                    if (!SendData(sd_data))
                    {
                        return "0|第" + Sector.ToString() + "扇区认证失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|第" + Sector.ToString() + "扇区认证失败！";
                    }

                    //读块
                    crc = 0x86;
                    crc ^= (Sector * 4 + block);
                    sd_data = "2002" + crc.ToString("X2") + "86" + (Sector * 4 + block).ToString("X2") + "0D";
                    if (!SendData(sd_data))
                    {
                        return "0|读第" + (Sector * 4 + block).ToString() + "块时出错，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|读第" + (Sector * 4 + block).ToString() + "块时出错，操作失败！";
                    }
                    if (beep)
                    {
                        sd_data = "20018B8B0D";
                        SendData(sd_data);
                    }
                }
                else
                    return "0|串口打开失败，串口不存在或者被其他程序占用！";
            }
            catch
            {
                return "0|充值器通讯异常，请检查驱动和数据线！";
            }
            finally
            {
                CloseCOM();
            }
            if (rec.Length > DL_HEAD)
                return "1|" + rec.Substring(10, DL_HEAD);
            else
                return "0|读卡失败！";
        }

        /// <summary>
        /// Reads block 1 of the given sector, the layout GetWriteMoney produces, and returns the
        /// amount from its first four bytes as a number string, or 'NO' when the read fails; the
        /// failure message is dropped.
        /// </summary>
        public string getCardBalance(int User1Sector)
        {

            string ret = ReadCard(User1Sector, 1, false);
            if (ret.Split('|')[0] == "1")
                return GetReadMoney(ret.Split('|')[1]).ToString();
            return "NO";
        }

        /// <summary>
        /// After the handshake and command 8F, sends the four fields of 'f1|f2|f3|f4', each hex
        /// text, with commands 93, 94, 95 and 9B. Replies to the first three are checked; the
        /// fourth frame's reply is not read, and only a 200 ms pause follows before the optional
        /// beep. Exception text is returned after '0|'.
        /// </summary>
        public string WriteCPUCard(string str_data, bool beep)
        {
            string rec = "";
            string sd_data = "";
            int i;
            int crc; //异或和
            // Needs at least four '|'-separated fields, each an even number of hex characters;
            // with fewer, indexing throws IndexOutOfRangeException, which the catch returns as
            // '0|' plus the exception text.
            string[] ary_Params = str_data.Split('|');
            try
            {
                if (OpenCOM())
                {
                    //寻卡
                    sd_data = "200180800D";
                    if (!SendData(sd_data))
                    {
                        return "0|命令发送不成功，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|接收数据校验错误，操作失败！";
                    }

                    sd_data = "200181810D";
                    if (!SendData(sd_data))
                    {
                        return "0|天线范围内没有卡，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|天线范围内没有卡，操作失败！";
                    }

                    sd_data = "200182820D";
                    if (!SendData(sd_data))
                    {
                        return "0|不能获得IC卡卡号，操作失败！";
                    }
                    //读取卡号
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|不能获得IC卡卡号，操作失败！";
                    }
                    sd_data = "200183830D";
                    if (!SendData(sd_data))
                    {
                        return "0|选定IC卡时出错，操作失败！";
                    }
                    //选卡
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|选定IC卡时出错，操作失败！";
                    }

                    // Takes the place of the key load and sector authentication used by the block
                    // methods; its reply must still carry status 00.
                    sd_data = "20018F8F0D";
                    if (!SendData(sd_data))
                    {
                        return "0|发送密钥认证失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|密钥认证失败！";
                    }

                    //写文件1
                    crc = 0x93;
                    for (i = 0; i < ary_Params[0].Length; i += 2)
                    {
                        crc ^= Convert.ToInt32(ary_Params[0].Substring(i, 2), 16);
                    }
                    // The length byte is the field's byte count plus one for the command, so a
                    // field can hold at most 254 bytes for X2 to print two digits.
                    sd_data = "20" + (ary_Params[0].Length / 2 + 1).ToString("X2") + crc.ToString("X2") + "93" + ary_Params[0] + "0D";
                    if (!SendData(sd_data))
                    {
                        return "0|发送文件1数据时出错，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|写文件1时出错，操作失败！";
                    }

                    //写文件2
                    crc = 0x94;
                    for (i = 0; i < ary_Params[1].Length; i += 2)
                    {
                        crc ^= Convert.ToInt32(ary_Params[1].Substring(i, 2), 16);
                    }
                    sd_data = "20" + (ary_Params[1].Length / 2 + 1).ToString("X2") + crc.ToString("X2") + "94" + ary_Params[1] + "0D";
                    if (!SendData(sd_data))
                    {
                        return "0|发送文件2数据时出错，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|写文件2时出错，操作失败！";
                    }

                    //写文件3
                    crc = 0x95;
                    for (i = 0; i < ary_Params[2].Length; i += 2)
                    {
                        crc ^= Convert.ToInt32(ary_Params[2].Substring(i, 2), 16);
                    }
                    sd_data = "20" + (ary_Params[2].Length / 2 + 1).ToString("X2") + crc.ToString("X2") + "95" + ary_Params[2] + "0D";
                    if (!SendData(sd_data))
                    {
                        return "0|发送文件3数据时出错，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|写文件3时出错，操作失败！";
                    }

                    //写文件4-金额显示
                    crc = 0x9B;
                    for (i = 0; i < ary_Params[3].Length; i += 2)
                    {
                        crc ^= Convert.ToInt32(ary_Params[3].Substring(i, 2), 16);
                    }
                    // For f4 = '000004D2' the length is 05 and the checksum 0x9B ^ 0x00 ^ 0x00 ^
                    // 0x04 ^ 0xD2 = 0x4D, giving the frame 20 05 4D 9B 00 00 04 D2 0D.
                    sd_data = "20" + (ary_Params[3].Length / 2 + 1).ToString("X2") + crc.ToString("X2") + "9B" + ary_Params[3] + "0D";
                    if (!SendData(sd_data))
                    {
                        return "0|发送显示金额数据时出错，操作失败！";
                    }

                    Thread.Sleep(200);

                    if (beep)
                    {
                        sd_data = "20018B8B0D";
                        SendData(sd_data);
                    }
                    return "1|写卡成功！";
                }
                else
                    return "0|串口打开失败，串口不存在或者被其他程序占用！";
            }
            catch (Exception e)
            {
                return "0|" + e.ToString();
            }
            finally
            {
                CloseCOM();
            }
        }

        /// <summary>
        /// Reads three files after command 8F and returns '1|' plus the data of the files whose
        /// flag is '01'. fileflag is 'x|y|z' with two-character flags, since each flag is sent as
        /// the file byte and also parsed as a decimal number for the checksum; for '00' and '01'
        /// both readings agree. Each file is read and its reply checked even when its flag asks for
        /// no data.
        /// </summary>
        public string ReadCPUCard(string fileflag, bool beep)
        {
            string rec = "";
            string sd_data = "";
            string r_info = "";
            string rtn_str = "";

            string[] ary_Params = fileflag.Split('|');

            int crc; //异或和
            try
            {
                if (OpenCOM())
                {
                    //寻卡
                    sd_data = "200180800D";
                    if (!SendData(sd_data))
                    {
                        return "0|命令发送不成功，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|接收数据校验错误，操作失败！";
                    }

                    sd_data = "200181810D";
                    if (!SendData(sd_data))
                    {
                        return "0|天线范围内没有卡，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|天线范围内没有卡，操作失败！";
                    }

                    sd_data = "200182820D";
                    if (!SendData(sd_data))
                    {
                        return "0|不能获得IC卡卡号，操作失败！";
                    }
                    //读取卡号
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|不能获得IC卡卡号，操作失败！";
                    }
                    sd_data = "200183830D";
                    if (!SendData(sd_data))
                    {
                        return "0|选定IC卡时出错，操作失败！";
                    }
                    //选卡
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    // The select reply must be at least nine bytes here, because its byte at hex
                    // characters 10-11 is kept and appended after file 1's data.
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00" || rec.Length < 18)
                    {
                        return "0|选定IC卡时出错，操作失败！";
                    }
                    r_info = rec.Substring(10, 2);

                    //发送密钥认证指令
                    sd_data = "20018F8F0D";
                    if (!SendData(sd_data))
                    {
                        return "0|发送密钥认证失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|密钥认证失败！";
                    }

                    //读取文件1
                    crc = 0x90;
                    // Checksum 0x90 ^ flag: flag '01' gives 0x91 and the frame 20 02 91 90 01 0D.
                    crc ^= Convert.ToInt32(ary_Params[0]);

                    sd_data = "2002" + crc.ToString("X2") + "90" + ary_Params[0] + "0D";
                    if (!SendData(sd_data))
                    {
                        return "0|发送读文件1数据时出错，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    // File 1's reply must be at least 80 hex characters; with flag '01' the 0x54 =
                    // 84 characters (42 bytes) after the status byte are kept, followed by the two
                    // characters saved from the select reply.
                    if (rec.Length < 80 || !rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|读文件1数据时出错，操作失败！";
                    }

                    //截取文件头数据
                    if (ary_Params[0] == "01")
                        rtn_str += rec.Substring(10, 0x54) + r_info;

                    //读取文件2
                    crc = 0x91;
                    // Files 2 and 3 follow the same pattern with commands 91 and 92, and with flag
                    // '01' each adds DL_HEAD = 32 characters from after its status byte.
                    crc ^= Convert.ToInt32(ary_Params[1]);

                    sd_data = "2002" + crc.ToString("X2") + "91" + ary_Params[1] + "0D";
                    if (!SendData(sd_data))
                    {
                        return "0|发送读文件2数据时出错，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|读文件2数据时出错，操作失败！";
                    }

                    //截取文件数据                
                    if (ary_Params[1] == "01")
                        rtn_str += rec.Substring(10, DL_HEAD);

                    //读取文件3
                    crc = 0x92;
                    crc ^= Convert.ToInt32(ary_Params[2]);

                    sd_data = "2002" + crc.ToString("X2") + "92" + ary_Params[2] + "0D";
                    if (!SendData(sd_data))
                    {
                        return "0|发送读文件3数据时出错，操作失败！";
                    }
                    rec = getRecData();
                    if (rec == "")
                    {
                        return "0|发卡器不响应，请检查连线是否正确！";
                    }
                    if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                    {
                        return "0|读文件3数据时出错，操作失败！";
                    }

                    //截取文件数据                
                    if (ary_Params[2] == "01")
                        rtn_str += rec.Substring(10, DL_HEAD);

                    if (beep)
                    {
                        sd_data = "20018B8B0D";
                        SendData(sd_data);
                    }

                    // With flags '01|00|01' the payload is 84 + 2 + 32 = 118 hex characters; with
                    // every flag '00' it is empty.
                    return "1|" + rtn_str;
                }
                else
                    return "0|串口打开失败，串口不存在或者被其他程序占用！";
            }
            catch (Exception e)
            {
                return "0|" + e.ToString();
            }
            finally
            {
                CloseCOM();
            }
        }

        /// <summary>
        /// Sends an amount with command 9B after the handshake, without the 8F step, as four
        /// big-endian bytes from GetWriteMoney2; 12.34 gives the frame 20 05 4D 9B 00 00 04 D2 0D.
        /// The reply to 9B is not read; once the send succeeds the method always beeps and returns
        /// '1|' with nothing after it.
        /// </summary>
        public string DispMoneyCPUCard(double e_Money)
        {
            string rec = "";
            string sd_data = "";
            string r_info = "";
            string rtn_str = "";
            string str_Money = GetWriteMoney2(e_Money);

            int i, crc;
            try
            {
                if (!OpenCOM())
                {
                    return "0|串口打开失败，串口不存在或者被其他程序占用！";
                }

                sd_data = "200180800D";
                if (!SendData(sd_data))
                {
                    return "0|命令发送不成功，操作失败！";
                }
                rec = getRecData();
                if (rec == "")
                {
                    return "0|发卡器不响应，请检查连线是否正确！";
                }
                if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                {
                    return "0|接收数据校验错误，操作失败！";
                }

                sd_data = "200181810D";
                if (!SendData(sd_data))
                {
                    return "0|天线范围内没有卡，操作失败！";
                }
                rec = getRecData();
                if (rec == "")
                {
                    return "0|发卡器不响应，请检查连线是否正确！";
                }
                if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                {
                    return "0|天线范围内没有卡，操作失败！";
                }

                sd_data = "200182820D";
                if (!SendData(sd_data))
                {
                    return "0|不能获得IC卡卡号，操作失败！";
                }
                //读取卡号
                rec = getRecData();
                if (rec == "")
                {
                    return "0|发卡器不响应，请检查连线是否正确！";
                }
                if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00")
                {
                    return "0|不能获得IC卡卡号，操作失败！";
                }
                sd_data = "200183830D";
                if (!SendData(sd_data))
                {
                    return "0|选定IC卡时出错，操作失败！";
                }
                //选卡
                rec = getRecData();
                if (rec == "")
                {
                    return "0|发卡器不响应，请检查连线是否正确！";
                }
                if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(8, 2) != "00" || rec.Length < 18)
                {
                    return "0|选定IC卡时出错，操作失败！";
                }
                r_info = rec.Substring(10, 2);

                // Same length and checksum rule as WriteCPUCard's fourth field, with the checksum
                // starting at the command 0x9B.
                crc = 0x9B;
                for (i = 0; i < str_Money.Length; i += 2)
                {
                    crc ^= Convert.ToInt32(str_Money.Substring(i, 2), 16);
                }

                //写文件4-金额显示
                sd_data = "20" + (str_Money.Length / 2 + 1).ToString("X2") + crc.ToString("X2") + "9B" + str_Money + "0D";

                if (!SendData(sd_data))
                {
                    return "0|发送显示金额数据时出错，操作失败！";
                }

                Thread.Sleep(200);

                sd_data = "20018B8B0D";
                SendData(sd_data);

                return "1|" + rtn_str;
            }
            catch (Exception e)
            {
                return "0|" + e.ToString();
            }
            finally
            {
                CloseCOM();
            }
        }


        /// <summary>
        /// Writes a blank layout through WriteCPUCard: file 1 gets 43 bytes starting with 01, files
        /// 2 and 3 get 17 bytes each starting with 01, and the fourth field is four zero bytes.
        /// Returns true only when WriteCPUCard's result begins with '1'.
        /// </summary>
        public bool FormatCPUCard(bool beep)
        {
            // PadRight counts the '|' as well: '|01'.PadRight(35) leaves 34 hex characters, 17
            // bytes, after the separator, while '01'.PadRight(86) gives 43 bytes.
            string str_Data = "01".PadRight(0x2B * 2, '0') + "|01".PadRight(0x11 * 2 + 1, '0') + "|01".PadRight(0x11 * 2 + 1, '0') + "|00000000";
            string rtn_str = this.WriteCPUCard(str_Data, beep);

            if (rtn_str.Split('|')[0] == "1")
                return true;

            return false;
        }

        /// <summary>
        /// Collects stored records from the device: one 8C command, then repeated 00 commands, each
        /// answered by a 20-byte record starting 2017, until a send fails or a reply is anything
        /// else. Records are joined by '&amp;' and their fields by '|'. A failure before the loop,
        /// or any exception, gives an empty string.
        /// </summary>
        public string ReadATMData()
        {
            string rec = "";
            string sd_data = "";
            try
            {
                if (!OpenCOM())
                {
                    return "";
                }

                sd_data = "20018C8C0D";
                if (!SendData(sd_data))
                {
                    return "";
                }
                // getRecData2's length test reads the second byte as decimal and adds three, which
                // is what lets the 20-byte 2017 records through.
                rec = getRecData2();
                if (rec == "")
                {
                    return "";
                }

                // Besides needing the 20...0D framing, this exact five-byte reply also ends the
                // call with an empty string.
                if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec == "2002D0D00D")
                {
                    return "";
                }

                string str_ATMDATA = "";

                while (true)
                {

                    // One record is requested per 00 command; an empty reply after the timeout
                    // fails StartsWith and ends the loop, as does any frame whose first two bytes
                    // are not 20 17.
                    sd_data = "200100000D";
                    if (SendData(sd_data))
                    {
                        rec = getRecData2();
                        if (!rec.StartsWith("20") || !rec.EndsWith("0D") || rec.Substring(0, 4) != "2017")
                        {
                            break;
                        }
                        else
                        {
                            // Record layout by hex position: 4-11 kept as text, 12-13 skipped,
                            // 14-17 and 18-25 two hex values printed in hundredths, and 26-37 six
                            // two-digit fields yy, MM, dd, HH, mm, ss printed as 20yy-MM-dd
                            // HH:mm:ss. For example 04D2 at 14-17 prints as 12.34. Each record
                            // ends with '&'.
                            str_ATMDATA += rec.Substring(4, 8) + "|" + (Convert.ToInt32(rec.Substring(14, 4), 16) / 100.00).ToString() + "|" + (Convert.ToInt32(rec.Substring(18, 8), 16) / 100.00).ToString() +
                                 "|20" + rec.Substring(0x1A, 2) + "-" + rec.Substring(0x1C, 2) + "-" + rec.Substring(0x1E, 2) + " " + rec.Substring(0x20, 2) + ":" + rec.Substring(0x22, 2) + ":" + rec.Substring(0x24, 2) + "&";
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                // Drops the final '&' so separators appear only between records.
                if (str_ATMDATA.EndsWith("&"))
                    str_ATMDATA = str_ATMDATA.Substring(0, str_ATMDATA.Length - 1);

                return str_ATMDATA;
            }
            catch
            {
                return "";
            }
            finally
            {
                CloseCOM();
            }
        }
    }
}
