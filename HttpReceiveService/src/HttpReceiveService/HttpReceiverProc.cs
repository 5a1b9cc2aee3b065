/*
 * Runs the HTTP receiver for the service on a background task. Run starts a worker that loads the
 * license, then the external connection settings from the database and, for HTTPS, the certificate
 * path and password, and then configures and starts an HttpReceiver. Each stage runs until it
 * first succeeds; a failed stage makes the worker wait and retry on a later pass, while a stage
 * that rules the receiver out stops the whole service. Stop halts the receiver and cancels the
 * worker through the token of the shared TaskManageClass. All stages write into one SettingInfo
 * instance, which the final step copies onto the receiver.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Microsoft.Win32;

using Lorvolin.Bus.Asx.FW.APLogLib;
using Lorvolin.Bus.Asx.FW.RegistryLib;
using Lorvolin.Bus.Asx.FW.Common;
using Lorvolin.Bus.Asx.Logic.AsDB;
using Lorvolin.Bus.Asx.Logic.DataModel.SettingDataModel;
using CertificateTool.AsEKC;

namespace HttpReceiveService
{
    /// <summary>
    /// HTTPRecevieサービス処理
    /// </summary>
    internal class HttpReceiverProc
    {
        #region privateメンバ
        /// <summary>Serviceクラス参照</summary>
        private ServiceBase _svcbase;
        /// <summary>タスク管理クラス</summary>
        private TaskManageClass _tm;
        /// <summary>HTTPReceiver参照</summary>
        private HttpReceiver _httpserver;
        /// <summary>設定情報</summary>
        private SettingInfo _setting = new SettingInfo();

        //!< HTTPサーバの処理リトライ待ち時間(msec)
        private int _loopInterval = 30 * 1000;

        //!< （リトライ回数的な） ループ回数上限
        private int _loopMaxCount = 10;
        #endregion

        #region 秘密鍵パスワード取得に使用

        /// <summary>認証パスワードレジストリ名</summary>
        public const string _regNamePfx = "Pfxpass";

        /// <summary>アクセスキー保存パス：Common</summary>
        public string _regKey = RegistryMove.FileMoveInstallPass(
                           "SOFTWARE\\Lorvolin\\ASM300\\CertificateTool",
                           "SOFTWARE\\garsaVik\\ASM300\\CertificateTool");
        #endregion

        #region 公開メソッド
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="svcbase">親のService参照</param>
        public HttpReceiverProc(ServiceBase svcbase)
        {
            // The service reference is kept for two uses: the worker can stop the service itself,
            // and each HttpReceiver is built with it.
            _svcbase = svcbase;
        }

        /// <summary>
        /// 処理開始
        /// </summary>
        public void Run()
        {
            APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "Start HttpReceiveService");

            // Run does nothing while a worker exists. Stop clears _tm, so a later Run starts a new
            // worker.
            if (_tm == null)
            {
                // The TaskManageClass supplies the cancellation source whose token goes both to
                // StartNew and to the retry loop. The continuation disposes it once the worker
                // ends.
                var tm = new TaskManageClass(null);
                // tm.t receives the continuation task, not the worker itself, because ContinueWith
                // is chained before the assignment. StartNew returns at once, so Run does not
                // block the service start.
                tm.t = Task.Factory.StartNew(() =>
                {
                    // HTTPサーバ実行
                    startHttpServer(tm.cts.Token);
                }, tm.cts.Token)
                .ContinueWith(t =>
                {
                    // A faulted worker, as when the receiver cannot listen, is logged and ends the
                    // service. This runs however the worker ends, so the task manager is always
                    // disposed.
                    if (t.IsFaulted)
                    {
                        // InnerException is logged because a faulted task wraps the worker's
                        // exception in an AggregateException.
                        APLog.Print("HttpReceiveService", APLog.LogLevel.Error, "Could not start HTTP server. End service. " + t.Exception.InnerException);
                        serviceStop();
                    }
                    tm.Dispose();
                });
                _tm = tm;
            }
        }

        /// <summary>
        /// 処理終了
        /// </summary>
        public void Stop()
        {
            // The finally writes the stop message even when stopping the receiver throws. That
            // exception still propagates to procStop, which traces it.
            try
            {
                // まずはHTTPサーバを停止する
                if (_httpserver != null)
                {
                    // The receiver is stopped before the worker is cancelled. _httpserver is kept,
                    // so a later Run reuses the same receiver.
                    _httpserver.Stop();
                }

                // タスク停止
                if (_tm != null)
                {
                    // _tm is cleared before cancelling so that Run can create a new worker. The
                    // old task manager is disposed by its own continuation, not here.
                    var tmp = _tm;
                    _tm = null;
                    // Cancelling wakes a worker that is waiting between passes, and the loop then
                    // breaks without starting the receiver.
                    if (tmp.cts != null) tmp.cts.Cancel();
                    tmp.t = null;
                }

            }
            finally
            { 
                APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "Stop HttpReceiveService");
            }
        }
        #endregion

        #region 処理
        /// <summary>
        /// Service停止
        /// </summary>
        private void serviceStop()
        {
            // This runs on the worker thread. ServiceBase.Stop leads to OnStop, which calls Stop
            // on this class and cancels the task manager.
            if (_svcbase != null && _svcbase.CanStop)
            {
                _svcbase.Stop();
            }
        }

        /// <summary>
        /// HTTPサーバ起動処理
        /// </summary>
        /// <param name="ct">キャンセルトークン</param>
        private void startHttpServer(CancellationToken ct)
        {
            // With _loopMaxCount at 10 and _loopInterval at 30 seconds, the loop makes at most 10
            // passes with 9 waits between them, about 4.5 minutes before it gives up.
            int retryCounter = 0;               //!< 処理全体でのリトライカウンター（リトライ回数）
            // These flags mark stages that have already succeeded, so later passes skip them. A
            // settings failure therefore does not reload the license.
            bool LicenseCheckFinish = false;    //!< ライセンスチェックが終わったか管理
            bool SettingChekFinish = false;     //!< 設定情報が終わったか管理
            bool certChekFinish = false;        //!< 証明書が終わったか管理

            // If every pass fails, the method returns without an exception. The receiver is then
            // never started, and the continuation neither logs a fault nor stops the service.
            while (!ct.IsCancellationRequested && retryCounter < _loopMaxCount)
            {
                // ループ2回目以降は一定時間待機
                if (retryCounter > 0)
                {
                    // 処理が止まってしまわないようキャンセル可能な一定時間待機
                    ct.WaitHandle.WaitOne(_loopInterval);

                    // キャンセルされていたらタスク終了する
                    if (ct.IsCancellationRequested) 
                    {
                        break;
                    }
                }

                // リトライカウンタ更新
                retryCounter++;

                // ライセンス情報
                if (!LicenseCheckFinish)
                {
                    // True from initLicense only means the license data was read. Whether it
                    // grants the Web API function is decided separately by checkLicense.
                    if (initLicense())
                    {
                        // ライセンス情報を設定したのでisLicense()実行OK
                        LicenseCheckFinish = true;

                        // ライセンス、有効無効チェック
                        if (!checkLicense())
                        {
                            // ライセンス情報にHTTP受信機能がない場合はサービス停止する
                            APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "License is invalid. End service.");
                            serviceStop();
                            return;
                        }
                    }
                    else
                    {
                        APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "Could not get license info. Retry after a while.");
                        // continue skips the remaining stages for this pass. The counter has
                        // already been raised, so each failure uses up one of the passes.
                        continue;
                    }
                }

                // 設定情報（カンタン登録の外部接続設定画面での登録情報）
                if (!SettingChekFinish)
                {
                    if (getSetting())
                    {
                        SettingChekFinish = true;

                        // 外部接続が無効の場合はサービス停止する
                        if (!_setting.EnableExternalConnection)
                        {
                            APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "External connection function is disabled. End service.");
                            serviceStop();
                            return;
                        }
                    }
                    else
                    {
                        APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "Could not get setting info. Retry after a while.");
                        continue;
                    }
                }

                //https設定の時はkeyを取得する
                if (_setting.SecureEnable)
                {
                    // 証明書情報
                    if (!certChekFinish)
                    {
                        // getCertInfo runs only when HTTPS is enabled, and only until it first
                        // succeeds.
                        if (getCertInfo())
                        {
                            // getCertInfo also returns true when the registry value is missing,
                            // leaving the password null. That case is not retried; it ends here
                            // with the service stopped.
                            certChekFinish = true;

                            // 証明書パスワードを取得する
                            if (string.IsNullOrEmpty(_setting.CertFilePassword))
                            {
                                // パスワードが空でエラーなのでサービスを終了する
                                APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "Certificte password is empty. End service.");
                                serviceStop();
                                return;
                            }
                        }
                        else
                        {
                            APLog.Print("HttpReceiveService", APLog.LogLevel.Info, "Could not get certficate info. Retry after a while.");
                            continue;
                        }
                    }
                }

                // アクセスログ指定値を設定する
                AccessLog.EnableOutput = _setting.AccessLogOut;
                // AccessLog is configured through static members, so these values apply to the
                // whole process.
                AccessLog.EachFileSize = _setting.AccessLogSize;
                AccessLog.MaxRecentLogCnt = _setting.AccessLogFileNumber;
                // The log folder is CommonApplicationData plus one of two sub-paths chosen by
                // RegistryMove.FileMoveInstallPass.
                AccessLog.LogPathName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                            + RegistryMove.FileMoveInstallPass(
                                "\\Lorvolin\\ASM300\\http\\",
                                "\\garsaVik\\ASM300\\http\\");

                // Stop may have come while this pass read the license or settings; the receiver
                // is then not started.
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // ここまで来たらライセンスと設定情報共に取得できたので、HTTPサーバ起動処理開始
                // すでに起動済みの場合は一旦停止
                if (_httpserver == null)
                {
                    _httpserver = new HttpReceiver(_svcbase);
                }
                else
                {
                    // This branch is reached when Run is called again after Stop, since Stop keeps
                    // _httpserver. The receiver is stopped before its properties are changed.
                    _httpserver.Stop();
                }
                // All of these values come from _setting, as filled by getSetting and getCertInfo.
                // For plain HTTP, getCertInfo never runs, so the certificate path and password are
                // passed as null.
                _httpserver.Port = _setting.Port;
                _httpserver.SecureEnable = _setting.SecureEnable;
                _httpserver.AuthenticationType = _setting.AuthenticationType;
                // The user table built by getSetting holds a single entry, keyed by the configured
                // user ID.
                _httpserver.UsernameAndPasswordSetNewDictionary(_setting.UsernameAndPassword);
                _httpserver.CertFilePath = _setting.CertFilePath;
                _httpserver.CertFilePassword = _setting.CertFilePassword;

                // Once Start returns, the loop ends with no further retries. If Start throws, the
                // worker task faults and the continuation logs it and ends the service.
                _httpserver.Start();

                // HTTPサーバ起動できたので、ループ処理を抜ける
                break;
            }
        }
        #endregion

        #region ライセンス情報取得/チェック
        /// <summary>
        /// ライセンス情報取得（レジストリ->DB書込->プロセス参照テーブル作成）
        /// </summary>
        /// <returns></returns>
        private bool initLicense()
        {
            // Any exception while reading or evaluating the license data is traced and reported as
            // false, which the caller treats as a reason to retry later.
            try
            {
                //// レジストリからライセンス情報取得
                LicenceKeyManage.InstanceDirect.GetRegistryDirect(false);

                // プロセス参照テーブル作成
                List<RegistKeyInfoOption> licInfoList = LicenceKeyManage.Instance.RegistKeyInfoOption;
                // Collects the functions usable now. Entries of any category other than Permanent
                // or Effective are ignored.
                List<LicenceKeyManage.OptionFunction> opfList = new List<LicenceKeyManage.OptionFunction>();

                for (int i = 0; i < licInfoList.Count; i++)
                {
                    // 恒久のライセンスの場合はそのまま追加
                    if (licInfoList[i].Category == RegistKeyCategory.Permanent)
                    {
                        opfList.Add((LicenceKeyManage.OptionFunction)licInfoList[i].Function);
                    }
                    // 期間ライセンスは期限チェック
                    else if (licInfoList[i].Category == RegistKeyCategory.Effective)
                    {
                        int rim = 0;

                        // A time-limited entry counts only when CheckRegistKeyPeriod accepts its
                        // registration date and the current time is past LicenceKeyManage's
                        // StartDate. rim receives an output value that is not used here.
                        if (LicenceKeyManage.Instance.CheckRegistKeyPeriod(licInfoList[i].RegistrationDate, ref rim))
                        {
                            // 起動可能な場合はリストに登録
                            if (DateTime.Now > LicenceKeyManage.Instance.StartDate)
                            {
                                opfList.Add((LicenceKeyManage.OptionFunction)licInfoList[i].Function);
                            }
                        }
                    }
                }

                // ライセンスはあり
                if (opfList.Count != 0)
                {
                    // OptionList is replaced only when at least one function was found. With none
                    // found, its previous contents stay and the method still returns true.
                    ConstantManager.OptionList = opfList;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// ライセンス情報のチェック
        /// </summary>
        /// <returns></returns>
        private bool checkLicense()
        {
            // True only when the Web API option is in the list kept by ConstantManager. Other
            // licensed functions do not affect the result.
            return (ConstantManager.OptionList.Contains(LicenceKeyManage.OptionFunction.WebAPI));
        }

        #endregion

        #region 設定情報の取得
        /// <summary>
        /// 設定情報取得
        /// </summary>
        /// <returns></returns>
        private bool getSetting()
        {
            // Both database helpers are declared outside the try so that the finally can dispose
            // whichever were created, even when a later call throws.
            ExternalConnInfoSetting asdb_esettin = null;
            ExternalAccessLog asdb_elog = null;
            try
            {
                // 外部接続設定情報の取得
                ExternalConnInfoSettingModel emodel = new ExternalConnInfoSettingModel();
                asdb_esettin = new ExternalConnInfoSetting();
                asdb_esettin.GetExternalConnectionInfo(out emodel);

                // 外部アクセスログ設定情報の取得
                ExternalAccessLogModel emodel_accesslog = new ExternalAccessLogModel();
                asdb_elog = new ExternalAccessLog();
                asdb_elog.GetExternalAccessLog(out emodel_accesslog);

                // ライセンスが無効の場合は、無効がセットされている
                _setting.EnableExternalConnection = emodel.ExternalConnectionFlg == 1;  //:外部接続(1:有効/2:無効)
                _setting.Port = emodel.Port;            //:ポート番号
                // As with the connection flag above, only value 1 turns HTTPS on; any other value
                // means plain HTTP.
                _setting.SecureEnable = emodel.Ssl == 1;    //-> true:https
                // Authentication is NONE unless UserAuthenticationFlg is 1. In that case
                // Authentication 1 gives BASIC and any other value gives DIGEST; for example,
                // flags 1 and 2 give DIGEST.
                _setting.AuthenticationType = emodel.UserAuthenticationFlg == 1 ? (emodel.Authentication == 1 ? HttpReceiver.AuthenticationTypes.BASIC : HttpReceiver.AuthenticationTypes.DIGEST) : HttpReceiver.AuthenticationTypes.NONE;    //:ユーザー認証(1:有効/2:無効)
                // A fresh dictionary is built on every call, so it holds exactly one user. A null
                // UserId makes the indexer throw, and the method then returns false.
                _setting.UsernameAndPassword = new Dictionary<string, string>();
                _setting.UsernameAndPassword[emodel.UserId] = emodel.Password;

                // アクセスログ
                _setting.AccessLogOut = emodel_accesslog.ExternalAccessLogFlg == 1; //:アクセスログ出力(1:する/2:しない)
                _setting.AccessLogSize = emodel_accesslog.Size; //:一ファイルあたりのサイズ(1～5120)
                _setting.AccessLogFileNumber = emodel_accesslog.FileNumber; //出力ファイル数(1～500)

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                // false sends the caller around the loop to retry this stage on a later pass.
                return false;
            }
            finally
            {
                // 後処理
                if (asdb_elog != null) { asdb_elog.Dispose(); asdb_elog = null; }
                // The helpers are disposed in the reverse order of their creation.
                if (asdb_esettin != null) { asdb_esettin.Dispose(); asdb_esettin = null; }
            }
        }


        /// <summary>
        /// 証明書情報の取得
        /// </summary>
        /// <returns></returns>
        private bool getCertInfo()
        {
            // The certificate path is CommonApplicationData, then one of two folders chosen by
            // RegistryMove.FileMoveInstallPass, then a fixed file name. The password comes from
            // the Pfxpass value under _regKey and is decoded by TdesConverter with the key from
            // AsEKManager. A missing value gives a null password and true; a decoding exception is
            // traced and gives false, so the caller retries.
            try
            {
                    // 自己証明書のパス
                    // FILEPATH=%ProgramData%\Lorvolin\ASM300\cert\ase333.pfx
                    _setting.CertFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                                + RegistryMove.FileMoveInstallPass(
                                    "\\Lorvolin\\ASM300\\cert\\",
                                    "\\garsaVik\\ASM300\\cert\\")
                                + "ase333.pfx";     // 自己証明書名（固定）ase333.pfx

                    // CertificateTool情報取得
                    string certToolPass;

                    // --> アクセスキー情報を取得、復号化
                    if (!getRegist(_regKey, _regNamePfx, out certToolPass))
                    {
                        // レジストリが無ければ空文字
                        _setting.CertFilePassword = null;
                        // 異常なのかは別として、見つからなかった場合は空の許容処理はあり。
                        return true;
                    }

                    // レジストリから復号化
                    string certToolDecPass = TdesConverter.Decode(AsEKManager.getAsEK(), certToolPass);
                    // A decoded empty string is stored as it is. Like a missing value, it ends the
                    // service in startHttpServer.
                    _setting.CertFilePassword = certToolDecPass;

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                return false;
            }
        }

        /// <summary>
        /// レジストリ値の取得
        /// </summary>
        /// <param name="key">レジストリキー</param>
        /// <param name="name">値の名前</param>
        /// <param name="value">取得値</param>
        /// <returns>true:取得できた</returns>
        public bool getRegist(string key, string name, out string value)
        {
            // Returns false, with value null, when the key or the value is missing. The
            // single-argument OpenSubKey opens the HKEY_LOCAL_MACHINE subkey read-only.
            bool result = false;
            value = null;
            RegistryKey regKey = Registry.LocalMachine;
            regKey = regKey.OpenSubKey(key);
            if (regKey != null)
            {
                try
                {
                    object obj = regKey.GetValue(name);
                    if (obj != null)
                    {
                        // A value that is not a string makes this cast throw. The catch swallows
                        // the exception and false is returned.
                        value = (string)obj;
                        result = true;
                    }
                }
                catch
                {
                    // 取得できない場合は false を返す
                }
                finally
                {
                    // Closed in the finally so the key is released whether or not the read
                    // succeeded.
                    regKey.Close();
                }
            }
            return result;
        }
        #endregion


        #region 設定情報格納クラス
        /// <summary>
        /// 設定情報格納クラス
        /// </summary>
        private class SettingInfo
        {
            /// <summary>[ライセンス情報]HTTP受信機能</summary>
            public bool EnableExternalConnection { get; set; }

            /// <summary>[設定情報]ポート番号</summary>
            public int Port { get; set; }

            /// <summary>[設定情報]https設定</summary>
            public bool SecureEnable { get; set; }

            /// <summary>[設定情報]認証情報</summary>
            public Dictionary<string, string> UsernameAndPassword { get; set; }

            /// <summary>[設定情報]Basic/digest設定</summary>
            public HttpReceiver.AuthenticationTypes AuthenticationType { get; set; }

            /// <summary>自己証明書のパス</summary>
            public string CertFilePath { get; set; }

            /// <summary>自己証明書パスワード</summary>
            public string CertFilePassword { get; set; }

            /// <summary>[設定情報]アクセスログ出力するしない</summary>
            public bool AccessLogOut { get; set; }

            /// <summary>[設定情報]ログファイルサイズ一ファイルあたりのサイズ(KByte):1～5120</summary>
            public int AccessLogSize { get; set; }

            /// <summary>[設定情報]出力ファイル数(個):1～500</summary>
            public int AccessLogFileNumber { get; set; }
        }
        #endregion
    }
}
