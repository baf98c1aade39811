/*
 * Wraps BouncyCastle DES and EDE 3DES so that each public method turns one hex-encoded 8-byte
 * block into another under a hex key. All three delegate to DesBlock with a fresh engine per call.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities.Encoders;

namespace CardReader
{
    /// <summary>
    /// DES 加解密：一个8字节数据块，数据和密钥均为十六进制字符串（ECB）
    /// </summary>
    internal class EncodeUnEncode
    {
        /// <summary>
        /// 单DES加密
        /// </summary>
        public string EncryStr(string str_Data, string str_Key)
        {
            return DesBlock(new DesEngine(), str_Data, str_Key, true);
        }

        /// <summary>
        /// 单DES解密
        /// </summary>
        public string DecryStr(string str_Data, string str_Key)
        {
            return DesBlock(new DesEngine(), str_Data, str_Key, false);
        }

        /// <summary>
        /// 双倍长密钥3DES（EDE）
        /// </summary>
        public string TriDesOperation(string str_Data, string str_Key, TDesMode mode)
        {
            // Any mode other than dmEncry decrypts.
            return DesBlock(new DesEdeEngine(), str_Data, str_Key, mode == TDesMode.dmEncry);
        }

        //弱密钥（如 FFFFFFFFFFFFFFFF）也照常使用
        private static string DesBlock(IBlockCipher engine, string str_Data, string str_Key, bool isEncry)
        {
            byte[] result = new byte[8];
            // The key length must suit the engine: 8 bytes for DES, 16 or 24 for EDE. Only the
            // first 8 decoded bytes of str_Data are processed, and a shorter input makes
            // ProcessBlock throw.
            engine.Init(isEncry, new KeyParameter(Hex.Decode(str_Key)));
            engine.ProcessBlock(Hex.Decode(str_Data), 0, result, 0);
            // The result is always 16 uppercase hex digits.
            return Hex.ToHexString(result).ToUpper();
        }
    }
}
