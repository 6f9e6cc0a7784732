/*
 * Runs a wizard page that checks a site with environment tests on a BackgroundWorker before a
 * controller upgrade, and decides when the user may move on. The run commands reset the page flags
 * and start the worker. RunEnvironmentTests calls EnvTestHelper with UpdateProgress as the
 * progress callback and the Canceled flag as the stop predicate, turns exceptions into flags plus
 * SiteUpgradeController results and ignore reasons, and builds the HTML report.
 * EnvironmentTestsCompleted reads the result dictionary, sets the final flags, shows warning
 * dialogs and uploads telemetry. The flags are shared state: UpdateButtonState reruns when they
 * change, and PageValidate reads them to pass or to return Wait. Stop, Dispose and wizard cancel
 * set Canceled and then pump messages until the run ends.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Windows.Forms;
using Obrotro.Console.CommonControls.DialogHost;
using Obrotro.Console.CommonControls.Services;
using Obrotro.MetaInstaller;
using Obrotro.MetaInstaller.Analytics;
using Obrotro.MetaInstaller.Server.ComponentGroups;
using Obrotro.MetaInstaller.UI.Common.Commands;
using Obrotro.MetaInstaller.UI.DataModels;
using Obrotro.MetaInstaller.UI.Pages.Common.ViewModels;
using Obrotro.MetaInstaller.UI.Resources;
using Obrotro.MetaInstaller.WizardFramework;
using Unity;
using System.Windows.Input;

namespace Obrotro.MetaInstaller.UI.Pages.Server.ViewModels
{
  public sealed class ServerPreUpgradeSiteTestsPageViewModel : ServerPageViewModel, IDisposable
  {
    /// <summary>
    /// Results of the latest run, keyed by test definition. The worker writes this field and hands
    /// it on through e.Result, and the completion handler replaces it from e.Result. The error
    /// paths set it to null, so later code treats it as "no results".
    /// </summary>
    private Dictionary<TestDefinition, List<TestResult>> _allResults;
    /// <summary>
    /// One worker is reused for every run. DoWork is RunEnvironmentTests and RunWorkerCompleted is
    /// EnvironmentTestsCompleted. Dispose sets it to null.
    /// </summary>
    private BackgroundWorker _workerThread;

    public SimpleParameterCommand OpenPreliminarySiteTestsCommand { get; private set; }
    /// <summary>
    /// Instance field initializers run before the base constructor, so the saved user preference is
    /// loaded before any property-changed handler is registered. The IgnoreSiteTestFailure setter
    /// writes it back.
    /// </summary>
    private bool _ignoreSiteTestFailure = InstallationEnvironment.UserPrefs.IgnoreSiteTestFailure;
    public ServerPreUpgradeSiteTestsPageViewModel(MainWindowViewModel mainWindowViewModel, ServerDataModel dataModel)
      : base(mainWindowViewModel, dataModel)
    {
      PageTitle = PageStrings.ServerPreUpgradeSiteTests_PageTitle;
      NavigationTitle = PageTitle;

      // Can be null. GetPageState then returns the base page state, and the constructor skips
      // hooking the selection-change handler.
      ControllerGroup = BaseDataModel.GetComponentViewModel<BrokerServicesComponentGroup>();

      // Cancellation does not rely on the worker's CancellationPending. The test loop stops
      // through the Canceled predicate passed to RunAllEnvironmentTests, so Canceled must be set
      // before CancelAsync or waiting.
      _workerThread = new BackgroundWorker();
      _workerThread.DoWork += RunEnvironmentTests;
      _workerThread.WorkerSupportsCancellation = true;
      _workerThread.WorkerReportsProgress = true;
      _workerThread.RunWorkerCompleted += EnvironmentTestsCompleted;

      // Start state: the run and skip buttons are offered, Next is off, and no run or memory check
      // has happened yet.
      ShowRunTests = true;
      AllTestsDone = false;
      NextButtonEnabled = false;
      TestsInProgress = false;
      Canceled = false;
      HasFailedTests = false;
      AuthenticationFailed = false;
      ServiceNotRunning = false;
      ServiceInstanceIssue = false;
      ProgressText = string.Empty;
      ShowMessageText = string.Empty;
      LowMemoryCheckAlreadyPerformed = false;
      AvailablePhysicalMemory = 0;
      MinimumMemoryRequired = 0;

      // Each command's CanExecute reads one flag. Run and Skip follow ShowRunTests. Run-again and
      // View-report need AllTestsDone. Stop needs TestsInProgress. The "already upgraded" variants
      // reuse the same handlers but follow ShowCannotRunMessage.
      RunSiteTestsCommand = new SimpleParameterCommand(OnRunSiteTests, o => ShowRunTests);
      RunSiteTestsAgainCommand = new SimpleParameterCommand(OnRunSiteTestsAgain, o => AllTestsDone);
      SkipSiteTestsCommand = new SimpleParameterCommand(OnSkipTests, o => ShowRunTests);
      StopTestsCommand = new SimpleParameterCommand(OnStopTests, o => TestsInProgress);
      ViewReportCommand = new SimpleParameterCommand(OnViewReport, o => AllTestsDone);
      RunSiteTestsAlreadyUpgradedCommand = new SimpleParameterCommand(OnRunSiteTests, o => ShowCannotRunMessage);
      SkipSiteTestsAlreadyUpgradedCommand = new SimpleParameterCommand(OnSkipTests, o => ShowCannotRunMessage);
      // GetPageState runs here after the commands exist, because it may set ShowRunTests,
      // ShowCannotRunMessage and the message text during construction.
      Enabled = GetPageState();
      OpenPreliminarySiteTestsCommand = new SimpleParameterCommand(OpenPreliminarySiteTestsLink, o => true);

      if (ControllerGroup != null)
      {
        // Selecting or clearing the controller group recomputes Enabled, so the page appears or
        // hides with that choice.
        RegisterOnPropertyChangedHandler(() => ControllerGroup.IsSelected, ComponentGroupSelectionChanged);
      }

      // Any change to the flags that affect navigation reruns UpdateButtonState, so Back, Next and
      // the run button stay consistent with the current run state.
      RegisterOnPropertyChangedHandler(() => AllTestsDone, UpdateButtonState);
      RegisterOnPropertyChangedHandler(() => Skipped, UpdateButtonState);
      RegisterOnPropertyChangedHandler(() => Canceled, UpdateButtonState);
      RegisterOnPropertyChangedHandler(() => TestsInProgress, UpdateButtonState);
      RegisterOnPropertyChangedHandler(() => TestsInProgressTransition, UpdateButtonState);
      RegisterOnPropertyChangedHandler(() => IgnoreSiteTestFailure, UpdateButtonState);
      RegisterOnPropertyChangedHandler(() => HasFailedTests, UpdateButtonState);
      RegisterOnPropertyChangedHandler(() => AuthenticationFailed, UpdateButtonState);
    }

    public ComponentGroupViewModel ControllerGroup { get; private set; }

    public bool AllTestsDone
    {
      get => _allTestsDone;
      set => OnPropertyChanged(ref _allTestsDone, value, () => AllTestsDone);
    }

    private bool _allTestsDone;

    /// <summary>
    /// The setter also drives NextButtonEnabled directly, so skipping enables Next even before
    /// UpdateButtonState runs, and un-skipping disables it.
    /// </summary>
    public bool Skipped
    {
      get => _skipped;
      set
      {
        OnPropertyChanged(ref _skipped, value, () => Skipped);
        NextButtonEnabled = _skipped;
      }
    }

    private bool _skipped;

    public bool Canceled
    {
      get => _canceled;
      set => OnPropertyChanged(ref _canceled, value, () => Canceled);
    }

    private bool _canceled;

    public int TestsAvailable
    {
      get => _testsAvailable;
      set => OnPropertyChanged(ref _testsAvailable, value, () => TestsAvailable);
    }

    private int _testsAvailable;

    public int TestsCompleted
    {
      get => _testsCompleted;
      set => OnPropertyChanged(ref _testsCompleted, value, () => TestsCompleted);
    }

    private int _testsCompleted;

    public bool TestsInProgress
    {
      get => _testsInProgress;
      set => OnPropertyChanged(ref _testsInProgress, value, () => TestsInProgress);
    }

    private bool _testsInProgress;

    public bool TestsInProgressTransition
    {
      get => _testsInProgressTransition;
      set => OnPropertyChanged(ref _testsInProgressTransition, value, () => TestsInProgressTransition);
    }

    private bool _testsInProgressTransition;

    public int TestsNotRun
    {
      get => _testsNotRun;
      set => OnPropertyChanged(ref _testsNotRun, value, () => TestsNotRun);
    }

    private int _testsNotRun;

    public int TestsSuccessful
    {
      get => _testsSuccessful;
      set => OnPropertyChanged(ref _testsSuccessful, value, () => TestsSuccessful);
    }

    private int _testsSuccessful;

    public int TestsFailed
    {
      get => _testsFailed;
      set => OnPropertyChanged(ref _testsFailed, value, () => TestsFailed);
    }

    private int _testsFailed;

    public int TestsWithWarnings
    {
      get => _testsWithWarnings;
      set => OnPropertyChanged(ref _testsWithWarnings, value, () => TestsWithWarnings);
    }

    private int _testsWithWarnings;

    public string SuccessfulText
    {
      get => _testsSuccessfulMsg;
      set => OnPropertyChanged(ref _testsSuccessfulMsg, value, () => SuccessfulText);
    }

    private string _testsSuccessfulMsg;

    public string WarningText
    {
      get => _testsWithWarningsMsg;
      set => OnPropertyChanged(ref _testsWithWarningsMsg, value, () => WarningText);
    }

    private string _testsWithWarningsMsg;

    public string FailedText
    {
      get => _testsFailedMsg;
      set => OnPropertyChanged(ref _testsFailedMsg, value, () => FailedText);
    }

    private string _testsFailedMsg;

    public string NotRunText
    {
      get => _testsNotRunMsg;
      set => OnPropertyChanged(ref _testsNotRunMsg, value, () => NotRunText);
    }

    private string _testsNotRunMsg;

    /// <summary>
    /// The backing field's name is narrower than its use: this text can hold the already-upgraded,
    /// service-instance or permission message, depending on which path set it.
    /// </summary>
    public string ShowMessageText
    {
      get => _alreadyUpgradedMsg;
      set => OnPropertyChanged(ref _alreadyUpgradedMsg, value, () => ShowMessageText);
    }

    private string _alreadyUpgradedMsg;

    public bool ShowRunTests
    {
      get => _showRunTests;
      set => OnPropertyChanged(ref _showRunTests, value, () => ShowRunTests);
    }

    private bool _showRunTests;

    public bool ShowRunTestsAgain
    {
      get => _showRunTestsAgain;
      set => OnPropertyChanged(ref _showRunTestsAgain, value, () => ShowRunTestsAgain);
    }

    private bool _showRunTestsAgain;

    public bool HasFailedTests
    {
      get => _hasFailedTests;
      set => OnPropertyChanged(ref _hasFailedTests, value, () => HasFailedTests);
    }

    private bool _hasFailedTests;

    public bool AuthenticationFailed
    {
      get => _authenticationFailed;
      set => OnPropertyChanged(ref _authenticationFailed, value, () => AuthenticationFailed);
    }

    private bool _authenticationFailed;

    public bool ServiceNotRunning
    {
      get => _serviceNotRunning;
      set => OnPropertyChanged(ref _serviceNotRunning, value, () => ServiceNotRunning);
    }

    private bool _serviceNotRunning;

    public bool ServiceInstanceIssue
    {
      get => _serviceInstanceIssue;
      set => OnPropertyChanged(ref _serviceInstanceIssue, value, () => ServiceInstanceIssue);
    }

    private bool _serviceInstanceIssue;

    public bool ShowCannotRunMessage
    {
      get => _ShowCannotRunMessage;
      set => OnPropertyChanged(ref _ShowCannotRunMessage, value, () => ShowCannotRunMessage);
    }

    private bool _ShowCannotRunMessage;

    /// <summary>
    /// These four properties are plain field-backed values with no change notification. They are
    /// read by the memory check in PageActivate, PageValidate and WizardCanceled.
    /// </summary>
    public bool LowMemoryCheckAlreadyPerformed
    {
      get => _lowMemoryCheckAlreadyPerformed;
      set => _lowMemoryCheckAlreadyPerformed = value;
    }

    private bool _lowMemoryCheckAlreadyPerformed;

    public string PkgEventComponentName
    {
      get => _pkgEventComponentName;
      set => _pkgEventComponentName = value;
    }

    private string _pkgEventComponentName;

    public int AvailablePhysicalMemory
    {
      get => _availablePhysicalMemory;
      set => _availablePhysicalMemory = value;
    }

    private int _availablePhysicalMemory;

    public int MinimumMemoryRequired
    {
      get => _minimumMemoryRequired;
      set => _minimumMemoryRequired = value;
    }

    private int _minimumMemoryRequired;

    /// <summary>
    /// The preference is written before the change is raised, so handlers such as UpdateButtonState
    /// already see the stored value.
    /// </summary>
    public bool IgnoreSiteTestFailure
    {
      get => _ignoreSiteTestFailure;
      set
      {
        InstallationEnvironment.UserPrefs.IgnoreSiteTestFailure = value;
        OnPropertyChanged(ref _ignoreSiteTestFailure, value, () => IgnoreSiteTestFailure);
      }
    }

    public SiteUpgradeStatus UpgradeStatus
    {
      get => _siteUpgradeStatus;
      set => OnPropertyChanged(ref _siteUpgradeStatus, value, () => UpgradeStatus);
    }

    private SiteUpgradeStatus _siteUpgradeStatus;

    /// <summary>
    /// Next is decided in order: a skip always enables it. An authentication failure enables it
    /// only if the user chose to ignore failures. Otherwise it needs finished tests. An
    /// already-upgraded site then overrides everything to enabled. Example: AuthenticationFailed
    /// true, IgnoreSiteTestFailure false and UpgradeStatus not Upgraded leaves Next disabled.
    /// </summary>
    public void UpdateButtonState()
    {
      BackButtonEnabled = !TestsInProgress;
      if (Skipped)
      {
        NextButtonEnabled = true;
      }
      else if (AuthenticationFailed)
      {
        NextButtonEnabled = IgnoreSiteTestFailure;
      }
      else
      {
        NextButtonEnabled = Skipped || AllTestsDone;
      }
      if (UpgradeStatus == SiteUpgradeStatus.Upgraded)
      {
        NextButtonEnabled = true;
      }
      // The run button shows only when no run is active and none has finished. After a complete
      // run, the run-again command takes over.
      ShowRunTests = !AllTestsDone && !TestsInProgress;
    }

    public string ProgressText
    {
      get => _progressText;
      set => OnPropertyChanged(ref _progressText, value, () => ProgressText);
    }

    private string _progressText;

    public ICommand RunSiteTestsCommand { get; private set; }

    public ICommand RunSiteTestsAgainCommand { get; private set; }

    public ICommand RunSiteTestsAlreadyUpgradedCommand { get; private set; }

    public ICommand SkipSiteTestsAlreadyUpgradedCommand { get; private set; }

    public ICommand SkipSiteTestsCommand { get; private set; }
    public ICommand StopTestsCommand { get; private set; }
    public ICommand ViewReportCommand { get; private set; }

    /// <summary>
    /// Standard dispose pattern. SuppressFinalize has no finalizer to skip here, but it keeps the
    /// pattern consistent.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private bool _disposed;

    internal void Dispose(bool disposing)
    {
      if (!_disposed)
      {
        // A busy worker is stopped by setting Canceled, which the test loop polls, then asking it
        // to cancel. The loop pumps Windows messages until the worker reports not busy, which
        // blocks the caller until the run ends.
        if (_workerThread.IsBusy)
        {
          Canceled = true;
          _workerThread.CancelAsync();
          while (_workerThread.IsBusy)
          {
            Application.DoEvents();
          }
        }
        _workerThread.Dispose();
        _workerThread = null;
        _disposed = true;
      }
    }

    /// <summary>
    /// Toggles skipping, so the same command both skips and undoes the skip. The ignore reason is
    /// kept in step: "Skipped" when on, "None" when off.
    /// </summary>
    private void OnSkipTests(object obj)
    {
      Skipped = !Skipped;
      ShowRunTests = true;
      ShowCannotRunMessage = false;
      if (Skipped)
        SiteUpgradeController.SetIgnoreReason("Skipped");
      else
        SiteUpgradeController.SetIgnoreReason("None");
    }

    /// <summary>
    /// Controller data is cleared before the user is asked, so it is gone even if they choose to
    /// continue. The dialog's default is index 1, the continue label.
    /// </summary>
    private void OnStopTests(object obj)
    {
      SiteUpgradeController.ClearData();
      IDialogHost dialogHost = InstallationEnvironment.Container.Resolve<IDialogHost>();
      IMessageDialog messageDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();

      Collection<string> buttons = new Collection<string>
            {
                PageStrings.ServerPreUpgradeSiteTests_StopTests_ButtonLabel,
                PageStrings.ServerPreUpgradeSiteTests_ContinueTests_ButtonLabel
            };

      int result =
        messageDialog.ShowMessage(
          dialogHost, MessageDialogIcon.Warning,
          PageStrings.ServerPreUpgradeSiteTest_CancelWarningMessage,
          buttons, 1 //Default button
        );

      // Index 0 matches the first label in the list, the stop button.
      if (result == 0)
      {
        Canceled = true;
        TestsInProgressTransition = false;
        // TestsInProgress is cleared in EnvironmentTestsCompleted, which runs on this UI thread.
        // Pumping messages here lets that handler run; a plain wait would never see the flag
        // change.
        while (TestsInProgress)
        {
          Application.DoEvents();
        }
        TestsInProgress = false;
        // Setting the transition flag to true after the wait restores it for the next run.
        TestsInProgressTransition = true;
        ShowRunTests = true;
        ShowCannotRunMessage = false;
      }
    }

    /// <summary>
    /// Opens the report that RunEnvironmentTests writes under the default log path. If the file is
    /// missing, for example after a canceled run where no report is built, an error naming the
    /// expected path is shown.
    /// </summary>
    private void OnViewReport(object obj)
    {
      string path = Path.Combine(Log.DefaultLogPath, "PreliminarySiteTestResult.html");

      if (File.Exists(path))
      {
        CoreUtilities.OpenUrl(path);
      }
      else
      {
        CoreUtilities.ReportError(string.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_HealthReport_Error, path));
      }
    }

    /// <summary>
    /// Runs when the worker finishes, raised on the thread that started it. The site status is read
    /// again first, because another controller may have started upgrading during the run. An
    /// upgraded site enables Next and records "AlreadyUpgraded" instead of handling results.
    /// </summary>
    private void EnvironmentTestsCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      ShowRunTests = false;
      TestsInProgress = false;

      UpgradeStatus = EnvTestHelper.GetSiteUpgradeStatus();
      if (UpgradeStatus == SiteUpgradeStatus.Upgraded)
      {
        ShowCannotRunMessage = true;
        ShowMessageText = PageStrings.ServerPreUpgradeSiteTests_AlreadyUpgradedMessage;
        NextButtonEnabled = true;
        SiteUpgradeController.SetIgnoreReason("AlreadyUpgraded");
        Log.TraceMsg("Env Tests completed. Site Already Upgraded");
      }
      else
      {
        // e.Result is null when the worker returned early on InvalidOperationException or hit an
        // error that cleared the results. The cast also gives null for any other type, so the
        // processing block is skipped.
        _allResults = e.Result as Dictionary<TestDefinition, List<TestResult>>;
        if (_allResults != null && _allResults.Any())
        {
          EnvTestHelper.ProcessResults(_allResults);
          EnvTestHelper.PrintFailureDetails(_allResults);
          // A run counts as done only if it was not canceled, had tests and every one completed.
          // Example: 12 available and 12 completed sets AllTestsDone; canceled after 7 of 12
          // leaves it false.
          if (Canceled == false && TestsAvailable > 0 && TestsCompleted == TestsAvailable)
          {
            Log.TraceMsg("All Env Test Execution Completed");
            AllTestsDone = true;

            HasFailedTests = TestsFailed > 0;
            if (TestsFailed > 0)
            {
              SiteUpgradeController.SetTestResult("Fail");
              // Finds result lists with a failed result whose component explanations mention an
              // out-of-memory exception. One or more such lists triggers a single retry warning,
              // whatever the count.
              if (_allResults.Values.Count(r => r.Any(s => s.ResultStatus == TestResultStatus.Failed && s.TestComponents.Any(t => t.TestComponentResults.Any(u => u.Explanation.Contains("System.OutOfMemoryException"))))) > 0)
              {
                IDialogHost dialogHost = InstallationEnvironment.Container.Resolve<IDialogHost>();
                IMessageDialog messageDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
                Collection<string> buttons = new Collection<string> { PageStrings.ServerPreUpgradeSiteTests_Ok_ButtonLabel };
                messageDialog.ShowMessage(
                  dialogHost, MessageDialogIcon.Warning,
                  PageStrings.ServerPreUpgradeSiteTest_OutOfMemoryRetryMessage,
                  buttons, 1 //Default button
                );
              }
            }
            else
            {
              SiteUpgradeController.SetTestResult("Pass");
            }
          }
        }

        // Errors are handled only for a run that was not canceled. The status is fetched again so
        // that an upgrade that began meanwhile wins over the error dialog. A stopped service comes
        // next, then the authentication message.
        if (!Canceled && (AuthenticationFailed || HasFailedTests))
        {
          SiteUpgradeStatus status = EnvTestHelper.GetSiteUpgradeStatus();
          if (status == SiteUpgradeStatus.Upgraded)
          {
            ShowCannotRunMessage = true;
            ShowMessageText = PageStrings.ServerPreUpgradeSiteTests_AlreadyUpgradedMessage;
            NextButtonEnabled = true;
            SiteUpgradeController.SetIgnoreReason("AlreadyUpgraded");
          }
          else if (status == SiteUpgradeStatus.ServiceNotRunning)
          {
            SiteUpgradeController.SetTestResult("Fail");
            SiteUpgradeController.SetIgnoreReason("ServiceNotRunning");
            IDialogHost dialogHost = InstallationEnvironment.Container.Resolve<IDialogHost>();
            IMessageDialog messageDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
            Collection<string> buttons = new Collection<string> { PageStrings.ServerPreUpgradeSiteTests_Ok_ButtonLabel };
            messageDialog.ShowMessage(
            dialogHost, MessageDialogIcon.Warning,
            PageStrings.ServerPreUpgradeSiteTests_ServiceError_Message,
            buttons, 1 //Default button
          );
          }
          else if (AuthenticationFailed)
          {
            SiteUpgradeController.SetTestResult("Fail");
            SiteUpgradeController.SetIgnoreReason("PermissionDenied");
            IDialogHost dialogHost = InstallationEnvironment.Container.Resolve<IDialogHost>();
            IMessageDialog messageDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
            Collection<string> buttons = new Collection<string> { PageStrings.ServerPreUpgradeSiteTests_Ok_ButtonLabel };
            messageDialog.ShowMessage(
              dialogHost, MessageDialogIcon.Warning,
              PageStrings.ServerPreUpgradeSiteTests_AuthError_Message,
              buttons, 1 //Default button
            );
          }
        }
        else if (UpgradeStatus == SiteUpgradeStatus.ServiceNotRunning)
        {
          SiteUpgradeController.SetTestResult("Fail");
          SiteUpgradeController.SetIgnoreReason("ServiceNotRunning");
          IDialogHost dialogHost = InstallationEnvironment.Container.Resolve<IDialogHost>();
          IMessageDialog messageDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
          Collection<string> buttons = new Collection<string> { PageStrings.ServerPreUpgradeSiteTests_Ok_ButtonLabel };
          messageDialog.ShowMessage(
          dialogHost, MessageDialogIcon.Warning,
          PageStrings.ServerPreUpgradeSiteTests_ServiceError_Message,
          buttons, 1 //Default button
        );
        }
        else if (ServiceInstanceIssue)
        {
          // Results are dropped so nothing from this run is treated as valid later.
          _allResults = null;
          IDialogHost dialogHost = InstallationEnvironment.Container.Resolve<IDialogHost>();
          IMessageDialog messageDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
          Collection<string> buttons = new Collection<string> { PageStrings.ServerPreUpgradeSiteTests_Ok_ButtonLabel };
          messageDialog.ShowMessage(
          dialogHost, MessageDialogIcon.Warning,
          PageStrings.ServerPreUpgradeSiteTests_ServiceInstanceIssueMessage,
          buttons, 1 //Default button
        );
        }
        // A canceled run goes back to the start state, so the first-run button shows again instead
        // of run-again.
        if (Canceled)
        {
          ShowRunTests = true;
          AllTestsDone = false;
          TestsInProgress = false;
        }
      }

      // Telemetry is sent once per completed, non-canceled run on a site not yet upgraded.
      // PageValidate uploads separately when nothing has been uploaded.
      if (!Canceled && UpgradeStatus != SiteUpgradeStatus.Upgraded)
      {
        SiteUpgradeController.UploadSiteUpgradeTelemetry();
      }

      // Asks WPF's CommandManager to re-query CanExecute, so buttons bound to the commands reflect
      // the flags just changed.
      CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Progress callback handed to RunAllEnvironmentTests. Updates are ignored once Canceled is
    /// set, so a stopped run does not overwrite the reset counters.
    /// </summary>
    public void UpdateProgress(EnvTestProgressModel progressModel)
    {
      if (progressModel != null && !Canceled)
      {
        TestsAvailable = progressModel.TestsAvailable;
        TestsCompleted = progressModel.TestsCompleted;

        TestsNotRun = progressModel.TestsNotRun;
        TestsSuccessful = progressModel.TestsSucceeded;
        TestsWithWarnings = progressModel.TestsWithWarnings;
        TestsFailed = progressModel.TestsFailed;
        // The transition flag turns on once the first test completes and is used by
        // UpdateButtonState's handler list.
        if (TestsCompleted > 0)
        {
          TestsInProgressTransition = true;
        }
        ProgressText = String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_ProgressText, TestsCompleted, TestsAvailable);
        // Singular text is chosen only for exactly 1. Zero and larger counts use the plural
        // format, so 0, 2 and 5 all read as plural.
        SuccessfulText = TestsSuccessful == 1 ? String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_Successful_Singular, TestsSuccessful) :
                                              String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_Successful_Plural, TestsSuccessful);
        WarningText = TestsWithWarnings == 1 ? String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_Warning_Singular, TestsWithWarnings) :
                                             String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_Warning_Plural, TestsWithWarnings);
        FailedText = TestsFailed == 1 ? String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_Failed_Singular, TestsFailed) :
                                          String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_Failed_Plural, TestsFailed);
        NotRunText = TestsNotRun == 1 ? String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_NotRun_Singular, TestsNotRun) :
                                           String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_NotRun_Plural, TestsNotRun);
      }

      CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Runs on the worker's thread-pool thread, with tests only when the feature flag is on, the
    /// controller group is selected, the install is an upgrade and it is not resuming. Otherwise it
    /// passes on the current _allResults.
    /// </summary>
    private void RunEnvironmentTests(object sender, DoWorkEventArgs e)
    {
      ComponentGroupViewModel controllerGroup = this.BaseDataModel.GetComponentViewModel<BrokerServicesComponentGroup>();
      if (EnabledFeatures.CheckSiteStateBeforeUpgradePoi)
      {
        if (controllerGroup.IsSelected && InstallationEnvironment.Upgrading && !InstallationEnvironment.UserPrefs.InstallationResuming)
        {
          // Clears the previous run's flags, counters and summary texts before starting.
          // TestsAvailable keeps its value until the first progress report.
          ProgressText = string.Empty;
          TestsInProgress = true;
          AuthenticationFailed = false;
          ServiceInstanceIssue = false;
          HasFailedTests = false;
          TestsNotRun = TestsCompleted = TestsFailed = TestsWithWarnings = TestsSuccessful = 0;
          Canceled = false;
          SuccessfulText = TestsSuccessful == 1 ? String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_Successful_Singular, TestsSuccessful) :
                                              String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_Successful_Plural, TestsSuccessful);
          WarningText = TestsWithWarnings == 1 ? String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_Warning_Singular, TestsWithWarnings) :
                                               String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_Warning_Plural, TestsWithWarnings);
          FailedText = TestsFailed == 1 ? String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_Failed_Singular, TestsFailed) :
                                            String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_Failed_Plural, TestsFailed);
          NotRunText = TestsNotRun == 1 ? String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_NotRun_Singular, TestsNotRun) :
                                            String.Format(CultureInfo.CurrentCulture, PageStrings.ServerPreUpgradeSiteTests_TestProgressDetail_NotRun_Plural, TestsNotRun);
          try
          {
            // Canceled is passed as a predicate rather than a value, so a later Stop, Dispose or
            // wizard cancel is seen while tests are running.
            _allResults = EnvTestHelper.RunAllEnvironmentTests(UpdateProgress, () => Canceled);
            // Finish is called only for a run that was not canceled.
            if (!Canceled)
            {
              SiteUpgradeController.Finish();
            }
          }
          catch (System.Management.Automation.CmdletInvocationException ex)
          {
            _allResults = null;
            // Cmdlet errors are sorted by message text: two known substrings mark a
            // service-instance problem, with different ignore reasons. Any other cmdlet error is
            // treated as a permission failure.
            if (ex.Message.Contains("The associated message was None of the service instances retrieved from the configuration service match the requested client profile"))
            {
              ServiceInstanceIssue = true;
              ShowMessageText = PageStrings.ServerPreUpgradeSiteTests_ServiceInstanceIssueMessage;
              SiteUpgradeController.SetTestResult("Fail");
              SiteUpgradeController.SetIgnoreReason("ServiceInstanceIssue");
            }
            else if (ex.Message.Contains("Object reference not set to an instance of an object"))
            {
              ServiceInstanceIssue = true;
              ShowMessageText = PageStrings.ServerPreUpgradeSiteTests_ServiceInstanceIssueMessage;
              SiteUpgradeController.SetTestResult("Fail");
              SiteUpgradeController.SetIgnoreReason("NoEnvTests");
            }
            else
            {
              AuthenticationFailed = true;
              SiteUpgradeController.SetTestResult("Fail");
              SiteUpgradeController.SetIgnoreReason("PermissionDenied");
            }
          }
          catch (System.UnauthorizedAccessException)
          {
            _allResults = null;
            AuthenticationFailed = true;
            SiteUpgradeController.SetTestResult("Fail");
            SiteUpgradeController.SetIgnoreReason("PermissionDenied");
          }
          catch (System.InvalidOperationException ie)
          {
            _allResults = null;
            // A known message means instance registration problems; any other
            // InvalidOperationException is treated as a stopped service.
            if (ie.Message.Contains("Issues discovered while checking Service State and Instance Registrations."))
            {
              ServiceInstanceIssue = true;
              ShowMessageText = PageStrings.ServerPreUpgradeSiteTests_ServiceInstanceIssueMessage;
              SiteUpgradeController.SetTestResult("Fail");
              SiteUpgradeController.SetIgnoreReason("ServiceInstanceIssue");
            }
            else
            {
              ServiceNotRunning = true;
              SiteUpgradeController.SetTestResult("Fail");
              SiteUpgradeController.SetIgnoreReason("ServiceNotRunning");
            }
            // Returning here skips report generation and the e.Result assignment. The completion
            // handler then gets a null result and uses the ServiceNotRunning or
            // ServiceInstanceIssue branches.
            return;
          }
          catch (Exception ex)
          {
            // Unexpected errors are logged and marked as failed tests. _allResults is not cleared
            // in this catch.
            SiteUpgradeController.SetTestResult("Fail");
            SiteUpgradeController.SetIgnoreReason("Unknown");
            Log.TraceMsg("Unknown exception occured : {0}", ex.Message);
            HasFailedTests = true;
          }
          if (_allResults != null && _allResults.Any())
          {
            EnvTestHelper.ProcessResults(_allResults);
            // The run fails if any test failed or if the other counts do not add up to the total.
            // Example: 0 failed, 8 passed, 1 not run and 2 warnings against a total of 12 gives
            // 11, which is not 12, so the run is marked Fail.
            if ((EnvTestHelper.FailedTestCount) > 0 || (EnvTestHelper.SuccessTestCount + EnvTestHelper.NotRunTestCount + EnvTestHelper.WarnTestCount) != EnvTestHelper.TotalTestCount)
            {
              SiteUpgradeController.SetTestResult("Fail");
              HasFailedTests = true;
            }
            // No report is built for a canceled run, so View Report then shows its missing-file
            // error.
            if (Canceled)
            {
              Log.TraceMsg("HTML report is not generated because the environment tests were canceled by the user.");
            }
            else
            {
              EnvTestHtmlReportHelper.ConstructTestReport(_allResults);
              Log.TraceMsg("Site Test Results HTML Report is at " + Path.Combine(Log.DefaultLogPath, "PreliminarySiteTestResult.html"));
            }
          }
          if (!Canceled)
          {
            if (AuthenticationFailed)
            {
              // When permissions blocked the tests, an already-upgraded site still lets the user
              // go on with the already-upgraded message.
              if (EnvTestHelper.GetSiteUpgradeStatus() == SiteUpgradeStatus.Upgraded)
              {
                ShowCannotRunMessage = true;
                ShowMessageText = PageStrings.ServerPreUpgradeSiteTests_AlreadyUpgradedMessage;
                NextButtonEnabled = true;
              }
            }
          }
        }
      }
      // Handed to RunWorkerCompleted through e.Result.
      e.Result = _allResults;
    }

    /// <summary>
    /// Clears the outcome flags, then starts the worker. The run commands are gated on ShowRunTests
    /// or AllTestsDone, and RunWorkerAsync throws if the worker is still busy.
    /// </summary>
    private void OnRunSiteTests(object obj)
    {
      Canceled = false;
      Skipped = false;
      AllTestsDone = false;
      TestsInProgress = true;
      TestsInProgressTransition = false;
      _workerThread.RunWorkerAsync();
    }

    /// <summary>
    /// Same steps as OnRunSiteTests, gated by AllTestsDone instead.
    /// </summary>
    private void OnRunSiteTestsAgain(object obj)
    {
      Canceled = false;
      Skipped = false;
      AllTestsDone = false;
      TestsInProgress = true;
      TestsInProgressTransition = false;
      _workerThread.RunWorkerAsync();
    }

    /// <summary>
    /// Shell execution lets the OS open the help target with its default handler. A failure to
    /// start is only logged, so the page keeps working.
    /// </summary>
    private void OpenPreliminarySiteTestsLink(object o)
    {
      Process siteTestHelp = new Process();
      siteTestHelp.StartInfo.UseShellExecute = true;
      siteTestHelp.StartInfo.RedirectStandardOutput = false;
      siteTestHelp.StartInfo.FileName = PageStrings.ServerPreUpgradeSiteTests_LearnMoreTarget;
      siteTestHelp.StartInfo.Verb = "open";
      try
      {
        siteTestHelp.Start();
      }
      catch (Exception e)
      {
        Log.TraceException(e);
      }
    }

    private void ComponentGroupSelectionChanged()
    {
      Enabled = GetPageState();
    }

    /// <summary>
    /// Returns whether the page takes part in the wizard. IsCompletedPage is always reset to false.
    /// It returns false when the base state is off, the controller is not selected or the upgrade
    /// conditions fail. An already-upgraded site also returns false, which hides the page.
    /// Instance-issue, permission-denied and other statuses return true.
    /// </summary>
    public override bool GetPageState()
    {
      bool basePageState = base.GetPageState();

      IsCompletedPage = false;

      if (ControllerGroup == null)
      {
        return basePageState;
      }
      ComponentGroupViewModel controllerGroup = this.BaseDataModel.GetComponentViewModel<BrokerServicesComponentGroup>();

      if (basePageState && ControllerGroup.IsSelected)
      {
        if (EnabledFeatures.CheckSiteStateBeforeUpgradePoi && controllerGroup.IsSelected && InstallationEnvironment.Upgrading && !InstallationEnvironment.UserPrefs.InstallationResuming)
        {
          AuthenticationFailed = false;
          // The two module-path calls bracket the status lookup.
          EnvTestHelper.GetConfigTestModulePath();
          UpgradeStatus = EnvTestHelper.GetSiteUpgradeStatus();
          EnvTestHelper.GetEnvTestModulePath();
          if (UpgradeStatus == SiteUpgradeStatus.Upgraded)
          {
            HasFailedTests = false;
            AuthenticationFailed = false;
            ShowCannotRunMessage = true;
            ShowMessageText = PageStrings.ServerPreUpgradeSiteTests_AlreadyUpgradedMessage;
            ShowRunTests = true;
            TestsInProgress = false;
            Log.TraceMsg("Atleast one of the delivery controllers on this site has started upgrading. So, site tests are skipped.");
            return false;
          }
          else if (UpgradeStatus == SiteUpgradeStatus.ServiceInstanceIssue)
          {
            ShowCannotRunMessage = true;
            ShowRunTests = true;
            TestsInProgress = false;
            AuthenticationFailed = false;
            ShowMessageText = PageStrings.ServerPreUpgradeSiteTests_ServiceInstanceIssueMessage;
            return true;
          }
          else if (UpgradeStatus == SiteUpgradeStatus.PermissionDenied)
          {
            // Permission denied sets AuthenticationFailed here, so UpdateButtonState will require
            // IgnoreSiteTestFailure before enabling Next.
            ShowCannotRunMessage = true;
            ShowRunTests = true;
            TestsInProgress = false;
            AuthenticationFailed = true;
            ShowMessageText = PageStrings.ServerPreUpgradeSiteTests_AuthError_Message;
            Log.TraceMsg("The user does not have enough permissions to check site status or run site tests.");
            return true;
          }
          else
          {
            ShowCannotRunMessage = false;
            ShowRunTests = true;
            TestsInProgress = false;
            Log.TraceMsg("It is necessary to run sites tests before upgrading this site.");
            return true;
          }
        }
        else
        {
          return false;
        }
      }

      return false;
    }

    /// <summary>
    /// The memory check runs at most once per page visit pattern, only when the controller is
    /// selected, it has not yet run and the page is entered from the following page.
    /// </summary>
    public override Result PageActivate(WizardOperation action)
    {
      UpdateButtonState();
      if (BaseDataModel.GetComponentViewModel<BrokerServicesComponentGroup>().IsSelected && !LowMemoryCheckAlreadyPerformed && action == WizardOperation.Previous)
      {
        // First throws if no controller group is available, so the null fallbacks that follow
        // apply only to a null element in the list.
        IInstallableComponentGroup controllerComponentGroup = InstallationEnvironment.AvailableInstallationGroups.
        First(x => x is BrokerServicesComponentGroup);
        PkgEventComponentName = controllerComponentGroup != null ? controllerComponentGroup.GetType().Name : "Controller";
        MinimumMemoryRequired = controllerComponentGroup != null ? controllerComponentGroup.TotalPhysicalMemoryRequired : 5120;
        AvailablePhysicalMemory = CoreUtilities.GetTotalPhysicalMemory();
        // Both values are whole numbers compared directly. A shortfall shows a warning, and the
        // values are logged either way with invariant formatting.
        if (AvailablePhysicalMemory < MinimumMemoryRequired)
        {
          Log.TraceMsg(String.Format(CultureInfo.CurrentCulture, PageStrings.PhysicalMemoryCheck_UIMessage));
          IDialogHost dialogHost = InstallationEnvironment.Container.Resolve<IDialogHost>();
          IMessageDialog messageDialog = InstallationEnvironment.Container.Resolve<IMessageDialog>();
          Collection<string> buttons = new Collection<string> { PageStrings.PhysicalMemoryCheck_ButtonLabel };
          messageDialog.ShowMessage(
            dialogHost, MessageDialogIcon.Warning,
             PageStrings.PhysicalMemoryCheck_UIMessage,
            buttons, 1 //Default button
          );
        }
        Log.TraceMsg("Required:" + MinimumMemoryRequired.ToString(CultureInfo.InvariantCulture) + ",Actual:" + AvailablePhysicalMemory.ToString(CultureInfo.InvariantCulture));
      }
      return base.PageActivate(action);
    }

    /// <summary>
    /// Checks the memory shortfall, uploads telemetry and chooses navigation. Moving on is allowed
    /// only when skipped, done, ignoring failures, going back or jumping to a named page. Otherwise
    /// Wait keeps the user on the page.
    /// </summary>
    public override Result PageValidate(WizardOperation action)
    {
      if (Skipped)
      {
        SiteUpgradeController.SetIgnoreReason("Skipped");
        Log.TraceMsg("Selected skip of the preliminary site tests");
      }

      // A result that was never finished is recorded as "Ignore", so an incomplete run does not
      // stand as pass or fail.
      if (!SiteUpgradeController.IsProcessingDone)
      {
        SiteUpgradeController.SetTestResult("Ignore");
        Log.TraceMsg("Site tests were not completed. So Ignoring test result");
      }
      Log.TraceMsg("Required:" + MinimumMemoryRequired.ToString(CultureInfo.InvariantCulture) + ",Actual:" + AvailablePhysicalMemory.ToString(CultureInfo.InvariantCulture));
      // The low-memory package event is recorded once, closed as "cancel" when the wizard is
      // canceled and as "ignore" otherwise. LowMemoryCheckAlreadyPerformed also stops PageActivate
      // from repeating the check.
      if (AvailablePhysicalMemory < MinimumMemoryRequired && !LowMemoryCheckAlreadyPerformed)
      {
        LowMemoryCheckAlreadyPerformed = true;
        if (action == WizardOperation.Cancel)
        {
          Log.TraceMsg("Canceling the Wizard");
          PkgEvent lowMem = Session.Controller.NewPkgEvent("HW LowMe", "prechk", PkgEventComponentName);
          Session.Controller.ClosePkgEvent(lowMem, AvailablePhysicalMemory, "cancel", true);
        }
        else
        {
          Log.TraceMsg("Moving within the Wizard");
          PkgEvent lowMem = Session.Controller.NewPkgEvent("HW LowMe", "prechk", PkgEventComponentName);
          Session.Controller.ClosePkgEvent(lowMem, AvailablePhysicalMemory, "ignore", false);
        }
      }

      // Telemetry still goes out when no run uploaded it, such as after a skip. It is filled with
      // the site id and controller version first, unless the site is already upgraded.
      if (!SiteUpgradeController.IsResultUploaded && EnvTestHelper.GetSiteUpgradeStatus() != SiteUpgradeStatus.Upgraded)
      {
        SiteUpgradeController.Init();
        SiteUpgradeController.SetSiteGuid(EnvTestHelper.GetSiteId());
        SiteUpgradeController.SetControllerVersion(EnvTestHelper.GetControllerSrcVersion());
        SiteUpgradeController.Finish();
        SiteUpgradeController.UploadSiteUpgradeTelemetry();
      }

      if (Skipped || AllTestsDone || IgnoreSiteTestFailure || action == WizardOperation.GoToNamedPage || action == WizardOperation.Previous)
      {
        return base.PageValidate(action);
      }
      else
      {
        return Result.Wait;
      }
    }

    /// <summary>
    /// Canceled is set first so any running test loop stops through its predicate. The low-memory
    /// event is closed as "cancel" whenever memory is short. Pumping messages lets the completion
    /// handler clear TestsInProgress before the base cancel runs.
    /// </summary>
    public override bool WizardCanceled()
    {
      Canceled = true;
      Log.TraceMsg("Wizard Canceled");
      if (AvailablePhysicalMemory < MinimumMemoryRequired)
      {
        Log.TraceMsg("Required:" + MinimumMemoryRequired.ToString(CultureInfo.InvariantCulture) + ",Actual:" + AvailablePhysicalMemory.ToString(CultureInfo.InvariantCulture));
        PkgEvent lowMem = Session.Controller.NewPkgEvent("HW LowMe", "prechk", PkgEventComponentName);
        Session.Controller.ClosePkgEvent(lowMem, AvailablePhysicalMemory, "cancel", true);
      }
      while (TestsInProgress)
      {
        Application.DoEvents();
      }
      TestsInProgress = false;
      return base.WizardCanceled();
    }
  }
}
