namespace Obrotro.Console.CommonControls.Services
{
    /// <summary>
    /// The text of a simple message.
    /// </summary>
    public class SimpleMessageViewModel
    {
        public SimpleMessageViewModel(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
