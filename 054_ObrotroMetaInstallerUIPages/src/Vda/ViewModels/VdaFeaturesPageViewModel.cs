/*
 * Builds the feature options for a wizard page and keeps their selections across visits. A static
 * builder creates each OptionViewModel, binds it to a data model property by lambda, picks which
 * to include from install mode and virtual-machine status, and sets starting selections from
 * upgrade, resume or first-pass state. The options and saved selections live in static fields, so
 * every instance of the page shares them. PageValidate copies current selections into the static
 * bools, and PageActivate reads them back to restore visibility and choices before handing over to
 * the base class. GetPageState narrows the base page state by upgrade version and by whether a
 * component can install on this machine.
 */
using System.Collections.Generic;
using System.Linq;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.Vda.Components;
using Obrotro.MetaInstaller.WizardFramework;

namespace Obrotro.MetaInstaller.UI.Pages.Vda.ViewModels
{
	public sealed class VdaFeaturesPageViewModel : FeaturesPageViewModel
	{
		/// <summary>
		/// Added as one string to the real-time audio option's UdpPorts list, not split into
		/// separate port entries.
		/// </summary>
		const string RtpPortNumber = "16500 - 16509";

		/// <summary>
		/// Static, so shared by all page instances; each stays null when CreateListOfOptions skips
		/// it (for example in server mode), which is why later code null-checks them.
		/// </summary>
		static OptionViewModel _optimize;
		static OptionViewModel _remoteAssist;
		static OptionViewModel _realTimeAudio;
		static OptionViewModel _installMcsioWriteCachingDriver;       
		static OptionViewModel _uplOption; 
		
		// to be remember on the settings come back to the page
		static bool _optimizeSelection = false;
		/// <summary>
		/// Set at the end of CreateListOfOptions and again in PageValidate; read back when the page
		/// is activated with Next.
		/// </summary>
		static bool _realTimeAudioSelection = false;
		/// <summary>
		/// Written only in PageValidate, so it is false until the page has been validated once.
		/// </summary>
		static bool _installMcsioWriteCachingDriverSelection = false;
		

		/// <summary>
		/// The option list is built by a static method because it must be handed to the base
		/// constructor before the instance exists.
		/// </summary>
		public VdaFeaturesPageViewModel(MainWindowViewModel mainWindowViewModel, VdaDataModel dataModel)
			: base(mainWindowViewModel, dataModel, CreateListOfOptions(dataModel))
		{

		}

