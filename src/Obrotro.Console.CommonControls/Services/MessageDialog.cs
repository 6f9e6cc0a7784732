/*
 * Implements IMessageDialog with modal WPF windows: a MessageBox for fixed-button prompts, and
 * built windows for custom buttons, a progress bar and arbitrary view models. Every window is
 * owned by host.Owner when there is one, titled with the application title and sized to its
 * content. Each method blocks until its window closes, so calls belong on a thread that can own
 * WPF windows.
 */
namespace Obrotro.Console.CommonControls.Services
{
    using System;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using Obrotro.Console.CommonControls.DialogHost;

    /// <summary>
    /// The dialog service over WPF: messages and questions in message boxes, a view model in a window of its own (its
    /// view comes from the data templates), and a wait window while work runs.
    /// </summary>
    public class MessageDialog : IMessageDialog
    {
        /// <summary>
        /// Any result but OK, including closing the box, maps to Cancel.
        /// </summary>
        public MessageDialogButton ShowOkCancelMessage(IDialogHost host, SimpleMessage message) =>
            Box(host, message.ViewModel.Message, MessageBoxButton.OKCancel, MessageBoxImage.None) == MessageBoxResult.OK ? MessageDialogButton.OK : MessageDialogButton.Cancel;

        public int ShowMessage(IDialogHost host, MessageDialogIcon icon, string message, Collection<string> buttons, int defaultButton)
        {
            // Starts at defaultButton, so closing the window without a click returns it. For
            // example, with buttons "Save", "Discard", "Cancel" and defaultButton 2, closing the
            // window returns 2.
            int chosen = defaultButton;
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
            var window = NewWindow(host, panel);
            for (int i = 0; i < buttons.Count; i++)
            {
                // Copied per pass so each click handler records its own index, not the loop's
                // final value.
                int index = i;
                // Only the button at defaultButton answers Enter; an out-of-range defaultButton
                // leaves none as default.
                var button = new Button { Content = buttons[i], IsDefault = i == defaultButton, Margin = new Thickness(0, 8, 0, 0) };
                button.Click += (sender, e) =>
                {
                    chosen = index;
                    window.Close();
                };
                panel.Children.Add(button);
            }

            window.ShowDialog();
            return chosen;
        }

        public void ShowMessage(IDialogHost host, object viewModel) => Show(host, viewModel);

        public void ShowError(IDialogHost host, string message) => Box(host, message, MessageBoxButton.OK, MessageBoxImage.Error);

        public void ShowError(IDialogHost host, Exception exception) => ShowError(host, exception.Message);

        public bool ShowQuestion(IDialogHost host, string question) =>
            Box(host, question, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        public bool ShowQuestion(IDialogHost host, SimpleMessage question) => ShowQuestion(host, question.ViewModel.Message);

        public void ShowProgressWindow(IDialogHost host, Action work)
        {
            var window = NewWindow(host, new ProgressBar { IsIndeterminate = true, Height = 16, Width = 240, Margin = new Thickness(12) });
            // The work runs on the thread pool once the window has loaded. The continuation runs
            // on any outcome, failure included, and closes the window through its dispatcher
            // because only the UI thread may touch it.
            window.Loaded += (sender, e) => Task.Run(work).ContinueWith(task => window.Dispatcher.Invoke(window.Close));
            window.ShowDialog();
        }

        public bool Show(IDialogHost host, object viewModel)
        {
            var window = NewWindow(host, viewModel);
            // A WindowBaseViewModel drives its own window: it supplies the title and closes the
            // window by raising CloseRequested. Its own DialogResult, not the window's, decides
            // the return, with null counting as false.
            if (viewModel is WindowBaseViewModel dialog)
            {
                window.Title = dialog.Title;
                dialog.CloseRequested += (sender, e) => window.Close();
                window.ShowDialog();
                return dialog.DialogResult == true;
            }

            // Other view models return true only when the window's DialogResult was set to true.
            return window.ShowDialog() == true;
        }

        /// <summary>
        /// With no host or no owner, the owner-less overload shows a box tied to no window.
        /// </summary>
        private static MessageBoxResult Box(IDialogHost host, string message, MessageBoxButton buttons, MessageBoxImage image) =>
            host?.Owner == null
                ? MessageBox.Show(message, CommonControlsInitialization.ApplicationTitle, buttons, image)
                : MessageBox.Show(host.Owner, message, CommonControlsInitialization.ApplicationTitle, buttons, image);

        /// <summary>
        /// Content is the view model itself, so WPF renders it through the data template keyed by
        /// its type.
        /// </summary>
        private static Window NewWindow(IDialogHost host, object content) => new Window
        {
            Owner = host?.Owner,
            Content = content,
            Title = CommonControlsInitialization.ApplicationTitle,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
    }
}
