/*
 * Process entry point: Main passes a single Service instance to ServiceBase.Run. That call hands
 * control to the service control manager and returns only when the service ends.
 */
using System.ServiceProcess;
using Lorvolin.Bus.Asx.FW.RegistryLib;
using Lorvolin.Bus.Asx.FW.APLogLib;
using Microsoft.Win32;
using Lorvolin.Bus.Asx.Logic.SMRemoteObject;

namespace HttpReceiveService
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new Service() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
