// STAND-IN for the product's ServiceManager remote object (Lorvolin.Bus.Asx.Logic.SMRemoteObject),
// a host program that is not rebuilt here: the database maintenance status is always 1 (running).
namespace Lorvolin.Bus.Asx.Logic.SMRemoteObject
{
    /// <summary>
    /// ServiceManagerリモートオブジェクト管理
    /// </summary>
    public class SMRemoteObjectManager
    {
        private static readonly SMRemoteObjectManager _instance = new SMRemoteObjectManager();

        /// <summary>インスタンス</summary>
        public static SMRemoteObjectManager Instance { get { return _instance; } }

        /// <summary>DBメンテナンス</summary>
        public DBMaintenance DBMaintenance { get; } = new DBMaintenance();
    }

    /// <summary>
    /// DBメンテナンス状態
    /// </summary>
    public class DBMaintenance
    {
        /// <summary>
        /// 状態取得
        /// </summary>
        /// <returns>1:稼働中</returns>
        public int GetStatus()
        {
            return 1;
        }
    }
}
