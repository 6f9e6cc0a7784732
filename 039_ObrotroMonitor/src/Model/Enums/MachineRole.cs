namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Machine role indicates if a machine is VDA role or DDC role or both.
    /// </summary>
    public enum MachineRole
    {
        /// <summary>
        /// Machine is an VDA.
        /// </summary>
        Vda,

        /// <summary>
        /// Machine is a DDC.
        /// </summary>
        Ddc,

        /// <summary>
        /// Machine if both VDA and DDC.
        /// </summary>
        Both,
        ServerDesktop,
        Controller,
        Broker,
        NA,
        None,
        Single_Session_Host,
        VDI,
        Vdi,
        VDA,
        Desktop,
        Server,
        Standard,
        Sbc,
        Session,
    }
}
