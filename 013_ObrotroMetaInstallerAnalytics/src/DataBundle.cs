namespace Obrotro.MetaInstaller.Analytics
{
    using System.Collections.Generic;

    /// <summary>
    /// One session's records as read from its folder: the session, its reboot events and its package events.
    /// </summary>
    public class DataBundle
    {
        public object session;

        public List<object> reboots;

        public List<object> pkgEvents;
    }
}
