namespace Draco.Core.Remote
{
    using System;
    using System.Runtime.Remoting;

    /// <summary>
    /// Finds remote objects by the well-known client entries of the remoting configuration.
    /// </summary>
    public class RemotingHelper
    {
        /// <summary>
        /// Returns a proxy for the entry registered for the type.
        /// </summary>
        public static object GetObject(Type type)
        {
            foreach (WellKnownClientTypeEntry entry in RemotingConfiguration.GetRegisteredWellKnownClientTypes())
            {
                if (entry.ObjectType == type)
                {
                    return Activator.GetObject(type, entry.ObjectUrl);
                }
            }

            throw new RemotingException("No well-known client entry is registered for " + type.FullName);
        }
    }
}
