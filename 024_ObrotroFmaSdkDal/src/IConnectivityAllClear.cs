using System;

namespace Obrotro.Fma.Sdk.Dal
{

    /// <summary>
    /// Simple Interface that exposes the OnConnectityAllClear event
    /// </summary>
    public interface IConnectivityAllClear
    {
        /// <summary>
        /// Raised when connectivity has returned to an all-clear state.
        /// </summary>
        event EventHandler<EventArgs> OnConnectivityAllClear;
    }
}
