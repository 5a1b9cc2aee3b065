/*
 * Declares constant aliases for protocol values in the System.Net and
 * System.Security.Authentication namespaces, so code in those namespaces can name Tls13, Tls12,
 * Tls11 and SystemDefault through these static classes. Tls13 is produced by casting a number
 * rather than naming an enum member; the other constants re-expose members the enums already have.
 */
using System.Net;
using System.Security.Authentication;

namespace System.Net
{
    public static class SecurityProtocolTypeExtensions
    {
        // https://docs.microsoft.com/ja-jp/archive/blogs/calvin_hsia/http-in-dotnet-security-ssltls-sslprotocols-and-securityprotocoltype
        // Targeting .NET 4.7- : Enable Tls1.2 for HTTPwebrequest communications  
        // System.Net.SecurityProtocolType & Tls1.2 sorting is recommended following.
        // --> https://docs.microsoft.com/ja-jp/dotnet/framework/network-programming/tls
        
        // .NET4.8や、新しいバージョンではオーバーロードに許可してセットを不正としたので、既存のコードに影響しないように既存の古い拡張メソッドで
        // Tls1.3を含んでうまく動作させるよう対応違う名前空間のための、古いenumを利用。使用箇所は集約してるのでHttpReceiveServiceプロジェクトのみ。

        /// <summary>.NET 4.7以下でTls13用に新たに追加した値</summary>
        public const SecurityProtocolType Tls13 = (SecurityProtocolType)12288;
        public const SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;
        public const SecurityProtocolType Tls11 = SecurityProtocolType.Tls11;
        public const SecurityProtocolType SystemDefault = SecurityProtocolType.SystemDefault;
    }
}

namespace System.Security.Authentication
{
    /// <summary>
    /// The same aliases for SslProtocols, except that this class has no SystemDefault entry.
    /// </summary>
    public static class SslProtocolsExtensions
    {
        // HttpReceiveServiceプロジェクト内だけのEx用名前空間にしてあるので実コードに影響与えない

        /// <summary>.NET 4.7以下でTls13用に新たに追加した値</summary>
        public const SslProtocols Tls13 = (SslProtocols)12288;
        public const SslProtocols Tls12 = SslProtocols.Tls12;
        public const SslProtocols Tls11 = SslProtocols.Tls11;
    }
}
