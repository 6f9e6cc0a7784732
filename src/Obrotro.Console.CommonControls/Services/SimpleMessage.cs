namespace Obrotro.Console.CommonControls.Services
{
    /// <summary>
    /// A plain text message for the message dialog.
    /// </summary>
    public class SimpleMessage
    {
        public SimpleMessage(SimpleMessageViewModel viewModel)
        {
            ViewModel = viewModel;
        }

        public SimpleMessageViewModel ViewModel { get; }
    }
}