		/// <summary>
		/// Each call overwrites the static fields, so the newest page instance replaces the options
		/// that earlier instances referenced.
		/// </summary>
		static IEnumerable<OptionViewModel> CreateListOfOptions(VdaDataModel dataModel)
		{
			var configOptions = new List<OptionViewModel>();             

			// The optimize option exists only on a virtual machine and outside server mode.
			if (InstallationEnvironment.UserPrefs.IsVirtualMachine &&  InstallationEnvironment.InstallationMode != InstallMode.Server)
			{
				_optimize = new OptionViewModel(() => dataModel.OptimizeVirtualMachine, PageStrings.ConfigureVdaPage_OptimiseTitle, PageStrings.ConfigureVdaPage_OptimiseDescription, dataModel)
				{
					MoreInfoViewModel = new MoreInfoViewModel(PageStrings.OptimizeInfo_Text, PageStrings.OptimizeInfo_Label, PageStrings.OptimizeInfo_Target)
				};
				if(InstallationEnvironment.UserPrefs.IsVirtualMachine) configOptions.Add(_optimize);		
			}
			

			if (InstallationEnvironment.InstallationMode != InstallMode.Server)
			{
				_remoteAssist = new OptionViewModel(() => dataModel.ConfigureRemoteAssistance, PageStrings.ConfigureVdaPage_ShadowingTitle, PageStrings.ConfigureVdaPage_FE_RemoteAssistDescription, dataModel)
				{
					FirewallName = PageStrings.ConfigureVdaPage_ShadowingName,
					MoreInfoViewModel = new MoreInfoViewModel(PageStrings.RemoteAssistInfo_Text, string.Empty, string.Empty)
				};
				configOptions.Add(_remoteAssist);


			}


			// Remote assistance, real-time audio and the Mcsio driver option are all created under
			// this same non-server condition, which later code relies on.
			if (InstallationEnvironment.InstallationMode != InstallMode.Server)
			{
				_realTimeAudio = new OptionViewModel(
                    () => dataModel.ConfigureUdpPorts,
                    PageStrings.ConfigureVdaPage_RemoteRTATitle,
                    PageStrings.ConfigureVdaPage_FE_RemoteRTADescription,
                    dataModel
                )
				{
					FirewallName = PageStrings.ConfigureVdaPage_RealTimeAudioName,
					MoreInfoViewModel = new MoreInfoViewModel(PageStrings.RealTimeAudioInfo_Text, "", "")
				};
				_realTimeAudio.UdpPorts.Add(RtpPortNumber);
				configOptions.Add(_realTimeAudio);
				_installMcsioWriteCachingDriver = new OptionViewModel(
                    () => dataModel.InstallMcsioWriteCachingDriver,
                    PageStrings.ConfigureVdaPage_InstallMcsioWriteCachingDriverTitle,
                    PageStrings.ConfigureVdaPage_InstallMcsioWriteCachingDriverDescription,
                    dataModel
                )
				{
					FirewallName = PageStrings.ConfigureVdaPage_InstallMcsioWriteCachingDriverName,
					MoreInfoViewModel = new MoreInfoViewModel(PageStrings.InstallMcsioWriteCachingDriverInfo_Text, "", "")
				};
				configOptions.Add(_installMcsioWriteCachingDriver);
                // Starts hidden; PageActivate decides whether to show it.
                _installMcsioWriteCachingDriver.Visible = false;

			}

			// The Upl choice is restored from saved preferences only when resuming; otherwise it
			// starts unselected. The option is then hidden.
			bool uplSelection = false;

			if (InstallationEnvironment.UserPrefs.InstallationResuming)
			{
				uplSelection = InstallationEnvironment.UserPrefs.EnableUpl;
			}
			
			_uplOption = new OptionViewModel(() => dataModel.EnableUpl,
					PageStrings.ConfigureVdaPage_UPLTitle,
					PageStrings.ConfigureVdaPage_UPLDescription,
					dataModel)
					{
						IsSelected = uplSelection,
						IsDeprecated = false,
						MoreInfoViewModel = new MoreInfoViewModel(PageStrings.UPLInfo_Text,
							PageStrings.UPLInfo_Label,
							PageStrings.UPLInfo_Target)
					};
			configOptions.Add(_uplOption);
            _uplOption.Visible = false;



			// On upgrade, real-time audio is preselected only when the base version is at most
			// Rhone; no other selection is set here.
			if (InstallationEnvironment.Upgrading)
			{
				if (InstallationEnvironment.BaseProductVersion <= ProductVersion.Rhone && _realTimeAudio != null)
					_realTimeAudio.IsSelected = true;
			}
			else if( (InstallationEnvironment.InstallationMode == InstallMode.Client
						 || InstallationEnvironment.InstallationMode == InstallMode.Server) )
			{
				//returning from a reboot
				if (InstallationEnvironment.UserPrefs.InstallationResuming)
				{
					// When resuming in client mode, remote assistance, real-time audio and, on a
					// virtual machine, optimize take their saved preference values.
					if(InstallationEnvironment.InstallationMode != InstallMode.Server)
					{
						_remoteAssist.IsSelected = InstallationEnvironment.UserPrefs.InstallRemoteAssistance;
					
						_realTimeAudio.IsSelected = InstallationEnvironment.UserPrefs.ConfigureUdpPorts;
						if(InstallationEnvironment.UserPrefs.IsVirtualMachine)
							_optimize.IsSelected = InstallationEnvironment.UserPrefs.OptimizeVirtualMachine;
					}
				}
				else
				{
					//first pass
					if(InstallationEnvironment.InstallationMode != InstallMode.Server)
					{
						_remoteAssist.IsSelected = false;
						_realTimeAudio.IsSelected = false;
					}
					// On a first pass, optimize defaults to selected while remote assistance and
					// real-time audio default to off.
					if (_optimize != null) _optimize.IsSelected = true;
				
				}
			}

			// Recorded so a later Next activation restores this starting value.
			if (_realTimeAudio != null)
				_realTimeAudioSelection = _realTimeAudio.IsSelected;

			return configOptions;
		}

		/// <summary>
		/// Result is the base state AND, for a client upgrade, base version at most Rhone, AND the
		/// chosen component's CanInstallOnThisMachine. Example: a client upgrade from a version
		/// above Rhone yields false whatever else holds.
		/// </summary>
		public override bool GetPageState()
		{
		    bool pageState = base.GetPageState();

			if (InstallationEnvironment.InstallationMode == InstallMode.Client && InstallationEnvironment.Upgrading)
			{
			    pageState &= InstallationEnvironment.BaseProductVersion <= ProductVersion.Rhone;
			}


		    // Which component is checked depends on IcaWS.ServerVdaInstallation.
		    InstallableComponent component = IcaWS.ServerVdaInstallation ? (InstallableComponent)InstallationEnvironment.Manager.GetComponent<IcaTS>() : InstallationEnvironment.Manager.GetComponent<IcaWS>();

		    return pageState
                    && component.CanInstallOnThisMachine();
		}

