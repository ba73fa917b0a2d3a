namespace Draco.Core.Remote
{
    using System;

    /// <summary>
    /// A build's new status, sent from the server to its subscribers.
    /// </summary>
    [Serializable]
    public class BuildEventArgs : EventArgs
    {
        private string buildName;
        private BuildStatus status;

        public BuildEventArgs(string buildName, BuildStatus status)
        {
            this.buildName = buildName;
            this.status = status;
        }

        public string BuildName
        {
            get { return this.buildName; }
        }

        public BuildStatus Status
        {
            get { return this.status; }
        }
    }

    /// <summary>
    /// The server's new status, sent from the server to its subscribers.
    /// </summary>
    [Serializable]
    public class ServerStatusChangedEventArgs : EventArgs
    {
        private ServerStatus status;

        public ServerStatusChangedEventArgs(ServerStatus status)
        {
            this.status = status;
        }

        public ServerStatus Status
        {
            get { return this.status; }
        }
    }
}
