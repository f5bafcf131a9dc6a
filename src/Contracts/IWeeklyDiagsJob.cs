/*
 * Contract for a weekly diagnostics job run through ProcessWeeklyDiagsJob.
 */
namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts
{
    public interface IWeeklyDiagsJob
    {
        void ProcessWeeklyDiagsJob();
    }
}
