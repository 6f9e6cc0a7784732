/*
 * Shows the numbered upgrade instructions page, which is enabled only for a non-resumed upgrade in
 * Install mode from a base version at or above Rhone. The constructor picks the instruction list
 * from the installed product version: five fixed steps for Bruin, or otherwise a list whose
 * licence step depends on whether a broker is present and the SA date, with an extra StoreFront
 * step for Jasper. Two commands open the details target through the shell and copy the
 * instructions to the clipboard. Next stays disabled until Accepted becomes true, because the
 * Accepted setter drives NextButtonEnabled.
 */
namespace Obrotro.MetaInstaller.UI.Pages.Server.ViewModels
{
    using Obrotro.MetaInstaller.UI.Common.Commands;
    using Obrotro.MetaInstaller.UI.DataModels;
    using Obrotro.MetaInstaller.UI.Resources;
    using Obrotro.MetaInstaller.WizardFramework;
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Windows;
    using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
    
    public class UpgradePageViewModel : ServerPageViewModel
    {
        private bool accepted;

        public ObservableCollection<Instruction> Instructions { get; private set; }
        public SimpleParameterCommand DetailsCommand { get; private set; }
        public SimpleParameterCommand CopyCommand { get; private set; }

        public UpgradePageViewModel(MainWindowViewModel mainWindowViewModel, ServerDataModel dataModel)
            : base(mainWindowViewModel, dataModel)
        {
            this.PageTitle = PageStrings.UpgradePage_PageTitle;
            this.NavigationTitle = PageStrings.UpgradePage_NavigationTitle;

            Instructions = new ObservableCollection<Instruction>();
            MetaInstallerComponent component = InstallationEnvironment.Manager.GetComponent<MetaInstallerComponent>();

            Log.TraceMsg("Currently installed product version={0}", component.InstalledProductVersion.Version);

            // Each number is taken from the current count before the add, so steps run 1, 2, 3 in
            // order on every branch.
            if (ProductVersion.Bruin == component.InstalledProductVersion)
            {
                Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Bruin_Step1));
                Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Bruin_Step2));
                Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Bruin_Step3));
                Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Bruin_Step4));
                Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Bruin_Step5));
            }
            else
            {
                // With a broker present and a known SA date, the SA step is added only while
                // LSErrorsPoi is off; with no broker or an unknown SA date, the no-SA step is used
                // instead. For example, a broker, a known date and LSErrorsPoi on give no licence
                // step, so Step2 becomes number 1.
                if (ServerHelper.IsBrokerPresent && !InstallationEnvironment.LicenseServerData.SADate.Contains(Properties.Resources.UnknownSADate))
                {
                    if (!EnabledFeatures.LSErrorsPoi)
                    {
                        var step1 = string.Format(CultureInfo.CurrentCulture, PageStrings.UpgradePage_Step1, InstallationEnvironment.LicenseServerData.SADate);
                        Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), step1));
                    }
                }
                else
                {
                    Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Step1_NoSA));
                }

                Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Step2));

                // Jasper adds a StoreFront step right after Step2, which moves every later number
                // up by one.
                if (ProductVersion.Jasper == component.InstalledProductVersion)
                {
                    Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Step2_StoreFront));
                }

                Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Step3));
                Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Step4));
                Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Step5));
                Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Step6));
                Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Step7));
                Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Step8));
                Instructions.Add(new Instruction((Instructions.Count + 1).ToString(CultureInfo.CurrentCulture), PageStrings.UpgradePage_Step9));
            }

            // Both commands can always execute.
            DetailsCommand = new SimpleParameterCommand(DetailsLink, (o) => true);
            CopyCommand = new SimpleParameterCommand(CopyLink, (o) => true);

            // Set through the property so that NextButtonEnabled also starts false.
            Accepted = false;
            NextButtonEnabled = false;
        }

        private void DetailsLink(object o)
        {
            // Opens the target with shell execute and the open verb; if starting fails, the
            // exception is logged and not rethrown.
            Process p = new Process();
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.RedirectStandardOutput = false;
            p.StartInfo.FileName = PageStrings.UpgradePage_Target;
            p.StartInfo.Verb = "open";

            try
            { 
                p.Start();
            }
            catch (Exception ex)
            {
                Log.TraceException(ex);
            }
        }

        private void CopyLink(object o)
        {
            StringBuilder clipContent = new StringBuilder();

            // Each instruction becomes its number, a space and its text, followed by a blank line.
            foreach (var item in Instructions)
            {
                clipContent.Append(item.Number + " " + item.InstructionText + Environment.NewLine + Environment.NewLine);
            }

            // Clipboard access can fail; ArgumentException and COMException are caught here.
            try
            {
                Clipboard.Clear();
                Clipboard.SetText(clipContent.ToString(), TextDataFormat.UnicodeText);
            }
            catch (ArgumentException ex)
            {
                Log.TraceException(ex);
            }
            catch (COMException ex)
            {
                Log.TraceException(ex);
            }
        }

        public bool Accepted
        {
            get
            {
                return accepted;
            }
            set
            {
                // The data model helper receives the backing field by ref, and NextButtonEnabled
                // then mirrors whatever Accepted returns, so clearing Accepted disables Next
                // again.
                BaseDataModel.OnPropertyChanged<bool>(ref accepted, value, () => Accepted);
                NextButtonEnabled = Accepted;
            }
        }

        public override sealed  bool GetPageState()
        {
            // All four conditions must hold; for example, a resumed installation gives false even
            // during an otherwise qualifying upgrade.
            return
                InstallationEnvironment.UnderlyingInstallMode == InstallMode.Install &&
                InstallationEnvironment.Upgrading &&
                InstallationEnvironment.BaseProductVersion >= ProductVersion.Rhone &&
                !InstallationEnvironment.UserPrefs.InstallationResuming;
        }
    }

    /// <summary>
    /// One display row: the step number as text and its instruction.
    /// </summary>
    public class Instruction
    {
        public Instruction(string i, string text)
        {
            Number = i;
            InstructionText = text;
        }

        public string Number { get; private set; }
        public string InstructionText { get; private set; }
    }
}
