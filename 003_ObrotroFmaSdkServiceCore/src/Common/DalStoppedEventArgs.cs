/*
 * Event data for a DAL stop. It records whether the stop was an abort, set once by the
 * constructor.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.Common {
    using System;

    public sealed class DalStoppedEventArgs : EventArgs {
        public DalStoppedEventArgs(bool aborting) {
            this.Aborting = aborting;
        }

        public bool Aborting { get; private set; }
    }
}
