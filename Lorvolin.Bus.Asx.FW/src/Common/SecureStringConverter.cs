/*
 * Converts between plain strings and SecureString. Encode appends each character to a new
 * SecureString. Decode copies a SecureString into unmanaged memory, reads it back as UTF-16
 * characters, and then zeroes and frees that memory. Both methods catch any exception and return
 * an empty value instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Lorvolin.Bus.Asx.FW.Common {
    /// <summary>
    /// SecureString型の変換を行うクラスです。
    /// </summary>
    public sealed class SecureStringConverter {
        /// <summary>
        /// 与えられた文字を暗号化SecureStirng型に変換します。
        /// </summary>
        /// <param name="plainText">暗号化したい文字</param>
        /// <returns>SecureString型に変換された文字</returns>
        public static SecureString Encode(string plainText) {
            SecureString result = new SecureString();

            try {
                foreach (char c in plainText) {
                    result.AppendChar(c);
                }
                return result;
            }
            catch {
                // A null plainText makes the foreach throw, so the caller gets an empty
                // SecureString rather than an exception.
                return new SecureString();
            }
        }

        /// <summary>
        /// 与えられた暗号化SecureString型文字を通常の文字列に変換します。
        /// </summary>
        /// <param name="encryptedText">復号したいSecureString型文字</param>
        /// <returns>変換された文字列</returns>
        public static string Decode(SecureString encryptedText) {
            IntPtr pText = IntPtr.Zero;

            try {
                // Length counts characters, and Marshal.Copy reads exactly that many UTF-16 chars
                // from the unmanaged block.
                char[] charArray = new char[encryptedText.Length];
                pText = Marshal.SecureStringToCoTaskMemUnicode(encryptedText);
                Marshal.Copy(pText, charArray, 0, charArray.Length);
                return new String(charArray);
            }
            catch {
                // A null argument throws inside the try as well, so both null input and any
                // marshalling failure come back as String.Empty.
                return String.Empty;
            }
            finally {
                if (pText != IntPtr.Zero) {
                    // The unmanaged copy is zeroed before it is freed, so the plain text does not
                    // stay in that block.
                    Marshal.ZeroFreeCoTaskMemUnicode(pText);
                }
            }
        }
    }
}
