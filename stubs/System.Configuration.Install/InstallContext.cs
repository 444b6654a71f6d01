// Stand-in for System.Configuration.Install.InstallContext of the .NET Framework: Debian's Mono keeps the leading '-'
// in each key and lowercases the values. Only the members that Program calls.
using System.Collections.Specialized;

namespace System.Configuration.Install
{
    public class InstallContext
    {
        private StringDictionary parameters = new StringDictionary();

        // each argument is [-|/]key[=value]; a bare switch is "true"; the value is kept as typed
        public InstallContext(string logFilePath, string[] commandLine)
        {
            foreach (string argument in commandLine)
            {
                string item = argument.StartsWith("-") || argument.StartsWith("/") ? argument.Substring(1) : argument;
                int equals = item.IndexOf('=');
                if (equals < 0)
                    parameters[item] = "true";
                else
                    parameters[item.Substring(0, equals)] = item.Substring(equals + 1);
            }
        }

        public StringDictionary Parameters
        {
            get { return parameters; }
        }

        public bool IsParameterTrue(string paramName)
        {
            string value = parameters[paramName];
            return value != null && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
