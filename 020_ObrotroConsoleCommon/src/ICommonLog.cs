using Obrotro.Diagnostics;

namespace Obrotro.Console.Common {
    /// <summary>
    /// Log for Common assembly
    /// </summary>
    public interface ICommonLog : ILogTarget { }
}
