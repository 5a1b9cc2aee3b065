/*
 * Runs the service in process through HostedService and judges its start-up decisions by the
 * application log file, the registry state and whether the port answers. It then sends Basic,
 * Digest and HTTPS requests over a real socket. For each test the constructor resets the registry
 * values, option list and log files and picks a free port, and Dispose stops the service. Parallel
 * runs are disabled because all tests share the registry key, these files, the asdb folder and the
 * static option list.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using HttpReceiveService;
using Lorvolin.Bus.Asx.FW.Common;
using Lorvolin.Bus.Asx.FW.RegistryLib;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HttpReceiveService.Tests
{
    /// <summary>The service as the Service Control Manager (or mono-service) drives it.</summary>
    public class HostedService : Service
    {
        public void Start() { OnStart(new string[0]); }
        public void StopService() { OnStop(); }
        /// <summary>
        /// Reads the private _proc field by reflection; the tests read null as OnStart returning
        /// before it created a worker.
        /// </summary>
        public object Proc { get { return typeof(Service).GetField("_proc", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this); } }
    }

    public class ServiceTests : IDisposable
    {
        const string Key = "SOFTWARE\\garsaVik\\ASM300";
        /// <summary>
        /// The new-path data folder, matching the FileMoveState 2 set in the constructor, where the
        /// tests expect the service's logs.
        /// </summary>
        static readonly string Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "garsaVik/ASM300");
        static readonly string APLogFile = Path.Combine(Data, "log/APLog.log");
        static readonly string AccessLogDir = Path.Combine(Data, "http");
        readonly HostedService service = new HostedService();
        readonly int port;

        public ServiceTests()
        {
            // Moved files, no version-up running: OnStart goes on to the worker.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                key.SetValue("FileMoveState", 2);
                key.SetValue("AsdbUpdateState", 2);
            }
            // No certificate password is stored unless a test writes one.
            Registry.LocalMachine.DeleteSubKeyTree(Key + "\\CertificateTool", false);
            ConstantManager.OptionList.Clear();
            File.Delete(APLogFile);
            if (Directory.Exists(AccessLogDir)) Directory.Delete(AccessLogDir, true);
            // Binding port 0 lets the system pick a free port; it is released at once so the
            // receiver can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        public void Dispose()
        {
            // Stops whatever the test started so the port and files are free for the next test.
            service.StopService();
            ConstantManager.OptionList.Clear();
        }

        /// <summary>Writes the two database rows, lets the WebAPI option in and starts the service.</summary>
        void StartReceiver(int connection = 1, int ssl = 2, int userAuthentication = 1, int authentication = 1)
        {
            string asdb = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "asdb");
            Directory.CreateDirectory(asdb);
            // ExternalConnectionFlg 1 enables the receiver, Ssl 2 means plain HTTP,
            // UserAuthenticationFlg 1 turns authentication on and Authentication 1 selects Basic,
            // with one user and password.
            File.WriteAllText(Path.Combine(asdb, "ExternalConnInfoSetting.xml"),
                $"<ExternalConnInfoSettingModel><ExternalConnectionFlg>{connection}</ExternalConnectionFlg><Port>{port}</Port><Ssl>{ssl}</Ssl>"
                + $"<UserAuthenticationFlg>{userAuthentication}</UserAuthenticationFlg><Authentication>{authentication}</Authentication>"
                + "<UserId>alice</UserId><Password>secret</Password></ExternalConnInfoSettingModel>");
            // Access log on, 64-KByte files, two kept; the few lines these tests write fit in one
            // file.
            File.WriteAllText(Path.Combine(asdb, "ExternalAccessLog.xml"),
                "<ExternalAccessLogModel><ExternalAccessLogFlg>1</ExternalAccessLogFlg><Size>64</Size><FileNumber>2</FileNumber></ExternalAccessLogModel>");
            // Lets the licence check pass; tests that skip StartReceiver run with the list empty.
            ConstantManager.OptionList.Add(LicenceKeyManage.OptionFunction.WebAPI);
            service.Start();
        }

        static string WaitForLog(string line)
        {
            // Polls every 50 ms for up to 10 seconds and returns the whole log text.
            for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(50))
            {
                string log = File.Exists(APLogFile) ? File.ReadAllText(APLogFile) : "";
                if (log.Contains(line)) return log;
            }
            throw new TimeoutException("APLog has no line: " + line);
        }

        bool Answers()
        {
            // A bare connect. The receiver reads no request line from it and returns with no
            // response or access-log line; under HTTPS its handshake fails and is only traced.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>One request; returns the whole response head.</summary>
        string Send(string authorization = null, bool secure = false, string method = "GET", string body = "")
        {
            // Waits until the receiver is listening, which can be after OnStart returns.
            for (DateTime end = DateTime.Now.AddSeconds(10); !Answers(); Thread.Sleep(50))
            {
                if (DateTime.Now > end) throw new TimeoutException("nothing answers on " + port);
            }
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                Stream stream = client.GetStream();
                if (secure)
                {
                    // The receiver's certificate is accepted without any check.
                    SslStream ssl = new SslStream(stream, false, (s, c, ch, e) => true);
                    ssl.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
                    stream = ssl;
                }
                // Content-Length is always sent, 0 when there is no body, so the receiver reads
                // exactly the body; body.Length counts chars, equal to bytes for ASCII text.
                string request = $"{method} /upload?x=1 HTTP/1.1\r\nHost: localhost\r\nContent-Length: {body.Length}\r\n"
                    + (authorization == null ? "" : "Authorization: " + authorization + "\r\n") + "\r\n" + body;
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                stream.Write(bytes, 0, bytes.Length);
                // Reads until the receiver closes the connection, which it does after one
                // response.
                return new StreamReader(stream).ReadToEnd();
            }
        }

        static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        [Fact]
        public void OnStart_without_file_move_state_stops_before_any_worker()
        {
            // Without FileMoveState the service should stop before creating a worker, so Proc
            // stays null.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key)) key.DeleteValue("FileMoveState");
            service.Start();
            Assert.Null(service.Proc);
        }

        [Fact]
        public void OnStart_with_the_licence_refused_ends_the_service_without_a_receiver()
        {
            // StartReceiver is not called, so the WebAPI option is absent and the licence check
            // fails after the version-up check.
            service.Start();
            string log = WaitForLog("Stop HttpReceiveService");
            Assert.Contains("OnStart() CheckVersionUp OK", log);
            Assert.Contains("License is invalid. End service.", log);
            Assert.NotNull(service.Proc);
            // The worker exists but never created its receiver.
            Assert.Null(service.Proc.GetType().GetField("_httpserver", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service.Proc));
        }

        [Fact]
        public void OnStart_during_a_version_up_stops_before_any_worker()
        {
            // AsdbUpdateState 1 marks a version-up in progress.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key)) key.SetValue("AsdbUpdateState", 1);
            service.Start();
            Assert.Contains("OnStart() CheckVersionUp NG", WaitForLog("CheckVersionUp NG"));
            Assert.Null(service.Proc);
        }

        [Theory]
        [InlineData(1, "new")]
        [InlineData(2, "new")]
        [InlineData(3, "old")]
        [InlineData(null, "old")]
        public void FileMoveInstallPass_takes_the_new_path_only_once_files_are_moved(int? state, string expected)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
            {
                // Values 1 and 2 select the new path; 3 and a missing value fall back to the old
                // one, because GetFileMoveStateLocalMachine treats them as StateNotMoved.
                if (state == null) key.DeleteValue("FileMoveState");
                else key.SetValue("FileMoveState", state.Value);
            }
            Assert.Equal(expected, RegistryMove.FileMoveInstallPass("old", "new"));
        }

        [Fact]
        public void Basic_over_http_lets_the_right_user_in_logs_it_and_stops()
        {
            StartReceiver();
            // The right password with a POST body, then a wrong one, which gets a 401 with a Basic
            // challenge.
            string ok = Send("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:secret")), method: "POST", body: "{\"a\":1}");
            string wrong = Send("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:wrong")));

            Assert.StartsWith("HTTP/1.1 200", ok);
            Assert.StartsWith("HTTP/1.1 401", wrong);
            Assert.Contains("WWW-Authenticate: Basic realm=", wrong);
            // Single: both lines fit in one 64-KByte file, and the port probes made by Send add no
            // lines.
            string accessLog = File.ReadAllText(Directory.GetFiles(AccessLogDir).Single());
            Assert.Matches("127\\.0\\.0\\.1 alice POST /upload\\?x=1 200", accessLog);
            // The user name is logged even on 401, because authenticate sets it before checking
            // the password.
            Assert.Matches("127\\.0\\.0\\.1 alice GET /upload\\?x=1 401", accessLog);

            service.StopService();
            Assert.False(Answers());
        }

        [Fact]
        public void A_port_already_taken_is_logged_and_ends_the_service()
        {
            // Holding the port on all interfaces makes the receiver's bind fail in Start.
            TcpListener taken = new TcpListener(IPAddress.Any, port);
            taken.Start();
            try
            {
                StartReceiver(userAuthentication: 2);
                Assert.Contains("Could not start HTTP server. End service.", WaitForLog("Stop HttpReceiveService"));
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void Disabled_external_connection_ends_the_service_without_a_receiver()
        {
            StartReceiver(connection: 2);
            // ExternalConnectionFlg 2 disables the function, so the service should end before
            // listening.
            WaitForLog("External connection function is disabled. End service.");
            Assert.False(Answers());
        }

        [Fact]
        public void Digest_challenges_then_checks_the_response()
        {
            StartReceiver(authentication: 2);
            // No Authorization header, so the 401 carries a fresh nonce that the receiver records.
            string challenge = Send();
            Assert.StartsWith("HTTP/1.1 401", challenge);
            Assert.Contains("qop=\"auth\"", challenge);
            string realm = Regex.Match(challenge, "realm=\"([^\"]*)\"").Groups[1].Value;
            string nonce = Regex.Match(challenge, "nonce=\"([^\"]*)\"").Groups[1].Value;

            Func<string, string> authorization = password =>
            {
                // HA2 hashes the uri field, here the same as the request line; nc and cnonce are
                // arbitrary but must match between the hash and the header.
                string response = Md5(Md5("alice:" + realm + ":" + password) + ":" + nonce + ":00000001:c0ffee:auth:" + Md5("GET:/upload?x=1"));
                return $"Digest username=\"alice\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"/upload?x=1\", qop=auth, nc=00000001, cnonce=\"c0ffee\", response=\"{response}\"";
            };
            // Both requests reuse the nonce from the one challenge; authenticate accepts any nonce
            // it has issued.
            Assert.StartsWith("HTTP/1.1 200", Send(authorization("secret")));
            // A wrong password changes HA1, so the digests differ.
            Assert.StartsWith("HTTP/1.1 401", Send(authorization("wrong")));
        }

        [Fact]
        public void Https_uses_the_pfx_whose_password_is_stored_encoded()
        {
            // The service expects the pfx in the cert folder under the new-path data folder.
            Directory.CreateDirectory(Path.Combine(Data, "cert"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ase333.pfx"), Path.Combine(Data, "cert/ase333.pfx"), true);
            // printf pfxpass | openssl enc -des-ede3 -K <hex of the stand-in key> -nosalt | base64
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key + "\\CertificateTool")) key.SetValue("Pfxpass", "0CwLWe1DpyI=");
            // Ssl 1 selects HTTPS; with authentication off the request needs no header.
            StartReceiver(ssl: 1, userAuthentication: 2);

            Assert.StartsWith("HTTP/1.1 200", Send(secure: true));
        }

        [Fact]
        public void Https_without_a_stored_password_ends_the_service()
        {
            // The constructor removed the CertificateTool key, so no password is stored and the
            // service should end without listening.
            StartReceiver(ssl: 1);
            WaitForLog("Certificte password is empty. End service.");
            Assert.False(Answers());
        }
    }
}
