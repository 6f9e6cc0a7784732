/*
 * Backs a short help text with an optional link. The text and link label can be set only through
 * the constructor, and the link target is fixed once the object is built. OpenLinkCommand hands
 * the target to the shell's "open" verb. It does nothing when no target was given and only logs a
 * failure to start. IsVisible and PopupStyle can be set by the owner to control how the popup is
 * shown.
 */
namespace Obrotro.MetaInstaller.UI.Pages.Common.ViewModels
{
	using System;
	using System.Diagnostics;
	using Obrotro.Console.CommonControls.Commands;
	using Obrotro.MetaInstaller.UI.Common.Controls;
	using Obrotro.MetaInstaller.UI.Common.ViewModels;
	/// <summary>
	/// The MoreInfoViewModel is a View Model for the MoreInfo control, it represents a more
	/// information text and link to further information.
	/// </summary>
	public sealed class MoreInfoViewModel:BaseViewModel
	{
		#region Fields

		private string _text;
		private string _linkText;
		private readonly string _linkTarget;
		private bool _isVisible;
		private PopupStyle _popupStyle;
		#endregion

		#region Constructors

		/// <summary>
		/// A text-only instance has no link target, so its OpenLinkCommand does nothing when
		/// executed.
		/// </summary>
		public MoreInfoViewModel(string text) : this(text, null, null)
        {
            // Delegate
        }

        public MoreInfoViewModel(string text, string linkText, string linkTarget)
        {
            // The command is created before the fields are assigned; it reads _linkTarget only
            // when executed.
            OpenLinkCommand = new SimpleCommand(OpenLinkCommandExecute);

            this._linkTarget = linkTarget;
            this.Text = text;
            this.LinkText = linkText;
        }
		#endregion

		#region Commands

		public SimpleCommand OpenLinkCommand { get; private set; }

        #endregion 

		#region Public Properties

		public string Text
		{
			get { return _text; }
			private set { OnPropertyChanged(ref _text, value, () => this.Text); }
		}

		public string LinkText
		{
			get { return _linkText; }
			private set { OnPropertyChanged(ref _linkText, value, () => this.LinkText); }
		}

		public bool IsVisible
		{
			set { OnPropertyChanged(ref _isVisible, value, () => this.IsVisible); }
			get { return _isVisible; }
		}

		public PopupStyle PopupStyle
		{
            get { return _popupStyle; }
            set { OnPropertyChanged(ref _popupStyle, value, () => this.PopupStyle); }
        }
        #endregion

        #region  Commands Handlers

        private void OpenLinkCommandExecute()
        {
            // A null or empty target skips process creation entirely.
            if (!string.IsNullOrEmpty(this._linkTarget))
            {
                var process = new Process();

                // The below variable UseShellExecute = true allows the shell to 
                // automatically identify default browser and perform the action.
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.RedirectStandardOutput = false;
                process.StartInfo.FileName = this._linkTarget;
                process.StartInfo.Verb = "open";
                try
                {
                    process.Start();
                }
                catch (Exception exception)
                {
                    // A failure to open the target is logged and not rethrown, so the command
                    // never throws to the UI.
                    Log.TraceException(exception);
                }
            }
        }

        #endregion

    }
}
