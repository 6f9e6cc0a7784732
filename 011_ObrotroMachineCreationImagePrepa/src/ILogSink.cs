/*
 * Declares a logging target that accepts formatted trace messages and can be closed.
 */
using System;

namespace Obrotro.MachineCreation.ImagePreparation
{
    public interface ILogSink
    {
        void TraceMessage(string format, params Object[] args);

        void Close();
    }
}
