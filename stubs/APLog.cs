// Stand-in for the product's log library (Lorvolin.Bus.Asx.FW.APLogLib): a plain file log,
// APLog.log in the log folder beside the access log's, one timestamped line per call.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Lorvolin.Bus.Asx.FW.RegistryLib;

namespace Lorvolin.Bus.Asx.FW.APLogLib
{
    /// <summary>
    /// アプリケーションログ出力
    /// </summary>
    public static class APLog
    {
        /// <summary>ログレベル</summary>
        public enum LogLevel
        {
            Info,
            Error,
        }

        #region privateメンバ
        /// <summary>書込み排他</summary>
        private static readonly object _lock = new object();
        #endregion

        #region 公開メソッド
        /// <summary>
        /// ログ出力
        /// </summary>
        /// <param name="category">カテゴリ</param>
        /// <param name="level">ログレベル</param>
        /// <param name="message">メッセージ</param>
        public static void Print(string category, LogLevel level, string message)
        {
            write(category, level, message);
        }

        /// <summary>
        /// 呼出し元メソッド名付きログ出力
        /// </summary>
        /// <param name="category">カテゴリ</param>
        /// <param name="level">ログレベル</param>
        /// <param name="message">メッセージ</param>
        /// <param name="caller">呼出し元メソッド名（コンパイラが設定）</param>
        public static void PrintEx(string category, LogLevel level, string message, [CallerMemberName] string caller = "")
        {
            write(category, level, caller + "() " + message);
        }
        #endregion

        #region 処理
        /// <summary>
        /// ログファイルへ一行追記
        /// </summary>
        private static void write(string category, LogLevel level, string message)
        {
            // The folder follows the file move, as the access log's folder does.
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                        + RegistryMove.FileMoveInstallPass(
                            "\\Lorvolin\\ASM300\\log\\",
                            "\\garsaVik\\ASM300\\log\\");
            lock (_lock)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(dir + "APLog.log",
                    $"{DateTime.Now:yyyy/MM/dd HH:mm:ss.fff} [{level}] {category} {message}{Environment.NewLine}");
            }
        }
        #endregion
    }
}
