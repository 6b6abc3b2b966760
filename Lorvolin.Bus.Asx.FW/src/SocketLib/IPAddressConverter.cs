using System;
using System.ComponentModel;
using System.Net;
using System.Globalization;

using Lorvolin.Bus.Asx.FW.Common;

namespace Lorvolin.Bus.Asx.FW.SocketLib
{
    /// <summary>
    /// <see cref="SocketServerComponent" />のIPアドレスを定めるTypeConverterクラスです。
    /// </summary>
    internal class IPAddressConverter : TypeConverter
    {
        #region TypeConverterの実装

        /// <summary>
        /// 指定した種類の値をこのコンバータのオブジェクトに変換できるかどうかを判定します。
        /// </summary>
        /// <param name="context"><see cref="T:System.ComponentModel.ITypeDescriptorContext" />。</param>
        /// <param name="sourceType">変換したいデータの<see cref="T:System.ComponentModel.Design.Serialization.IDesignerSerializationManager" />のデータ型。</param>
        /// <returns>このコンバータが、指定したデータ型のオブジェクトを変換できるときは true。それ以外の場合は false。</returns>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Allows the designer to turn typed text into an address.
            if (sourceType == typeof(string))
            {
                // 文字列型には変換できるように
                return true;
            }

            // 文字列型の変換以外は、基本クラスの動作に依存する
            return base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// データ型を別の型に変換します。
        /// </summary>
        /// <param name="context"><see cref="T:System.ComponentModel.ITypeDescriptorContext" />。</param>
        /// <param name="culture">グローバル化対応のための<see cref="T:System.Globalization.CultureInfo" />。</param>
        /// <param name="value">変換対象データ。</param>
        /// <returns>変換された値。</returns>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // An empty string becomes null, which ListenIPAddress turns into the host's first
            // address at run time.
            if (value is string)
            {
                // 変換対象が文字列型のとき
                if ((value as string).Length == 0)
                {
                    // 空文字列はnull
                    return null;
                }

                // IPAddressに変換
                IPAddress ret;
                // TryParse accepts both IPv4 and IPv6 text. Anything else throws, so the designer
                // rejects the entry.
                if (IPAddress.TryParse((string)value, out ret))
                {
                    // 有効なIPを入力したとき
                    return ret;
                }
                else
                {
                    // 有効なIPではないとき
                    throw new ArgumentException("指定された内容はIPアドレスではありません。", "value");
                }
            }

            // 文字列以外のデータ型に変換するときは、基本クラスの動作に依存する
            return base.ConvertFrom(context, culture, value);
        }

        /// <summary>
        /// このインスタンスの変更可能な値を、指定されたタイプに変換します。
        /// </summary>
        /// <param name="context">指定されたタイプに関する追加情報を提供する ITypeDescriptorContext。このパラメーターはオプションです。そのため、null になる場合があります。</param>
        /// <param name="culture">指定された <see cref="T:System.Globalization.CultureInfo" />。</param>
        /// <param name="value">指定されたタイプに変換する値。</param>
        /// <param name="destinationType">変換する先のタイプ。</param>
        /// <returns>指定されたタイプに変換される変換済みの値。</returns>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // value is compared as an object reference, so only null (from empty text) and the
            // IPAddress.None instance itself are shown as empty text.
            if (destinationType == typeof(string))
            {
                // 変換対象が文字列型
                return (value == null || value == IPAddress.None) ? "" : value.ToString();
            }
            // 文字列型の変換以外は、基本クラスの動作に依存する
            return base.ConvertTo(context, culture, value, destinationType);
        }
        #endregion TypeConverterの実装
    }
}
