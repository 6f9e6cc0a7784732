namespace Obrotro.Monitor.Model.Enums
{
    /// <summary>
    /// Specifies the steps of an Interactive Session.
    /// </summary>
    public enum InteractiveSessionStep
    {
        /// <summary>
        /// The pre user init.
        /// </summary>
        PreUserInit,

        /// <summary>
        /// The user init.
        /// </summary>
        UserInit,

        /// <summary>
        /// The shell.
        /// </summary>
        Shell,
        Step1,
        Step2,
        Step3,
    }
}
