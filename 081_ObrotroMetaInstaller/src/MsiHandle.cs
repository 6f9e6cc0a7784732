namespace Obrotro.MetaInstaller
{
    using System;

    /// <summary>
    /// Encapsulates a handle to the MSI.
    /// </summary>
    /// <remarks>This class is disposable because it's the cleanest way to prevent leaks.</remarks>
    public sealed class MsiHandle : IDisposable
    {
        /// <summary>
        /// The contained "handle" is really a pointer to the MSI.
        /// </summary>
        private IntPtr msiHandle = IntPtr.Zero;

        /// <summary>
        /// Initializes a new instance of the MsiHandle class.
        /// </summary>
        /// <param name="handle">The MSI instance that the object takes property of.</param>
        public MsiHandle(IntPtr handle)
        {
            // The object takes ownership and closes this handle on Dispose or finalization.
            this.msiHandle = handle;
        }

        /// <summary>
        /// Initializes a new instance of the MsiHandle class.
        /// </summary>
        public MsiHandle()
        {
            this.msiHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Gets a value indicating the contained MSI handle.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return this.msiHandle;
            }

            set
            {
                // Replaces the value without closing the previous handle. The new value is the one
                // closed on Dispose.
                this.msiHandle = value;
            }
        }

        /// <summary>
        /// De-constructor for the MSI handle, should never be called due to "Dispose" method.
        /// </summary>
        ~MsiHandle()
        {
            this.Dispose();
        }

        /// <summary>
        /// Closes the MSI handle.
        /// </summary>
        public void Dispose()
        {
            // A zero handle means nothing to close, so every Dispose after the first does nothing.
            // Finalization is suppressed only when a handle is held.
            if (this.msiHandle != IntPtr.Zero)
            {
                GC.SuppressFinalize(this);

                if (this.msiHandle != IntPtr.Zero)
                {
                    Msi.CloseHandle(this);
                }

                this.msiHandle = IntPtr.Zero;
            }
        }
    }
}
