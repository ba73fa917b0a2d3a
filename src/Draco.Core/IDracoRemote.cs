namespace Draco.Core.Remote
{
    public delegate void BuildStatusChangedEventHandler(BuildEventArgs e);

    public delegate void ServerStatusChangedEventHandler(ServerStatusChangedEventArgs e);

    /// <summary>
    /// What the GUI calls on the build server over remoting.
    /// </summary>
    public interface IDracoRemote
    {
        event BuildStatusChangedEventHandler BuildStatusChanged;
        event ServerStatusChangedEventHandler ServerStatusChanged;

        void Ping();

        string[] GetAvailableBuilds();

        BuildStatus GetBuildStatus(string buildName);

        ServerStatus GetServerStatus();
    }
}
