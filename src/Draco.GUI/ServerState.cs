namespace Draco.GUI
{
    using System;
    using System.Collections;
    using System.Threading;
    using Draco.Core.Remote;

    /// <summary>
    /// Maintains the GUI's view of the current state of the server,
    /// including trying to connect to the server periodically.
    /// </summary>
    public class ServerState
    {
        public struct ServerStateInfo
        {
            public ServerStatus serverStatus;
            public bool isError;
            public string errorMessage;
            public Hashtable buildStates;
            public IDracoRemote remote;
        };

        private object currentStateLock = new object();

        public delegate void LogMessageDelegate(DateTime dtTimestamp, string strMessage);
        public event LogMessageDelegate LogMessage;

        public delegate void ServerStateChangedDelegate();
        public event ServerStateChangedDelegate ServerStateChanged;

        /// <summary>
        /// A class to monitor events.
        /// </summary>
        private class RemoteEventMonitor : RemotelyDelegatableObject
        {
            public BuildStatusChangedEventHandler BuildStatusChanged;
            public ServerStatusChangedEventHandler ServerStatusChanged;

            private IDracoRemote _remote = null;

            protected override void InternalBuildStatusChangedCallback(BuildEventArgs e)
            {
                this.BuildStatusChanged(e);
            }

            protected override void InternalServerStatusChangedCallback(ServerStatusChangedEventArgs e)
            {
                this.ServerStatusChanged(e);
            }

            public IDracoRemote Remote
            {
                get
                {
                    return this._remote;
                }
                set
                {
                    // Setting null when already detached is a no-op; setting null while attached
                    // only unhooks.
                    if (value == null && this._remote == null)
                        return;

                    try
                    {
                        //remove from the old object
                        if (this._remote != null)
                        {
                            this._remote.BuildStatusChanged -= new BuildStatusChangedEventHandler(this.BuildStatusChangedCallback);
                            this._remote.ServerStatusChanged -= new ServerStatusChangedEventHandler(this.ServerStatusChangedCallback);
                        }
                    }
                    catch (Exception)
                    {  // couldn't unhook the event, server must have gone
                    }

                    this._remote = value;
                    if (value == null)
                        return;

                    try
                    {
                        //attach to the new object
                        this._remote.BuildStatusChanged += new BuildStatusChangedEventHandler(this.BuildStatusChangedCallback);
                        this._remote.ServerStatusChanged += new ServerStatusChangedEventHandler(this.ServerStatusChangedCallback);
                    }
                    catch (Exception)
                    {
                        // Leaves the monitor detached on failure so CheckServer will try
                        // AttachToServer again on the next tick.
                        this._remote = null;
                        throw;
                    }
                }
            }
        }

        private delegate void PingDelegate();
        private Timer timer;
        private ServerStateInfo currentState;
        private RemoteEventMonitor monitor;

        /// <summary>
        /// Constructs server state.
        /// </summary>
        public ServerState()
        {
            currentState.buildStates = new Hashtable();

            this.monitor = new RemoteEventMonitor();
            this.monitor.BuildStatusChanged += new BuildStatusChangedEventHandler(this.BuildStatusChanged);
            this.monitor.ServerStatusChanged += new ServerStatusChangedEventHandler(this.ServerStatusChanged);

            // Runs once synchronously so the state is filled in before the first timer tick ten
            // seconds later.
            this.CheckServer(null);

            //create a new timer to periodically check the server
            TimeSpan interval = TimeSpan.FromSeconds(10.0);
            // The timer callback and ForceConnectionValidation can overlap; the lock in
            // CheckServer serialises them, so one check may wait up to ten seconds for another's
            // ping.
            this.timer = new Timer(
                new TimerCallback(this.CheckServer), null, interval, interval);
        }

        public ServerStateInfo CurrentState
        {
            get
            {
                ServerStateInfo state;

                lock (this.currentStateLock)
                {
                    // The struct copy shares the Hashtable reference, so the table is cloned while
                    // still under the lock; callers get a snapshot that later status events cannot
                    // change under them.
                    state = this.currentState;
                    // clone the hashtable
                    state.buildStates = (Hashtable)state.buildStates.Clone();
                    return state;
                }
            }
        }

        public void ForceConnectionValidation()
        {
            this.CheckServer(null);
        }

        /// <summary>
        /// Checks to see if the connection to the server exists.
        /// </summary>
        private void CheckServer(object state)
        {
            lock (currentStateLock)
            {
                //first, check that we're attached to the server
                if (this.monitor.Remote == null)
                {
                    this.AttachToServer();
                }

                IDracoRemote remote = this.monitor.Remote;
                if (remote == null)
                {
                    return; //still couldn't attach, can't monitor
                }

                // Ping runs through a delegate so a hung server cannot block this thread past the
                // ten second wait below.
                PingDelegate ping = new PingDelegate(remote.Ping);
                IAsyncResult res = ping.BeginInvoke(null, null);

                //wait for the ping to complete for 10 seconds
                if (!res.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10.0), false))
                {
                    this.SendLogMessage("Connection to server timed out");
                    // A timed-out ping is treated like a failed one: the proxy is replaced rather
                    // than waited on further.
                    this.AttachToServer();
                    return;
                }

                try
                {
                    //check if there are any exceptions
                    ping.EndInvoke(res);
                }
                catch (Exception e)
                {
                    this.SendLogMessage("Connection to server failed, reconnecting: " + e.Message);
                    this.AttachToServer();
                }
            }
        }

        /// <summary>
        /// Helper for the remote object on build state.
        /// </summary>
        private void BuildStatusChanged(BuildEventArgs e)
        {
            lock (this.currentStateLock)
            {
                //modify the build state with the status change
                this.currentState.buildStates[e.BuildName] = e.Status;
            }

            //send the notification that the state changed
            if (this.ServerStateChanged != null)
                this.ServerStateChanged();

            string message = string.Format("{0}: Status changed to {1}",
                e.BuildName, e.Status);
            this.SendLogMessage(message);
        }

        private void ServerStatusChanged(ServerStatusChangedEventArgs e)
        {
            lock (this.currentStateLock)
            {
                this.currentState.serverStatus = e.Status;
            }
            if (this.ServerStateChanged != null)
            {
                this.ServerStateChanged();
            }
            string message = string.Format("Server status changed to {0}", e.Status);
            this.SendLogMessage(message);
        }

        /// <summary>
        /// Sends a log message out to listeners.
        /// </summary>
        /// <param name="message">
        /// The message to be sent.
        /// </param>
        private void SendLogMessage(string message)
        {
            if (this.LogMessage != null)
                this.LogMessage(DateTime.Now, message);
        }

        /// <summary>
        /// Attaches to the server, logging appropriate diagnostics.
        /// </summary>
        private void AttachToServer()
        {
            try
            {
                // Cleared first so that, if fetching the proxy fails, the state no longer holds a
                // proxy.
                this.currentState.remote = null;
                IDracoRemote remote = (IDracoRemote)RemotingHelper.GetObject(typeof(IDracoRemote));
                this.monitor.Remote = remote;
                this.currentState.remote = remote;

                //if the update recorded no error then the server is up
                this.SafeUpdateStatus();
                if (this.currentState.isError)
                    throw new Exception(this.currentState.errorMessage);
                this.ClearError();

                //the server is up, update
                this.SendLogMessage("Successfully connected to server");
            }
            catch (Exception e)
            {
                // Detaches the event monitor so the next check retries the connection from
                // scratch.
                this.monitor.Remote = null;
                string message = "Failed to connect to server: " + e.Message;
                this.SetError(message);

                this.SendLogMessage(message);
            }

            // Raised on both success and failure so the GUI redraws the connection state either
            // way; note it runs while CheckServer still holds the lock.
            if (this.ServerStateChanged != null)
            {
                this.ServerStateChanged();
            }
        }

        /// <summary>
        /// Updates the status for for the build and the server.
        /// Ignores any exceptions.
        /// </summary>
        private void SafeUpdateStatus()
        {
            // Releases the lock that CheckServer holds around AttachToServer, so the remote calls
            // below run without blocking CurrentState readers or the event handlers for the whole
            // round trip. The finally block re-takes it, so the caller's lock statement still
            // exits a lock it owns; this method must only be called with currentStateLock held
            // exactly once.
            Monitor.Exit(this.currentStateLock);
            try
            {
                ServerStateInfo newState = new ServerStateInfo();
                newState.buildStates = new Hashtable();
                string[] builds = this.monitor.Remote.GetAvailableBuilds();
                for (int i = 0; i < builds.Length; ++i)
                {
                    newState.buildStates[builds[i]] = this.monitor.Remote.GetBuildStatus(builds[i]);
                }
                newState.remote = this.monitor.Remote;
                newState.serverStatus = this.monitor.Remote.GetServerStatus();

                // The snapshot is built off-lock and swapped in whole, so readers never see a
                // half-filled build table. It replaces isError and errorMessage too, leaving them
                // false and null until ClearError runs.
                Monitor.Enter(this.currentStateLock);
                this.currentState = newState;
                Monitor.Exit(this.currentStateLock);
            }
            catch (Exception e)
            {
                // Re-taken here because the lock was released above; if the failure came after
                // the Monitor.Enter above, the finally block takes it again on top of whatever this
                // thread still holds.
                lock (this.currentStateLock)
                {
                    this.SetError("Error while updating server status: " + e.Message);
                }
            }
            finally
            {
                // Restores the lock count the caller expects before it leaves its own lock block.
                Monitor.Enter(this.currentStateLock);
            }
        }

        private void SetError(string message)
        {
            // Marks the server as Spawning while in error; callers must hold currentStateLock.
            this.currentState.serverStatus = ServerStatus.Spawning;
            this.currentState.isError = true;
            this.currentState.errorMessage = message;

        }

        /// <summary>
        /// Callers must hold currentStateLock.
        /// </summary>
        private void ClearError()
        {
            this.currentState.isError = false;
            this.currentState.errorMessage = string.Empty;
        }
    }
}
