/*
 * Backs a modal dialog that collects a user name and password and checks them against the
 * telemetry service before closing. OK is enabled only while the user name is non-empty, and this
 * is re-evaluated whenever the name changes. Pressing OK runs the check inside a progress window.
 * A true result closes the dialog and a false one shows an inline error. An exception is mapped to
 * a network or a validation message and shown in an error dialog while this dialog stays open.
 * Cancel calls Close(true), whereas a successful check calls Close().
 */
using System.Security;
using Obrotro.Console.Common;
using Obrotro.Console.CommonControls;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.UI.Resources;
using Unity;
using System.Windows.Input;
using System;
using System.Net;

namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
    internal class CredentialsViewModel : WindowBaseViewModel
    {
        // commands
        public ICommand OkCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        public string UserName
        {
            get { return PropertyBag.GetAuto<string>("UserName"); }
            set { PropertyBag.SetAuto(value, "UserName"); }
        }

        /// <summary>
        /// Kept as a SecureString and passed to TelemetryHelper as it is. This class never converts
        /// it to plain text.
        /// </summary>
        public SecureString Password
        {
            get { return PropertyBag.GetAuto<SecureString>("Password"); }
            set { PropertyBag.SetAuto(value, "Password"); }
        }

        private void OkCommandExecute()
        {
            bool? credentialsValid;
            var errorCollector = new UIErrorCollection();

            // The nullable result separates three outcomes: true when the credentials are valid,
            // false when they are rejected, and null when nothing was assigned, for example
            // because the check threw.
            credentialsValid = null;

            MessageDialog.ShowProgressWindow(DialogHost, () =>
                                                             {
                                                                 try
                                                                 {
                                                                     credentialsValid = TelemetryHelper.ValidateCredentials(UserName, Password);
                                                                 }
                                                                 catch (System.Exception ex)
                                                                 {
                                                                     string reason;

                                                                     Exception innerException = ex;

                                                                     // Walks the inner-exception chain until it reaches a
                                                                     // WebException or the innermost exception. Example:
                                                                     // an exception wrapping another exception that wraps
                                                                     // a WebException stops at the third one and reports
                                                                     // a network error. The test is an exact type match,
                                                                     // so types derived from WebException fall into the
                                                                     // validation message.
                                                                     while (innerException.InnerException != null &&
                                                                            innerException.GetType() != typeof(WebException))
                                                                     {
                                                                         innerException = innerException.InnerException;
                                                                     }

                                                                     if (innerException.GetType() == typeof(WebException))
                                                                     {
                                                                         reason = PageStrings.CEIPPage_Error_Network;
                                                                     }
                                                                     else
                                                                     {
                                                                         reason = PageStrings.CEIPPage_Error_CredentialValidation;
                                                                     }

                                                                     Log.TraceException(ex);
                                                                     
                                                                     // The exception that was caught, not the unwrapped
                                                                     // one, becomes the inner exception of the error
                                                                     // shown.
                                                                     var metaException = new MetaInstallerException(reason, ex);
                                                                     MessageDialog.ShowError(DialogHost, metaException);
                                                                 }
                                                             });

            // Operation was cancelled
            if (credentialsValid == null)
            {
                // The dialog stays open, so the user can correct the entry or cancel.
                return;
            }

            if (!credentialsValid.Value)
            {
                // A rejected account is reported inside the dialog rather than in a separate error
                // window, and the dialog stays open.
                errorCollector.Add(PageStrings.Credentials_CredentialsInvalid);
                ShowErrorMessages(errorCollector);
            }
            else
            {
                Close();
            }
        }

        public CredentialsViewModel(IUnityContainer container, string title)
            : base(container, title)
        {
            OkCommand = new DelegateCommand(o => OkCommandExecute(), CanExecuteOk);
            CancelCommand = new DelegateCommand(o => Close(true));

            RegisterOnPropertyChangedHandler(() => UserName, () => ((DelegateCommand)OkCommand).RaiseCanExecuteChanged());
        }

        private bool CanExecuteOk(object obj)
        {
            return !string.IsNullOrEmpty(UserName);
        }
    }
}
