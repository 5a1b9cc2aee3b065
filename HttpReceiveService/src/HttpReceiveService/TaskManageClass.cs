using System;
using System.Threading;
using System.Threading.Tasks;

namespace HttpReceiveService
{
    /// <summary>
    /// タスク管理クラス
    /// </summary>
    internal class TaskManageClass : IDisposable
    {
        #region 公開メンバ
        /// <summary>管理するタスク</summary>
        public Task t;
        /// <summary>キャンセルトークンソース</summary>
        public CancellationTokenSource cts;
        #endregion

        #region 公開メソッド
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="cts">キャンセルトークンソース（nullなら新規作成）</param>
        public TaskManageClass(CancellationTokenSource cts)
        {
            this.cts = cts ?? new CancellationTokenSource();
        }

        /// <summary>
        /// 後処理
        /// </summary>
        public void Dispose()
        {
            // cts is cleared so that HttpReceiverProc.Stop, which checks it for null, does not
            // cancel a disposed source.
            if (cts != null)
            {
                cts.Dispose();
                cts = null;
            }
        }
        #endregion
    }
}
