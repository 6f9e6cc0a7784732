/*
 * Contract for running a DAL action or function that reports its outcome through a ReturnRecord
 * out parameter. The typed form also takes a fallback value.
 */
namespace Obrotro.Fma.Sdk.ServiceCore.Common {
    using System;

    public interface ISqlOperations {
        void InvokeDalWithErrorHandlingVoid(out ReturnRecord returnRecord, Action operation);

        T InvokeDalWithErrorHandling<T>(out ReturnRecord returnRecord, Func<T> operation, T fallback);
    }
}
