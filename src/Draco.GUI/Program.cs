/*
 * Loads the remoting configuration from the application's config file, then creates one
 * ServerState and prints its state at start and on every change, along with each log message and
 * its time. It then reads console lines until "quit" or the end of input. An empty line forces a
 * connection check and prints the state again. Any other line is ignored.
 */
namespace Draco.GUI
{
    using System;
    using System.Collections;
    using System.Runtime.Remoting;

    /// <summary>
    /// Starts the GUI: prints the server's state and the log, and reads typed lines.
    /// </summary>
    public class Program
    {
        private static ServerState state;

        public static void Main(string[] args)
        {
            // The second argument, false, turns off ensureSecurity for the channels the file
            // configures.
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
            state = new ServerState();
            state.LogMessage += new ServerState.LogMessageDelegate(PrintLogMessage);
            state.ServerStateChanged += new ServerState.ServerStateChangedDelegate(PrintState);
            PrintState();

            // An empty line checks the connection now; quit or the end of input stops.
            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                if (line.Length == 0)
                {
                    state.ForceConnectionValidation();
                    PrintState();
                }
            }
        }

        private static void PrintLogMessage(DateTime dtTimestamp, string strMessage)
        {
            // HH:mm:ss prints only the 24-hour time, for example 14:05:09, with no date.
            Console.WriteLine("{0:HH:mm:ss} {1}", dtTimestamp, strMessage);
        }

        private static void PrintState()
        {
            // CurrentState is read once, so the status, error and builds printed all come from the
            // same ServerStateInfo.
            ServerState.ServerStateInfo info = state.CurrentState;
            Console.WriteLine("Server: {0}", info.serverStatus);
            if (info.isError)
            {
                Console.WriteLine("Error: {0}", info.errorMessage);
            }

            foreach (DictionaryEntry build in info.buildStates)
            {
                Console.WriteLine("  {0}: {1}", build.Key, build.Value);
            }
        }
    }
}
