/*
 * Re-reads RDP session information when a remote client connects. Every other session-change
 * reason is logged as a warning and ignored.
 */
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.SystemInformation.RDP;
using System.ServiceProcess;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    public class RdpSessionRefreshHandler : IRdpSessionRefreshHandler, ISessionChangeHandler
    {
        private readonly IRdpSessionUtility _rdpSessionUtility;
        private readonly ILogger _logger = LogManager.GetLogger(typeof(RdpSessionRefreshHandler));

        public RdpSessionRefreshHandler(IRdpSessionUtility rdpSessionUtility)
        {
            _rdpSessionUtility = rdpSessionUtility;
        }

        public void HandleSessionChange(SessionChangeReason reason)
        {
            _logger.Info($"Handling RDP Session Change : {reason}");
            if (reason == SessionChangeReason.RemoteConnect)
            {
                _logger.Info("Refresh RDP Session Info.");
                // The returned value is not used; the call is made only for its effect inside the
                // session utility.
                _rdpSessionUtility.GetSessionInfo(true);
            }
            else
            {
                _logger.Warning("Invalid Reason. No attempt will be made to handle shortcuts.");
            }
        }
    }
}
