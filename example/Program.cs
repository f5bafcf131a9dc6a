// The agent's part: dotnet run --project example -- FOLDER [EVENT[=VALUE] ...]
// Starts the plug-in on FOLDER as the agent does, raises each EVENT at it in order (the VALUE of
// OnUserSessionChange is the SessionChangeReason), runs until standard input ends, then stops it.
using System.ServiceProcess;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.Plugin.ServiceMsp;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- FOLDER [EVENT[=VALUE] ...]");
    return 2;
}

var agent = new AgentStandIn(args[0]);
var plugin = new ServiceConfigurationMsp(agent);
plugin.OnStartPlugin();
while (!await plugin.IsServiceStartCompleteAsync())
{
    await Task.Delay(100);
}

foreach (string argument in args.Skip(1))
{
    string[] parts = argument.Split('=', 2);
    object value = parts.Length == 2 ? Enum.Parse<SessionChangeReason>(parts[1]) : null;
    agent.RaiseEvent(parts[0], agent, new EventManagerArgs(value));
}

// The file and registry watchers fire while the program runs.
await Console.In.ReadToEndAsync();
plugin.OnStopPlugin();
// The plug-in stops in the background; give it a moment before the process ends.
await Task.Delay(1000);
return 0;