		public override Result PageActivate(WizardOperation action)
		{
            // Visibility of optimize and the Mcsio driver option is only recomputed when the data
            // model is a VdaDataModel.
            if (DataModel is VdaDataModel)
            {
                _optimizeSelection = false;
                IInstallableComponent mpsComponent = InstallationEnvironment.Manager.GetComponent(typeof(MpsComponent));
                if (_optimize != null)
                {
                    // Saved before hiding so the same choice can be reapplied if the option is
                    // shown again.
                    _optimizeSelection = _optimize.IsSelected;
                    _optimize.Visible = false;

                    // The body exits on its first pass, so only the first available group is
                    // inspected: if it contains the MpsComponent the option is shown with its
                    // saved selection, otherwise, or with no groups, it stays hidden.
                    foreach (IInstallableComponentGroup group in InstallationEnvironment.AvailableInstallationGroups)
                    {
                        if (!group.Components.Contains(mpsComponent) || _optimize == null)
                        {
                            break;
                        }
                        _optimize.Visible = true;
                        _optimize.IsSelected = _optimizeSelection;
                        break;
                    }
                }

                //Mcsio
                if (_installMcsioWriteCachingDriver != null)
                    _installMcsioWriteCachingDriver.Visible = false;

                mpsComponent = InstallationEnvironment.Manager.GetComponent(typeof(MpsComponent));

                // Same first-group test as above, applied to the Mcsio driver option with its own
                // saved selection.
                foreach (IInstallableComponentGroup group in InstallationEnvironment.AvailableInstallationGroups)
                {
                    if (!group.Components.Contains(mpsComponent) || _installMcsioWriteCachingDriver == null)
                    {
                        break;
                    }
                    _installMcsioWriteCachingDriver.Visible = true;
                    _installMcsioWriteCachingDriver.IsSelected = _installMcsioWriteCachingDriverSelection;
                    break;
                }
            }

			// Moving forward resets real-time audio to the value saved when the options were built or at the last validation. The
			// match is on the firewall name, so it uses the base list rather than the static
			// field.
			if (action == WizardOperation.Next && InstallationEnvironment.InstallationMode != InstallMode.Server)
			{
				foreach (var option in BaseDataModel.ConfigOptions)
				{
					if (string.Equals(option.FirewallName, PageStrings.ConfigureVdaPage_RealTimeAudioName))
					{
						option.IsSelected = _realTimeAudioSelection;
					}
	
				}
			}

			// Called after selections are restored so the base class works with the restored
			// values.
			base.PageActivate(action);

			if(InstallationEnvironment.InstallationMode != InstallMode.Server)
			{
				// Descriptions switch between firewall-enabled and firewall-disabled texts on
				// every activation.
				if (FirewallEnabled)
				{
					_remoteAssist.Description = PageStrings.ConfigureVdaPage_FE_RemoteAssistDescription;
					_realTimeAudio.Description = PageStrings.ConfigureVdaPage_FE_RemoteRTADescription;
				}
				else
				{
					_remoteAssist.Description = PageStrings.ConfigureVdaPage_FD_ShadowingDescription;
					_realTimeAudio.Description = PageStrings.ConfigureVdaPage_FD_RemoteRTADescription;
				}
			}

			return Result.OK;
		}

		/// <summary>
		/// Saves current selections into the static fields before leaving, so PageActivate can
		/// restore them when the user comes back.
		/// </summary>
		public override Result PageValidate(WizardOperation action)
		{
			if (_optimize != null)
				_optimizeSelection = _optimize.IsSelected;
			if (_realTimeAudio != null)
				_realTimeAudioSelection = _realTimeAudio.IsSelected;
			if (_installMcsioWriteCachingDriver != null)
				_installMcsioWriteCachingDriverSelection = _installMcsioWriteCachingDriver.IsSelected;

			// More-info panels are closed so they start hidden on the next visit.
			if (_optimize != null)
				if (_optimize.MoreInfoViewModel != null) _optimize.MoreInfoViewModel.IsVisible = false;

			if (_realTimeAudio != null)
				if (_realTimeAudio.MoreInfoViewModel != null) _realTimeAudio.MoreInfoViewModel.IsVisible = false;

			if (_remoteAssist != null)
				if (_remoteAssist.MoreInfoViewModel != null) _remoteAssist.MoreInfoViewModel.IsVisible = false;
			
			if (_installMcsioWriteCachingDriver != null)
				if (_installMcsioWriteCachingDriver.MoreInfoViewModel != null) _installMcsioWriteCachingDriver.MoreInfoViewModel.IsVisible = false;

			// The data model's prerequisite list is refreshed before base validation runs.
			BaseDataModel.UpdatePrerequisiteList();
			
			return base.PageValidate(action);
		}


	}
}
