namespace Synevel
{
    /// <summary>
    /// Receives a DatabaseAccess status message. Error is true when the message reports a failure.
    /// </summary>
    public delegate void DatabaseAccessMessageHandler(string status, bool error);
}
