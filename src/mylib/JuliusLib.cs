using System;
using System.Text;

using CP = System.UInt32;

namespace mylib
{
    // Juliusの文字コード変換の設定
    internal static class JuliusLib
    {
        // 入力側のコードページ（単語の文字列はこれで読む）
        internal static CP from_cp;

        // 出力側のコードページ
        internal static CP to_cp;

        static JuliusLib()
        {
            // shift_jis や euc-jp などのコードページを使えるようにする
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>
        /// Gives the code page of an encoding name such as "utf-8" or "shift_jis", or of a code
        /// page number such as "932"; an unknown one gives all bits set.
        /// </summary>
        internal static unsafe CP StrToCp(sbyte* name)
        {
            string text = new string(name);
            try
            {
                int number;
                Encoding encoding = int.TryParse(text, out number) ? Encoding.GetEncoding(number) : Encoding.GetEncoding(text);
                return (CP)encoding.CodePage;
            }
            catch (ArgumentException)
            {
                return CP.MaxValue;
            }
            catch (NotSupportedException)
            {
                return CP.MaxValue;
            }
        }
    }
}
