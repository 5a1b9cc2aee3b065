/*
 * Appends one line per HTTP request to numbered files in LogPathName. A new file starts when the
 * next line would pass EachFileSize KBytes, and the oldest files beyond MaxRecentLogCnt are
 * deleted. The static settings are read on every Write, so set them before requests arrive. One
 * lock makes each check, append and cleanup a single step for every thread of the process.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace HttpReceiveService
{
    /// <summary>
    /// アクセスログ出力
    /// </summary>
    internal static class AccessLog
    {
        #region 設定
        /// <summary>アクセスログ出力するしない</summary>
        public static bool EnableOutput { get; set; }

        /// <summary>一ファイルあたりのサイズ(KByte)</summary>
        public static int EachFileSize { get; set; }

        /// <summary>出力ファイル数(個)</summary>
        public static int MaxRecentLogCnt { get; set; }

        /// <summary>出力フォルダ</summary>
        public static string LogPathName { get; set; }
        #endregion

        #region privateメンバ
        /// <summary>書込み排他</summary>
        private static readonly object _lock = new object();

        /// <summary>ファイル名の接頭辞（後に8桁の通番）</summary>
        private const string _filePrefix = "access_";
        #endregion

        #region 公開メソッド
        /// <summary>
        /// アクセスログ一行出力
        /// </summary>
        /// <param name="clientAddress">クライアントアドレス</param>
        /// <param name="user">ユーザー名（認証なしは-）</param>
        /// <param name="method">メソッド</param>
        /// <param name="path">パス</param>
        /// <param name="status">応答ステータス</param>
        public static void Write(string clientAddress, string user, string method, string path, int status)
        {
            lock (_lock)
            {
                // Checked before the folder is created, so with output off nothing on disk is
                // touched.
                if (!EnableOutput)
                {
                    return;
                }

                byte[] line = Encoding.UTF8.GetBytes(
                    $"{DateTime.Now:yyyy/MM/dd HH:mm:ss.fff} {clientAddress} {user} {method} {path} {status}{Environment.NewLine}");

                // The files are numbered in order, so the last by name is the current one and the
                // first are the oldest.
                Directory.CreateDirectory(LogPathName);
                string[] files = Directory.GetFiles(LogPathName, _filePrefix + "*.log").OrderBy(f => f, StringComparer.Ordinal).ToArray();
                string current = files.LastOrDefault();
                // With EachFileSize 1, a 1000-byte file and a 53-byte line give 1053 > 1024, so a
                // new file starts; a line longer than the limit still gets a fresh file of its
                // own.
                if (current == null || new FileInfo(current).Length + line.Length > EachFileSize * 1024L)
                {
                    // Parses the eight digits after the last prefix, so access_00000007.log gives
                    // 8; zero-padding keeps name order equal to number order.
                    int next = current == null ? 1 : int.Parse(current.Substring(current.LastIndexOf(_filePrefix) + _filePrefix.Length, 8)) + 1;
                    // Plain concatenation, so LogPathName must end with a path separator.
                    current = LogPathName + _filePrefix + next.ToString("D8") + ".log";
                    // The new file joins the list so the cleanup below counts it.
                    files = files.Concat(new[] { current }).ToArray();
                }

                using (FileStream fs = new FileStream(current, FileMode.Append, FileAccess.Write))
                {
                    fs.Write(line, 0, line.Length);
                }

                // 古いファイルから削除
                for (int i = 0; i < files.Length - MaxRecentLogCnt; i++)
                {
                    File.Delete(files[i]);
                }
            }
        }
        #endregion
    }
}
