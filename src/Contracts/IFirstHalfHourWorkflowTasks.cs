/*
 * Contract for first-half-hour workflow tasks, started through a parameterless Intialization call.
 */
namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts
{
    public interface IFirstHalfHourWorkflowTasks
    {
        void Intialization();
    }
}
