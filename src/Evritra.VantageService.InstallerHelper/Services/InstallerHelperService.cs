/*
 * Hosts the RPC endpoint of the installer helper and routes requests to
 * VantageServiceInstallResponder. Construction hands the exit event to the responder; Start
 * creates and starts the server and Stop stops it. Stop must follow Start, since the server field
 * is set only there.
 */
using System.Threading;
using Evritra.Vantage;
using Evritra.Vantage.Utilities.CVHelper;
using Evritra.VantageService.InstallerHelper.Services.ContractHandler;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.InstallerHelper.Services
{
    public class InstallerHelperService
    {
        private const string EndPoint = "0AFD4806-1684-4413-AF9E-355CCE12611B";
        private RpcServer _rpcServerCtrl;

        public InstallerHelperService(ManualResetEvent exitEvent)
        {
            VantageServiceInstallResponder.ExitEvent = exitEvent;
        }

        public void Start()
        {
            _rpcServerCtrl = new RpcServer(EndPoint);
            
            // A failed start is only logged; the helper keeps running with no RPC endpoint.
            if (!_rpcServerCtrl.Start(HandleRequest))
                LogUtil.Logger.Error("Start RPC server failed.");
        }

        public void Stop()
        {
            _rpcServerCtrl.Stop();
        }

        /// <summary>
        /// Returns true in every case; the reply text carries the outcome. A client pid that fails
        /// the IsTrusted check, a contract other than VantageServiceInstall, or an exception while
        /// parsing or handling all leave the reply empty.
        /// </summary>
        private bool HandleRequest(string request, out string response, uint clientPid)
        {
            response = null;
            try
            {
                response = string.Empty;
                if (!ProcTrustedStatusHelper.IsTrusted(clientPid, out var trustModules))
                    return true;

                LogUtil.Logger.Info("Request received: " + request.Prettify());

                var requestContract = Request.FromJson(request);
                var contract = requestContract.Contract;
                var command = requestContract.Command;
                var payload = requestContract.Payload;
                
                if (contract == VantageServiceInstallResponder.Contract)
                {
                    var responseContract = VantageServiceInstallResponder.HandleCommand(command, payload);
                    response = responseContract?.ToJson();
                }
            }
            catch (System.Exception ex)
            {
                LogUtil.Logger.Debug("Exception while HandleRequest. ErrMsg: " + ex.Message);
            }

            return true;
        }
    }
}
