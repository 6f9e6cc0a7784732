using Obrotro.Fma.Sdk.Dal;

namespace Obrotro.Monitor.Logic
{
    /// <summary>
    /// Database return code, returned in parameter ReturnValue of every stored procedure
    /// </summary>
    [SQLDefine("RC")]
    public enum SqlReturnCode : int
    {
        /// <summary>
        /// The SQLDefine("RC") attribute exposes these values to the stored procedures, which put
        /// them in ReturnValue. The numbers must stay the same on both sides, so never renumber
        /// them. Zero is the only success code.
        /// </summary>
        Success = 0,
        /// <summary>
        /// -1 is the generic failure. The specific failures start at -1000, so they never collide
        /// with it.
        /// </summary>
        Failure = -1,

        // inserting a key that already exists
        DuplicateObject = -1000,

        // oldest SDK does not know about some object
        UnknownSdkObject = -1001,
    }
}
