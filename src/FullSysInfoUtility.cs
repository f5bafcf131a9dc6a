/*
 * Holds, process-wide, the request id of the latest weekly full system info request.
 */
namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    public static class FullSysInfoUtility
    {
        public static string RequestGuid { get; set; }
    }
}
