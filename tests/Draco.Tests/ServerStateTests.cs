namespace Draco.Tests
{
    using System;
    using System.Collections;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Threading;
    using Draco.Core.Remote;
    using Draco.GUI;
    using DracoServer;
    using Xunit;

    /// <summary>
    /// The jobs of ServerState, against the stand-in server hosted on a loopback port.
    /// </summary>
    public class ServerStateTests : IDisposable
    {
        /// <summary>
        /// Some tests replace this before calling Start, which marshals whatever it holds then.
        /// </summary>
        private RemoteServer server = new RemoteServer(new string[] { "core", "web" });
        private TcpChannel channel;
        /// <summary>
        /// Synchronized because messages can arrive on remoting channel threads as well as on the
        /// test's own thread.
        /// </summary>
        private ArrayList log = ArrayList.Synchronized(new ArrayList());
        private int changes;

        static ServerStateTests()
        {
            // One entry per type for the whole run, and a channel for the event callbacks.
            RemotingConfiguration.RegisterWellKnownClientType(typeof(IDracoRemote), "tcp://localhost:18086/Draco");
            // Port 0 takes any free port, so it never clashes with 18086, which each test opens
            // and closes.
            RemoteServer.Open(0);
        }

        public void Dispose()
        {
            // The channel stays null in tests that never call Start, and then there is nothing to
            // undo.
            if (this.channel != null)
            {
                // Disconnecting first frees the Draco URI for the next Marshal; unregistering then
                // releases the port.
                RemotingServices.Disconnect(this.server);
                ChannelServices.UnregisterChannel(this.channel);
            }
        }

        private ServerState Start()
        {
            this.channel = RemoteServer.Open(18086);
            RemotingServices.Marshal(this.server, "Draco");
            ServerState state = new ServerState();
            state.LogMessage += new ServerState.LogMessageDelegate(this.Log);
            state.ServerStateChanged += new ServerState.ServerStateChangedDelegate(this.Changed);
            return state;
        }

        private void Log(DateTime dtTimestamp, string strMessage)
        {
            this.log.Add(strMessage);
        }

        private void Changed()
        {
            this.changes++;
        }

        [Fact]
        public void UnreachableServerGivesErrorState()
        {
            // Start is never called, so nothing listens on 18086, and the first connection attempt
            // has to fail.
            ServerState.ServerStateInfo info = new ServerState().CurrentState;
            Assert.True(info.isError);
            Assert.StartsWith("Failed to connect to server:", info.errorMessage);
            Assert.Equal(ServerStatus.Spawning, info.serverStatus);
        }

        [Fact]
        public void ConnectLoadsBuildsAndServerStatus()
        {
            ServerState.ServerStateInfo info = this.Start().CurrentState;
            Assert.False(info.isError);
            Assert.Equal(ServerStatus.Running, info.serverStatus);
            Assert.Equal(2, info.buildStates.Count);
            Assert.Equal(BuildStatus.Idle, info.buildStates["web"]);
        }

        [Fact]
        public void FailedStatusQueryKeepsError()
        {
            // This must be set before Start, because Start marshals this.server.
            this.server = new FailingServer();
            ServerState.ServerStateInfo info = this.Start().CurrentState;
            Assert.True(info.isError);
            // Only the end of the text is fixed: the message of the exception thrown by
            // FailingServer.
            Assert.EndsWith("Error while updating server status: No builds", info.errorMessage);
        }

        [Fact]
        public void BuildStatusEventUpdatesState()
        {
            ServerState state = this.Start();
            // Raise calls each subscriber synchronously, so the callback has finished by the time
            // Apply returns, and the state can be read right away.
            Assert.Null(this.server.Apply("core Building"));
            Assert.Equal(BuildStatus.Building, state.CurrentState.buildStates["core"]);
            Assert.Equal(1, this.changes);
            Assert.Equal(new object[] { "core: Status changed to Building" }, this.log.ToArray());
        }

        [Fact]
        public void ServerStatusEventUpdatesState()
        {
            ServerState state = this.Start();
            Assert.Null(this.server.Apply("server Stopping"));
            Assert.Equal(ServerStatus.Stopping, state.CurrentState.serverStatus);
            Assert.Equal(new object[] { "Server status changed to Stopping" }, this.log.ToArray());
        }

        [Fact]
        public void FailedPingReconnectsOnceServerIsBack()
        {
            ServerState state = this.Start();
            // Removes only the object, not the channel, so the ping fails at once with an unknown
            // URI instead of hanging.
            RemotingServices.Disconnect(this.server);
            state.ForceConnectionValidation();
            Assert.StartsWith("Connection to server failed, reconnecting: ", (string)this.log[0]);
            Assert.True(state.CurrentState.isError);
            Assert.Equal(ServerStatus.Spawning, state.CurrentState.serverStatus);

            // A new server with a different build list under the same URI; after the next check,
            // only its builds should be listed.
            this.server = new RemoteServer(new string[] { "docs" });
            RemotingServices.Marshal(this.server, "Draco");
            state.ForceConnectionValidation();
            Assert.False(state.CurrentState.isError);
            Assert.Equal(new string[] { "docs" }, state.CurrentState.buildStates.Keys);
        }

        [Fact]
        public void HungPingReconnects()
        {
            HangingServer hanging = new HangingServer();
            this.server = hanging;
            ServerState state = this.Start();
            // Hang is set only after Start, so the connection made while starting is not held up.
            hanging.Hang = true;
            state.ForceConnectionValidation();
            // Cleared before the asserts so that the Ping still spinning on the server can return.
            hanging.Hang = false;
            // The test expects one validation call to log a timeout and then a successful
            // reconnect, with nothing else.
            Assert.Equal(new object[] { "Connection to server timed out", "Successfully connected to server" }, this.log.ToArray());
        }

        [Fact]
        public void UnregisteredTypeNamesIt()
        {
            // IDisposable has no client entry, so GetObject checks every entry and then throws
            // with the type's full name.
            RemotingException e = Assert.Throws<RemotingException>(delegate { RemotingHelper.GetObject(typeof(IDisposable)); });
            Assert.Contains("System.IDisposable", e.Message);
        }

        [Fact]
        public void SnapshotKeepsOldStatus()
        {
            ServerState state = this.Start();
            ServerState.ServerStateInfo before = state.CurrentState;
            this.server.Apply("web Failed");
            // before was read ahead of the change and still shows Idle, so the test expects
            // CurrentState to hand out a copy, not the live table.
            Assert.Equal(BuildStatus.Idle, before.buildStates["web"]);
            Assert.Equal(BuildStatus.Failed, state.CurrentState.buildStates["web"]);
        }

        /// <summary>
        /// The stand-in, but its Ping hangs while Hang is set.
        /// </summary>
        private class HangingServer : RemoteServer, IDracoRemote
        {
            /// <summary>
            /// Volatile because the test thread writes it while a remoting thread reads it in Ping.
            /// </summary>
            public volatile bool Hang;

            public HangingServer()
                : base(new string[0])
            {
            }

            public new void Ping()
            {
                while (this.Hang)
                {
                    // Polls every 100 ms, so clearing Hang lets the call return within about that
                    // time.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// The stand-in, but it can't list its builds.
        /// </summary>
        private class FailingServer : RemoteServer, IDracoRemote
        {
            public FailingServer()
                : base(new string[0])
            {
            }

            public new string[] GetAvailableBuilds()
            {
                // Ping still answers, so the connection succeeds but loading the build list fails
                // with this message.
                throw new InvalidOperationException("No builds");
            }
        }
    }
}
