/*
 * Service instance created in Main. The constructor only runs designer setup, which sets
 * ServiceName; start and stop handling sit in Service.StartStop.cs.
 */
using System.ServiceProcess;

namespace HttpReceiveService
{
    /// <summary>
    /// Global HttpReceiverProcを生成するクラスです。
    /// </summary>
    public partial class Service : ServiceBase
    {
        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Service()
        {
            InitializeComponent();
        }
        #endregion
    }
}
