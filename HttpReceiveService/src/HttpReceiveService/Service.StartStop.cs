/*
 * Start and stop handling of the Windows service. OnStart lets the service run only when the
 * registry reports the file move as finished and CheckVersionUp passes; otherwise it stops the
 * service at once. When both checks pass, one HttpReceiverProc is created, and its Run starts the
 * receiver on a background task so OnStart returns quickly. OnStop forwards to that same
 * HttpReceiverProc, whose Stop halts the receiver and cancels its worker. The 64-bit check selects
 * the registry path from which the version state is read.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using Lorvolin.Bus.Asx.FW.RegistryLib;
using Lorvolin.Bus.Asx.FW.APLogLib;
using Microsoft.Win32;
using Lorvolin.Bus.Asx.Logic.SMRemoteObject;

namespace HttpReceiveService
{
    public partial class Service : ServiceBase
    {
        #region private メンバ
        /// <summary>
        /// Created once by procStart and used again by procStop. It stays set after a stop.
        /// </summary>
        private HttpReceiverProc _proc;
        #endregion

        #region 拡張メソッド
        /// <summary>
        /// バージョンアップ中か
        /// </summary>
        /// <returns></returns>
        /// <remarks>戻り値:true(通常動作)  false(バージョンアップ中)</remarks>
        private bool CheckVersionUp()
        {
            // Returns true only when AsdbUpdateState is 2 and DBMaintenance.GetStatus reports 1.
            // Any other state, including the default 0, and any exception return false, and
            // OnStart then stops the service. For example, state 2 with status 0 gives false.
            // Progress is logged through PrintEx at Error level.
            try
            {
                APLog.PrintEx("HTTPReceiveService", APLog.LogLevel.Error, "Start");
                bool rtn = false;

                //バージョンアップ状況取得
                int asdbUpdateState;
                // On a 64-bit OS the value is read under WOW6432Node. OpenSubKey is called with
                // false, so the key is read-only, and GetValue yields 0 when AsdbUpdateState is
                // absent.
                if (this.Check64bitOs())
                {
                    //レジストリキー未取得なら0で返却する
                    asdbUpdateState = (int)Registry.LocalMachine.OpenSubKey(RegistryMove.FileMoveInstallPass
                        ("SOFTWARE\\WOW6432Node\\Lorvolin\\ASM300",     //   先頭の\無しにする  
                        "SOFTWARE\\WOW6432Node\\garsaVik\\ASM300" ), false)?.GetValue("AsdbUpdateState", 0);     //   先頭の\無しにする
                }
                else
                {
                    //レジストリキー未取得なら0で返却する
                    asdbUpdateState = (int)Registry.LocalMachine.OpenSubKey(RegistryMove.FileMoveInstallPass
                        ("SOFTWARE\\Lorvolin\\ASM300",      //   先頭の\無しにする
                        "SOFTWARE\\garsaVik\\ASM300" ), false)?.GetValue("AsdbUpdateState", 0);        //   先頭の\無しにする
                }
                APLog.PrintEx("HTTPReceiveService", APLog.LogLevel.Error, "バージョンアップ状況：" + asdbUpdateState.ToString());

                //バージョンアップ中
                if (asdbUpdateState == 2)
                {
                    // If this remote call throws, the catch below returns false.
                    int status = SMRemoteObjectManager.Instance.DBMaintenance.GetStatus();

                    if (status == 1)
                    {
                        rtn = true;
                    }
                    APLog.PrintEx("HTTPReceiveService", APLog.LogLevel.Error, $"ServiceManager.GetStatus() status={status.ToString()}");
                }

                return rtn;
            }
            catch (Exception ex)
            {
                APLog.PrintEx("HTTPReceiveService", APLog.LogLevel.Error, "ex=" + ex.ToString());
                return false;
            }
            finally
            {
                APLog.PrintEx("HTTPReceiveService", APLog.LogLevel.Error, "End");
            }
        }


        /// <summary>
        /// 移動のレジストリの存在チェックをして移動中以外ならサービスのスタート、移動中はストップ（OnStartで走査されるメソッドだけ）
        /// </summary>
        /// <returns></returns>
        private bool CheckFileMove()
        {
            // Only the two completed states let the service start. Every other state, and any
            // exception while reading it, returns false.
            try
            {
                bool retRegHit = false;
                RegistryMove.FileMoveState stateFileMove = RegistryMove.GetFileMoveStateLocalMachine();
                switch (stateFileMove)
                {
                    // それ以外
                    default:
                        retRegHit = false;    // ファイル移動できてないのでFALSE
                        break;

                    // ファイル移動完了できた。旧パス<-- Lorvolin、新パス<-- garsaVik
                    case RegistryMove.FileMoveState.StateAllComp_Old_Delete: // ファイル置き場ファイルの移動完了
                    // ファイル移動完了できた。旧パス<-- Lorvolin
                    case RegistryMove.FileMoveState.StateNew_End: // ファイル置き場ファイルの移動完了
                        retRegHit = true;     // ファイル移動できたので、サービス処理へ
                        break;
                }

                return retRegHit;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 64Bit OSチェック
        /// </summary>
        /// <returns></returns>
        /// <remarks>戻り値:true(64BitOS)  false(32BitOS)</remarks>
        private bool Check64bitOs()
        {
            //フレームワーク4.0以降は古いバージョンのWindowsは非対応となった。
            //1. PlatformIDの確認（OSがWindowsのどのバージョンかの確認）
            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
            {
                //2. OS 64Bit確認（OSが64Bit版かチェック）
                string is64Bit = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE",
                        System.EnvironmentVariableTarget.Machine);
                // PROCESSOR_ARCHITECTURE is read from the machine-level environment. A missing
                // value or x86 means 32-bit; any other value, such as AMD64, means 64-bit.
                if (is64Bit == null || is64Bit == "x86")
                {
                    return false;   //32Bit
                }
                return true;        //64Bit
            }
            // Platforms other than Win32NT are treated as 32-bit.
            return false;
        }

        #endregion

        #region イベント処理
        /// <summary>
        /// Service開始時
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // 移動先のログ出力ディレクトリはもともとファイル移動の対象なので、エラーログを出力する為のチェックよりも先に移動する必要性がある。
            // <-- レジストリの状態SAをみてしまうと、不正な場合にログが書けないので、そういう要件には使わないように。

            //ファイル移動状態を判定し移動中の場合は処理を停止する。(ASM300/ASM300.sv、ユーザーファイル/ベースドライブ)、ファイルコピー待機
            if (!CheckFileMove())
            {
                // Stopping here ends the service before HttpReceiverProc is ever created.
                this.Stop();
                return;
            }

            APLog.Print("HTTPReceiveService", APLog.LogLevel.Error, "OnStart() ファイル移動チェックOK");

            if (!CheckVersionUp())
            {
                APLog.Print("HTTPReceiveService", APLog.LogLevel.Error, "OnStart() CheckVersionUp NG");
                this.Stop();
                return;
            }
            APLog.Print("HTTPReceiveService", APLog.LogLevel.Error, "OnStart() CheckVersionUp OK");

            // サービスの開始処理
            this.procStart(args);
        }

        /// <summary>
        /// Service停止時
        /// </summary>
        protected override void OnStop()
        {
            this.procStop();
        }
        #endregion

        #region 処理
        /// <summary>
        /// 開始処理
        /// </summary>
        private void procStart(string[] args)
        {
            try
            {
                // The null check keeps a second procStart from creating another worker while the
                // first HttpReceiverProc exists.
                if (_proc == null)
                {
                    _proc = new HttpReceiverProc(this);
                    _proc.Run();
                }
            }
            catch (Exception ex)
            {
                // The exception is traced and passed on, so OnStart fails and the service is not
                // reported as running.
                Trace.WriteLine(ex);
                throw;
            }
        }

        /// <summary>
        /// 停止処理
        /// </summary>
        private void procStop()
        {
            try
            {
                if (_proc != null)
                {
                    _proc.Stop();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from stopping are traced and swallowed, so OnStop itself does not
                // fail.
                Trace.WriteLine(ex);
            }
        }
        #endregion
    }
}
