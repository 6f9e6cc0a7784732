/*
 * Holds the CBP schema namespace as one internal string constant.
 */
#pragma warning disable 1591


namespace Obrotro.Fenvavel.Protocol.Worker
{
    static class Constants
    {
        internal const string TRINITY_NAMESPACE = "http://schemas.obrotro.com/CBP";
    }
}

#pragma warning restore 1591
