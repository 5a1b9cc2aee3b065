/*
 * Accepts TCP connections, optionally under TLS, and answers each with one empty HTTP response:
 * 200 when the configured authentication passes, otherwise 401 with a Basic or Digest challenge.
 * Start binds the listener and runs the accept loop on a background thread. Each connection gets
 * its own thread, which reads the request line, headers and body, checks Authorization, writes the
 * response, closes and writes an access-log line. Properties must be set before Start reads them.
 * _clients lets Stop close open connections, and _nonces ties issued Digest challenges to the
 * responses checked later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace HttpReceiveService
{
    /// <summary>
    /// HTTP/HTTPS受信クラス
    /// </summary>
    internal class HttpReceiver
    {
        /// <summary>認証方式</summary>
        public enum AuthenticationTypes
        {
            NONE,
            BASIC,
            /// <summary>
            /// authenticate and challenge handle DIGEST as their default case rather than by name.
            /// </summary>
            DIGEST,
        }

        #region privateメンバ
        /// <summary>Serviceクラス参照（Digest認証のrealmに使用）</summary>
        private ServiceBase _svcbase;
        /// <summary>待受けソケット</summary>
        private TcpListener _listener;
        /// <summary>HTTPS用証明書</summary>
        private X509Certificate2 _cert;
        /// <summary>認証情報（ユーザー名→パスワード）</summary>
        private Dictionary<string, string> _usernameAndPassword = new Dictionary<string, string>();
        /// <summary>接続中のクライアント</summary>
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        /// <summary>発行したDigest認証のnonce</summary>
        private readonly ConcurrentDictionary<string, bool> _nonces = new ConcurrentDictionary<string, bool>();
        #endregion

        #region プロパティ
        /// <summary>ポート番号</summary>
        public int Port { get; set; }

        /// <summary>https設定</summary>
        public bool SecureEnable { get; set; }

        /// <summary>認証方式</summary>
        public AuthenticationTypes AuthenticationType { get; set; }

        /// <summary>自己証明書のパス</summary>
        public string CertFilePath { get; set; }

        /// <summary>自己証明書パスワード</summary>
        public string CertFilePassword { get; set; }
        #endregion

        #region 公開メソッド
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="svcbase">親のService参照</param>
        public HttpReceiver(ServiceBase svcbase)
        {
            _svcbase = svcbase;
        }

        /// <summary>
        /// 認証情報を新しい辞書で置き換える
        /// </summary>
        /// <param name="usernameAndPassword">ユーザー名→パスワード</param>
        public void UsernameAndPasswordSetNewDictionary(Dictionary<string, string> usernameAndPassword)
        {
            // Copies the dictionary, so the caller's later edits are not seen; each authentication
            // reads the field anew, so a swap applies from the next request.
            _usernameAndPassword = new Dictionary<string, string>(usernameAndPassword);
        }

        /// <summary>
        /// 受信開始
        /// </summary>
        public void Start()
        {
            // A certificate or port that cannot be used throws here, to the caller.
            _cert = SecureEnable ? new X509Certificate2(CertFilePath, CertFilePassword) : null;
            TcpListener listener = new TcpListener(IPAddress.Any, Port);
            listener.Start();
            // Stored only after a successful bind, so a failed bind leaves the previous value.
            _listener = listener;
            // The loop gets the listener as a local, so Stop clearing _listener does not affect
            // it; a background thread does not keep the process alive.
            new Thread(() => acceptLoop(listener)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 受信停止
        /// </summary>
        public void Stop()
        {
            // The null check lets Stop run before Start or twice.
            if (_listener != null)
            {
                // Stopping the listener makes the pending AcceptTcpClient throw, which ends
                // acceptLoop.
                _listener.Stop();
                _listener = null;
            }
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    // Closing a client makes its blocked read fail and ends that serve thread;
                    // Stop does not wait for it.
                    client.Close();
                }
                _clients.Clear();
            }
        }
        #endregion

        #region 処理
        /// <summary>
        /// 接続受付ループ（Stopで待受けが閉じられるまで）
        /// </summary>
        private void acceptLoop(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (_clients)
                    {
                        // Registered before the serve thread starts, so Stop can close it at any
                        // point.
                        _clients.Add(client);
                    }
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the loop for good, including the one caused by Stop; nothing
                // restarts it.
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// 一接続の処理（一要求に応答して切断）
        /// </summary>
        private void serve(TcpClient client)
        {
            try
            {
                // Disposing the client and the stream closes the connection after its one
                // response.
                using (client)
                using (Stream stream = openStream(client))
                {
                    // The access log records the remote IP address without its port.
                    handleRequest(stream, ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString());
                }
            }
            catch (Exception ex)
            {
                // A failed TLS handshake, a malformed request or a broken connection is only
                // traced; the client gets no response and no access-log line is written.
                Trace.WriteLine(ex);
            }
            finally
            {
                lock (_clients)
                {
                    // Runs even after Stop has cleared the list; Remove then just returns false.
                    _clients.Remove(client);
                }
            }
        }

        /// <summary>
        /// 通信ストリーム取得（httpsはSslStreamで包む）
        /// </summary>
        private Stream openStream(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            // Read once into a local so the whole handshake uses one certificate.
            X509Certificate2 cert = _cert;
            if (cert == null)
            {
                return stream;
            }
            // Disposing the SslStream also closes the network stream.
            SslStream ssl = new SslStream(stream, false);
            // No client certificate is requested and no revocation check is made; the handshake is
            // limited to the two protocol flags passed.
            ssl.AuthenticateAsServer(cert, false, SslProtocolsExtensions.Tls12 | SslProtocolsExtensions.Tls13, false);
            return ssl;
        }

        /// <summary>
        /// 要求の読込み、認証、応答、アクセスログ出力
        /// </summary>
        private void handleRequest(Stream stream, string clientAddress)
        {
            // "GET /upload?x=1 HTTP/1.1" splits into three parts. A connection closed before any
            // byte gives null, then one empty part, so the method returns with no response and no
            // log.
            string[] requestLine = (readLine(stream) ?? "").Split(' ');
            if (requestLine.Length < 2)
            {
                return;
            }
            string method = requestLine[0];
            // The path keeps its query string exactly as sent.
            string path = requestLine[1];

            // Names match case-insensitively; a repeated header keeps its last value.
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string line;
            // Stops at the blank line that ends the headers, or at end of stream.
            while (!string.IsNullOrEmpty(line = readLine(stream)))
            {
                int colon = line.IndexOf(':');
                // Lines without a colon, or starting with one, are skipped.
                if (colon > 0)
                {
                    headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }

            // 本文を読み捨てる
            string contentLength;
            if (headers.TryGetValue("Content-Length", out contentLength))
            {
                // A non-numeric or negative value throws, and serve's catch drops the connection;
                // otherwise the body is read in full before answering.
                byte[] body = new byte[int.Parse(contentLength)];
                for (int read = 0, n; read < body.Length; read += n)
                {
                    // A stream that ends early aborts the request with no response.
                    if ((n = stream.Read(body, read, body.Length - read)) == 0)
                    {
                        return;
                    }
                }
            }

            string authorization;
            // A missing header leaves authorization null, which fails every type but NONE.
            headers.TryGetValue("Authorization", out authorization);
            string user;
            bool authenticated = authenticate(method, authorization, out user);

            StringBuilder response = new StringBuilder(authenticated ? "HTTP/1.1 200 OK\r\n" : "HTTP/1.1 401 Unauthorized\r\n");
            if (!authenticated)
            {
                // For Digest this also records a new nonce.
                response.Append("WWW-Authenticate: ").Append(challenge()).Append("\r\n");
            }
            // No body; Connection: close tells the client the socket closes after this response.
            response.Append("Content-Length: 0\r\nConnection: close\r\n\r\n");
            byte[] bytes = Encoding.ASCII.GetBytes(response.ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();

            // Written after the response. user is - for NONE and for headers rejected before a
            // name is read; otherwise it is the claimed name, even on 401.
            AccessLog.Write(clientAddress, user, method, path, authenticated ? 200 : 401);
        }

        /// <summary>
        /// 一行読込み（CRLFは除く、接続終了ならnull）
        /// </summary>
        private static string readLine(Stream stream)
        {
            // Reads one byte at a time so nothing past the current line is consumed, which leaves
            // the body in the stream for handleRequest.
            List<byte> bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                {
                    // At end of stream the result is null only if nothing was read; a partial last
                    // line is returned without removing a CR.
                    return bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
                }
                bytes.Add((byte)b);
            }
            // "Host: x" followed by CR LF gives "Host: x".
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        /// <summary>
        /// 認証
        /// </summary>
        /// <param name="method">メソッド</param>
        /// <param name="authorization">Authorizationヘッダ（なしはnull）</param>
        /// <param name="user">認証したユーザー名（なしは-）</param>
        /// <returns>true:認証OK</returns>
        private bool authenticate(string method, string authorization, out string user)
        {
            user = "-";
            switch (AuthenticationType)
            {
                case AuthenticationTypes.NONE:
                    return true;

                case AuthenticationTypes.BASIC:
                    if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    // Substring(6) drops the scheme. Decoded text "u:p:q" splits at the first
                    // colon into "u" and "p:q", so a password may contain colons. Invalid Base64
                    // throws and is handled by serve.
                    string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())).Split(new[] { ':' }, 2);
                    // Set before the password check, so the access log shows the claimed name on a
                    // 401.
                    user = pair[0];
                    // Text without a colon gives one part and fails.
                    return pair.Length == 2 && checkPassword(pair[0], pair[1]);

                default:
                    if (authorization == null || !authorization.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    // RFC 2617: the fields of the header, quoted or not.
                    Dictionary<string, string> fields = Regex.Matches(authorization.Substring(7), "(\\w+)=(?:\"([^\"]*)\"|([^\\s,]*))")
                        .Cast<Match>()
                        .ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
                    string username, nonce, uri, nc, cnonce, qop, digest, password;
                    // All seven fields must be present, qop must be exactly auth, the nonce must
                    // be one that challenge issued, and the user must exist; a repeated field name
                    // makes ToDictionary throw instead.
                    if (!fields.TryGetValue("username", out username) || !fields.TryGetValue("nonce", out nonce)
                        || !fields.TryGetValue("uri", out uri) || !fields.TryGetValue("nc", out nc)
                        || !fields.TryGetValue("cnonce", out cnonce) || !fields.TryGetValue("qop", out qop)
                        || !fields.TryGetValue("response", out digest)
                        || qop != "auth" || !_nonces.ContainsKey(nonce)
                        || !_usernameAndPassword.TryGetValue(username, out password))
                    {
                        return false;
                    }
                    user = username;
                    // HA1 uses this service's realm, not the one the client sent.
                    string ha1 = md5(username + ":" + realm + ":" + password);
                    // HA2 hashes the uri field from the header, not the request-line path.
                    string ha2 = md5(method + ":" + uri);
                    // The RFC 2617 qop=auth response; the client's hex is lowercased to match
                    // md5's output.
                    return md5(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + ha2) == digest.ToLowerInvariant();
            }
        }

        /// <summary>
        /// ユーザー名とパスワードの照合
        /// </summary>
        private bool checkPassword(string username, string password)
        {
            string expected;
            // Ordinal, case-sensitive comparison of the stored password.
            return _usernameAndPassword.TryGetValue(username, out expected) && expected == password;
        }

        /// <summary>
        /// 認証失敗時のWWW-Authenticate値
        /// </summary>
        private string challenge()
        {
            // challenge is only called after a failure, which NONE never has, so the type here is
            // BASIC or DIGEST.
            if (AuthenticationType == AuthenticationTypes.BASIC)
            {
                return "Basic realm=\"" + realm + "\"";
            }
            string nonce = Guid.NewGuid().ToString("N");
            // authenticate accepts only nonces stored here.
            _nonces[nonce] = true;
            return "Digest realm=\"" + realm + "\", qop=\"auth\", algorithm=MD5, nonce=\"" + nonce + "\"";
        }

        /// <summary>認証のrealm（サービス名）</summary>
        private string realm
        {
            // Falls back to a fixed name when constructed without a service.
            get { return _svcbase != null ? _svcbase.ServiceName : "HttpReceiveService"; }
        }

        /// <summary>
        /// MD5ハッシュ（小文字16進）
        /// </summary>
        private static string md5(string text)
        {
            using (MD5 hash = MD5.Create())
            {
                // Two lowercase hex digits per byte, 32 characters in all.
                return string.Concat(hash.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
        #endregion
    }
}
