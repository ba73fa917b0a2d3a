// Stand-in for the build server that the GUI watches: it keeps the builds' and the server's
// status from its command line and typed lines and raises the events; it runs no builds.
namespace DracoServer
{
    using System;
    using System.Collections;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Runtime.Serialization.Formatters;
    using Draco.Core.Remote;

    /// <summary>
    /// The server object that the GUI reaches as IDracoRemote.
    /// </summary>
    public class RemoteServer : MarshalByRefObject, IDracoRemote
    {
        public event BuildStatusChangedEventHandler BuildStatusChanged;
        public event ServerStatusChangedEventHandler ServerStatusChanged;

        private string[] buildNames;
        private Hashtable buildStates = new Hashtable();
        private ServerStatus serverStatus = ServerStatus.Running;

        public RemoteServer(string[] buildNames)
        {
            this.buildNames = buildNames;
            foreach (string buildName in buildNames)
            {
                this.buildStates[buildName] = BuildStatus.Idle;
            }
        }

        /// <summary>
        /// Serves the builds named on the command line at tcp://localhost:8086/Draco.
        /// </summary>
        public static void Main(string[] args)
        {
            Open(8086);
            RemoteServer server = new RemoteServer(args);
            RemotingServices.Marshal(server, "Draco");
            Console.WriteLine("Serving; type <build> <BuildStatus> or server <ServerStatus>");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string error = server.Apply(line);
                if (error != null)
                {
                    Console.WriteLine(error);
                }
            }
        }

        /// <summary>
        /// Registers a tcp channel on the port of 127.0.0.1 that takes event subscriptions.
        /// </summary>
        public static TcpChannel Open(int port)
        {
            Hashtable properties = new Hashtable();
            properties["name"] = "tcp" + port;
            properties["port"] = port;
            properties["bindTo"] = "127.0.0.1";
            properties["machineName"] = "localhost";
            BinaryServerFormatterSinkProvider formatter = new BinaryServerFormatterSinkProvider();
            formatter.TypeFilterLevel = TypeFilterLevel.Full;
            TcpChannel channel = new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), formatter);
            ChannelServices.RegisterChannel(channel, false);
            return channel;
        }

        /// <summary>
        /// Applies a typed line, "build status" or "server status", and raises its event.
        /// Returns the error for a line that it can't apply, else null.
        /// </summary>
        public string Apply(string line)
        {
            string[] words = line.Split(' ');
            if (words.Length != 2)
            {
                return "Type <build> <BuildStatus> or server <ServerStatus>";
            }

            if (words[0] == "server")
            {
                if (!Enum.IsDefined(typeof(ServerStatus), words[1]))
                {
                    return "Unknown server status: " + words[1];
                }

                this.serverStatus = (ServerStatus)Enum.Parse(typeof(ServerStatus), words[1]);
                foreach (ServerStatusChangedEventHandler failed in Raise(this.ServerStatusChanged, new ServerStatusChangedEventArgs(this.serverStatus)))
                {
                    this.ServerStatusChanged -= failed;
                }
            }
            else if (!this.buildStates.ContainsKey(words[0]))
            {
                return "Unknown build: " + words[0];
            }
            else if (!Enum.IsDefined(typeof(BuildStatus), words[1]))
            {
                return "Unknown build status: " + words[1];
            }
            else
            {
                BuildStatus status = (BuildStatus)Enum.Parse(typeof(BuildStatus), words[1]);
                this.buildStates[words[0]] = status;
                foreach (BuildStatusChangedEventHandler failed in Raise(this.BuildStatusChanged, new BuildEventArgs(words[0], status)))
                {
                    this.BuildStatusChanged -= failed;
                }
            }

            return null;
        }

        /// <summary>
        /// Calls each subscriber on its own; returns those whose call failed.
        /// </summary>
        private static ArrayList Raise(Delegate subscribers, EventArgs e)
        {
            ArrayList failed = new ArrayList();
            if (subscribers != null)
            {
                foreach (Delegate subscriber in subscribers.GetInvocationList())
                {
                    try
                    {
                        subscriber.DynamicInvoke(new object[] { e });
                    }
                    catch (Exception)
                    {
                        failed.Add(subscriber);
                    }
                }
            }

            return failed;
        }

        public void Ping()
        {
        }

        public string[] GetAvailableBuilds()
        {
            return this.buildNames;
        }

        public BuildStatus GetBuildStatus(string buildName)
        {
            return (BuildStatus)this.buildStates[buildName];
        }

        public ServerStatus GetServerStatus()
        {
            return this.serverStatus;
        }

        /// <summary>
        /// No lease: the server object stays for as long as the program runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
