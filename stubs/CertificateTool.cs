// CertificateTool's key and decoder (CertificateTool.AsEKC). AsEKManager is a STAND-IN whose key
// is a fixed string of this project's; TdesConverter.Decode is real: Base64 text, TripleDES in ECB
// mode with PKCS7 padding, the key's ASCII bytes as the key, UTF-8 result.
using System;
using System.Security.Cryptography;
using System.Text;

namespace CertificateTool.AsEKC
{
    /// <summary>
    /// 暗号化キー管理（スタンドイン）
    /// </summary>
    public static class AsEKManager
    {
        /// <summary>
        /// 暗号化キー（24文字）の取得
        /// </summary>
        public static string getAsEK()
        {
            return "HttpReceiveStandInKey24!";
        }
    }

    /// <summary>
    /// TripleDES変換
    /// </summary>
    public static class TdesConverter
    {
        /// <summary>
        /// 復号化
        /// </summary>
        /// <param name="key">キー（24文字）</param>
        /// <param name="text">Base64の暗号文</param>
        /// <returns>平文</returns>
        public static string Decode(string key, string text)
        {
            using (TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider())
            {
                tdes.Key = Encoding.ASCII.GetBytes(key);
                tdes.Mode = CipherMode.ECB;
                tdes.Padding = PaddingMode.PKCS7;
                byte[] src = Convert.FromBase64String(text);
                using (ICryptoTransform dec = tdes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(dec.TransformFinalBlock(src, 0, src.Length));
                }
            }
        }
    }
}
