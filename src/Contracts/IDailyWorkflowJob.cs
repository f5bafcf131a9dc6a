/*
 * Contract for a daily workflow job whose setup receives the framework's IAgent instance.
 */
using Torritix.Client.Framework.Interfaces;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts
{
    /// <summary>
    /// IDailyWorkflowJob
    /// </summary>
    public interface IDailyWorkflowJob
    {
        void Intialization(IAgent agent);
    }
}
