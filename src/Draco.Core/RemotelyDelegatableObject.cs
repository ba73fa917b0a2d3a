namespace Draco.Core.Remote
{
    using System;

    /// <summary>
    /// A client object that the server's events can call back. The server needs only this
    /// class, not the client's subclass, to take a delegate to its public callbacks.
    /// </summary>
    public abstract class RemotelyDelegatableObject : MarshalByRefObject
    {
        public void BuildStatusChangedCallback(BuildEventArgs e)
        {
            this.InternalBuildStatusChangedCallback(e);
        }

        public void ServerStatusChangedCallback(ServerStatusChangedEventArgs e)
        {
            this.InternalServerStatusChangedCallback(e);
        }

        /// <summary>
        /// No lease, so that the server can call back however long the client waits idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        protected abstract void InternalBuildStatusChangedCallback(BuildEventArgs e);

        protected abstract void InternalServerStatusChangedCallback(ServerStatusChangedEventArgs e);
    }
}
