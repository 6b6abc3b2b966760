/*
 * Parses a hex string into bytes and decrypts them with Triple DES, then decodes the result as
 * UTF-16 text. The key and the IV are both derived from one key string. Decode checks the
 * arguments and parses the hex, Decrypt runs the cipher, and GenerateKey stretches the key string
 * to whatever byte length the provider asks for.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Globalization;

namespace Lorvolin.Bus.Asx.FW.Common {
    /// <summary>
    /// 暗号回りを扱うクラスです。
    /// </summary>
    public sealed class TdesConverter {
        /// <summary>
        /// string型の16進表記の暗号化されたバイト配列を、TDESを解読し、デコードして返します。
        /// </summary>
        /// <param name="key">暗号化の鍵となる文字列。マルチバイト文字への対応はなし。</param>
        /// <param name="encryptedText">16進表記になった暗号化バイト配列</param>
        /// <returns>デコードされた結果のstring型文字列</returns>
        /// <exception cref="System.ArgumentNullException">keyとencryptedTextにnullが与えられたとき</exception>
        public static string Decode(string key, string encryptedText) {
            if (key == null){
                throw new ArgumentNullException("key");
            }
            if (encryptedText == null) {
                throw new ArgumentNullException("encryptedText");
            }

            // Each pair of hex characters gives one byte, e.g. "0A1F" becomes {0x0A, 0x1F}. An odd
            // trailing character is ignored, and a non-hex pair makes Byte.Parse throw
            // FormatException.
            byte[] cryptData = new byte[encryptedText.Length / 2];
            int pos = 0;

            for (int ix = 0; ix < cryptData.Length; ix++) {
                string conv = encryptedText.Substring(pos, 2);
                pos += 2;
                cryptData[ix] = Byte.Parse(conv, NumberStyles.HexNumber);
            }

            return Decrypt(cryptData, key);
        }

        /// <summary>
        /// TDESを用いて暗号化されたバイト配列を解読し、Unicodeでデコードして返します。
        /// keyはマルチバイト文字に対応していません。
        /// </summary>
        /// <param name="cryptData">暗号化されたバイト配列</param>
        /// <param name="key">暗号化の鍵となる文字列。マルチバイト文字への対応はなし</param>
        /// <returns>デコードされた結果のstring型文字列</returns>
        private static string Decrypt(byte[] cryptData, string key) {
            //インスタンスの生成
            TripleDESCryptoServiceProvider csp = new TripleDESCryptoServiceProvider();
            // The provider's default sizes (a 24-byte key and an 8-byte IV) set how many bytes are
            // derived. Both use the same formula, so the IV equals the first 8 bytes of the key.
            csp.Key = GenerateKey(key, csp.Key.Length);
            csp.IV = GenerateKey(key, csp.IV.Length);


            //復号して、結果をbyte[]配列に変換
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, csp.CreateDecryptor(csp.Key, csp.IV), CryptoStreamMode.Write);
            cs.Write(cryptData, 0, cryptData.Length);
            // Closing the CryptoStream flushes the final block and strips the padding. A wrong key
            // or corrupt data shows up here as a CryptographicException.
            cs.Close();

            byte[] result = ms.ToArray();

            ms.Close();

            // The plain bytes are read as UTF-16 little-endian, so they must have been produced
            // with the same encoding.
            return Encoding.Unicode.GetString(result);
        }

        /// <summary>
        /// 暗号化に用いる鍵を生成して返します。
        /// keyはマルチバイト文字に対応していません。
        /// </summary>
        /// <param name="keyString">鍵となる文字列。マルチバイト文字への対応はなし</param>
        /// <param name="len">byte配列の長さ</param>
        /// <returns>生成した暗号鍵となるバイト配列</returns>
        private static byte[] GenerateKey(string keyString, int len) {
            //鍵となるbyte型配列を生成
            byte[] key = new byte[len];

            //keyは実行時に文字列から情報を取り出す
            for (int i = 0; i < len; i++) {
                //char型はAscii対応なので、範囲には気をつけよう
                key[i] = (byte)(keyString[i % keyString.Length] + i);
            }

            // Each byte is the key character at i modulo the key length, plus i, keeping the low 8
            // bits. For example, "ab" with len 3 gives 97, 98+1=99, 97+2=99. An empty key string
            // makes the modulo throw DivideByZeroException.
            return key;
        }
    }
}
