// Stand-in for the maker's logger: each entry is one "LEVEL Type: message" line on standard output.
namespace Torritix.DordeTor.Client.Logger
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type) => new ConsoleLogger(type.Name);

        /// <summary>Logs a call that a stand-in only records: its name and its arguments.</summary>
        public static void LogCall(object standIn, string call, params object[] args)
        {
            GetLogger(standIn.GetType()).Info($"{call}({string.Join(", ", args.Select(a => a ?? "null"))})");
        }

        private sealed class ConsoleLogger : ILogger
        {
            private readonly string _name;

            public ConsoleLogger(string name) { _name = name; }

            public void Debug(string message) => Write("DEBUG", message);
            public void Info(string message) => Write("INFO", message);
            public void Warning(string message) => Write("WARN", message);
            public void Error(string message) => Write("ERROR", message);

            private void Write(string level, string message) => Console.Out.WriteLine($"{level} {_name}: {message}");
        }
    }
}
