namespace Obrotro.Fma.Sdk.ServiceCore
{
    //
    // This interface is provided by core logic objects.
    // The core logic object controls the logic for each service (legacy, FLS, etc).
    // 

    public interface IServiceCoreLogic
    {
        //
        // Method the main class calls to initialize core logic.
        //

        void Initialize();


        //
        // Method the main class calls before the process terminates.
        //

        void Terminate();


        //
        // Method the service calls whenever it is about to handle the RPC call.
        //
        // Core logic objects are expected to THROW wcf exception in order to fail
        // the RPC call and reject other clients requests in cases the service is in "troubled" state.
        //

        void VerifyStateRunning();
    }
}
