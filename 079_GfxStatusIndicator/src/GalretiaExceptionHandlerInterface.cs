namespace GfxStatusIndicator
{
    /// <summary>
    /// These delegates match the methods of the exception handler interface below.
    /// </summary>
    public delegate bool EnableExceptionHandlerDelegate(bool enableFirstChanceException);
    public delegate bool CreateDumpDelegate(bool createInProcess);
    public delegate void DisableExceptionHandlerDelegate();
    
    //
    // Get interfaces from the managed wrapper.
    //
    public interface CGalretiaExceptionHandlerInterface
    {
        // Enable exception handler.
        // Parameter enableFirstChanceException: True if wish to handle first chance exception.
        bool EnableExceptionHandler(bool enableFirstChanceException);
        // Create .dmp file.
        // Parameter createInProcess: True.  create .dmp file in process; False.  create .dmp file out of process (different process).
        bool CreateDump(bool createInProcess);
        // Disable exception handler to prevent duplcate from calling a second enable.
        void DisableExceptionHandler();
    }
}
