namespace Obrotro.DeliveryAgentTests
{
    /// <summary>
    /// The client of this library passes a function pointer to us which matches this signature. We use
    /// that function to print strings e.g. results to the Console e.g. for stand-alone bat files, or to
    /// a website text box e.g. via methods in a web page.
    /// </summary>
    public delegate void PrintString(string stringToPrint);
}
