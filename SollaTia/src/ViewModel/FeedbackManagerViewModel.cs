/*
 * A WPF view model that drives a feedback-submission flow. It collects name, email, description
 * and attachment flags, saves the name and email to settings, and hands the work to a
 * FeedbackManager. It moves a bound Frame between progress, download, error, success and main
 * pages. A 300 ms timer polls the manager's progress into Progress, while each
 * FeedbackManagerEvent advances a small state machine keyed on FeedbackProgress. _bCancelled and
 * _feedbackManager are shared by the commands and the event handler, and they decide whether an
 * event advances the flow or resets the form.
 */
namespace SollaTia.ViewModel;

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SollaTia.Common;

using System.Net.Http;
using SollaTia.Feedback;
using SollaTia.Logger;
using SollaTia.Properties;

public class FeedbackManagerViewModel : MyNotifyPropertyChanged
{
	/// <summary>
	/// Polls the manager's progress while an operation runs. It is started by the build, send and
	/// download actions and stopped by the event handler when a stage ends or fails.
	/// </summary>
	private readonly DispatcherTimer _updateTimer = new DispatcherTimer();

	#region Data

	private string _strDescription = string.Empty;
	/// <summary>
	/// Set by Cancel and cleared only in BuildFeedbackAction. While it is true, the next manager
	/// event resets the form instead of advancing the stage, and the cancel command is disabled.
	/// </summary>
	private bool _bCancelled;

	#endregion
	/// <summary>
	/// Name and email are prefilled from saved settings. Because AttachDebug starts as true, the
	/// default path prepares an archive for review before anything is sent.
	/// </summary>
	public FeedbackManagerViewModel()
	{
		Name = AppSettings.Default.FeedbackName;
		EMail = AppSettings.Default.FeedbackEmail;
		Description = "";
		AttachDebug = true;
		AttachDump = false;
		_updateTimer.Tick += new EventHandler(ViewUpdateHandler);
		_updateTimer.Interval = new TimeSpan(0, 0, 0, 0, 300);
	}

	public void Dispose()
	{
		_updateTimer.Stop();
	}

	// ======================================================================
	public Frame? NavigationFrame { get; set; }

	public string Name { get; set; }
	public string EMail { get; set; }

	public string Description
    {
		get
        {
			return _strDescription;
        }
		set
        {
            if (value != _strDescription)
            {
				_strDescription = value;
                NotifyPropertyChanged("Description");
            }
        }
    }

	public bool AttachDebug { get; set; }

	private bool _bAttachDump;
	public bool AttachDump
	{
		get
        {
            return _bAttachDump;
        }
		set
        {
            if (value != _bAttachDump)
            {
                _bAttachDump = value;
                NotifyPropertyChanged("AttachDump");
            }
        }
	}

	/// <summary>
	/// Each Show method navigates the frame to a pack URI page and does nothing while
	/// NavigationFrame is null.
	/// </summary>
	public void ShowProgress()
	{
		NavigationFrame?.Navigate(new Uri("pack://application:,,,/Pages/FeedbackPage.Progress.xaml", UriKind.Absolute));
	}

	public void ShowError()
    {
        NavigationFrame?.Navigate(new Uri("pack://application:,,,/Pages/FeedbackPage.Error.xaml", UriKind.Absolute));
	}

	public void ShowSuccess()
	{
        NavigationFrame?.Navigate(new Uri("pack://application:,,,/Pages/FeedbackPage.Success.xaml", UriKind.Absolute));
	}

	public void ShowMainPage()
	{
        NavigationFrame?.Navigate(new Uri("pack://application:,,,/Pages/FeedbackPage.Main.xaml", UriKind.Absolute));
	}

	public void ShowDownloadPage()
	{
        NavigationFrame?.Navigate(new Uri("pack://application:,,,/Pages/FeedbackPage.Download.xaml", UriKind.Absolute));
	}

	/// <summary>
	/// This is the stage that OnFeedbackManagerEvent branches on. Each action sets it before
	/// starting a manager operation, so the resulting event is read as the end of that stage.
	/// </summary>
	private FeedbackProgress _feedbackProgress;
	public FeedbackProgress FeedbackProgress
	{
		get
		{
			return _feedbackProgress;
		}
		set
		{
			if (value != _feedbackProgress)
			{
				_feedbackProgress = value;
				NotifyPropertyChanged("FeedbackProgress");
			}
		}
	}

	private int _progress;
	public int Progress
	{
		get
        {
            return _progress;
        }
		set
        {
            if (_progress != value)
            {
                _progress = value;
                NotifyPropertyChanged("Progress");
            }
        }
	}

	private bool _isPolicyAccepted = false;
	public bool IsPolicyAccepted
	{
		get
		{
			return _isPolicyAccepted;
		}
		set
		{
			if (value != _isPolicyAccepted)
			{
				_isPolicyAccepted = value;
				NotifyPropertyChanged("IsPolicyAccepted");
			}
		}
	}

	private bool _showDownloadProgress = false;
	public bool ShowDownloadProgress
	{
		get
		{
			return _showDownloadProgress;
		}
		set
		{
			if (value != _showDownloadProgress)
			{
				_showDownloadProgress = value;
				NotifyPropertyChanged("ShowDownloadProgress");
			}
		}
	}

	/// <summary>
	/// The flag is set before the manager is cancelled, so any event raised afterwards takes the
	/// cancelled branch of the handler.
	/// </summary>
	public void Cancel()
	{
		_bCancelled = true;
		_feedbackManager?.Cancel();
		ShowMainPage();
	}

	#region Commands
	private SollaTia.Feedback.FeedbackManager? _feedbackManager = default;

	// ======================================================================
	private ICommand _clickBuildFeedback;

	public ICommand BuildFeedbackCommand
	{
		get
		{
			// The command is created on first access and cached for later bindings.
			return _clickBuildFeedback ?? (_clickBuildFeedback = new CommandHandler(BuildFeedbackAction, BuildFeedbackCanExecute));
		}
	}
	/// <summary>
	/// This replaces any previous manager with a new one built from the current form. With logs or
	/// dumps attached, the archive is prepared first; with neither, it is sent directly. For
	/// example, with both flags false the stage is Sending, and the next event shows the success
	/// page.
	/// </summary>
	public void BuildFeedbackAction()
	{
		Progress = 0;
		AppSettings.Default.FeedbackName = Name;
		AppSettings.Default.FeedbackEmail = EMail;
		AppSettings.Default.SaveLocal();

		_feedbackManager = null;
		_feedbackManager = new FeedbackManager(WireSockAppManager.Current.RpcAppClient)
        {
            Name = Name,
            Email = EMail,
            Message = Description,
            IncludeLogs = AttachDebug,
            IncludeDumps = AttachDump
		};

		_bCancelled = false;
		// The handler is subscribed before the operation starts, so an event raised by that
		// operation reaches it.
		_feedbackManager.FeedbackManagerEvent += new FeedbackManagerEventHandler(OnFeedbackManagerEvent);
		ShowProgress();
		Progress = 0;
		_updateTimer.Start();
		if (AttachDump || AttachDebug)
		{
			FeedbackProgress = FeedbackProgress.FeedbackProgressPreparing;
			_feedbackManager.BuildFeedback();
		}
		else
		{
			FeedbackProgress = FeedbackProgress.FeedbackProgressSending;
			_feedbackManager.SendFeedback();
		}
	}
	/// <summary>
	/// Whitespace-only name or email values pass this check; only null or empty values block it.
	/// </summary>
	public bool BuildFeedbackCanExecute()
	{
		return !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(EMail) && IsPolicyAccepted;
	}

	// ======================================================================
	private ICommand _clickSendFeedback;

	public ICommand SendFeedbackCommand
	{
		get
		{
			return _clickSendFeedback ?? (_clickSendFeedback = new CommandHandler(SendFeedbackAction, () => { return true; }));
		}
	}
	/// <summary>
	/// This sends the archive prepared by the build step. If there is no manager, only the page,
	/// flags and stage change.
	/// </summary>
	public void SendFeedbackAction()
	{
		Progress = 0;

		ShowProgress();
		ShowDownloadProgress = true;
		_updateTimer.Start();

		FeedbackProgress = FeedbackProgress.FeedbackProgressSending;
		_feedbackManager?.SendFeedback();
	}

	// ======================================================================
	private ICommand _clickFeedbackCancel;

	// The bound property
	public ICommand FeedbackCancelCommand
	{
		get
		{
			// Cancel stays enabled until it is used once and is enabled again by the next build.
			return _clickFeedbackCancel ?? (_clickFeedbackCancel = new CommandHandler(FeedbackCancelAction, () => { return _bCancelled == false; }));
		}
	}
	public void FeedbackCancelAction()
	{
		Cancel();
	}

	// ======================================================================
	private ICommand _clickFeedbackClose;
	public ICommand FeedbackCloseCommand
	{
		get
        {
			return _clickFeedbackClose ?? (_clickFeedbackClose = new CommandHandler(FeedbackCloseAction, () => { return true; }));
        }
	}
	/// <summary>
	/// This resets the description, dump flag and policy acceptance, but keeps the name, email and
	/// AttachDebug. Any manager is cancelled, finished and released.
	/// </summary>
	public void FeedbackCloseAction()
	{
			Description = string.Empty;
			AttachDump = false;
			IsPolicyAccepted = false;

		if (_feedbackManager != null)
        {
			_feedbackManager.Cancel();
			_feedbackManager.Finish();
            _feedbackManager = null;
		}

		ShowMainPage();
	}

	// ======================================================================
	private ICommand _clickFeedbackDownload;
	public ICommand FeedbackDownloadCommand
	{
		get
		{
			return _clickFeedbackDownload ?? (_clickFeedbackDownload = new CommandHandler(FeedbackDownloadAction, () => { return true; }));
		}
	}
	/// <summary>
	/// The Downloading stage makes the next event open the archive instead of navigating.
	/// </summary>
	public void FeedbackDownloadAction()
	{
		FeedbackProgress = FeedbackProgress.FeedbackProgressDownloading;
		Progress = 0;
		ShowDownloadProgress = true;
		_updateTimer.Start();
		_feedbackManager?.Download();
	}

	#endregion

	/// <summary>
	/// Failure is checked before the stage. Preparing moves to Review and shows the download page;
	/// Downloading moves to Review and opens the archive; Sending shows success and releases the
	/// manager. An event that arrives while the stage is Review or Failed changes nothing.
	/// </summary>
	private void OnFeedbackManagerEvent(object sender, EventArgs e)
    {
        // After a cancel, the form is reset and the manager is finished and released.
        if (_bCancelled)
        {
			ShowMainPage();

			Description = string.Empty;
			AttachDump = false;
			IsPolicyAccepted = false;

			if (_feedbackManager != null)
            {
				_feedbackManager.Finish();
				_feedbackManager = null;
			}

			CommonLoggers.AppLogger.Info("Feedback submission was canceled");
		}
		else
		{
			if(_feedbackManager == null)
            {
				return;
            }

			if(_feedbackManager.IsFailed)
			{ 
				_updateTimer.Stop();
				FeedbackProgress = FeedbackProgress.FeedbackProgressFailed;
				ShowError();
				Progress = 0;
				CommonLoggers.AppLogger.Error("Feedback failed. Error=" + _feedbackManager.ErrorMessage);
				// The failed manager is finished but kept, so a later close calls Cancel and
				// Finish on it again before releasing it.
				_feedbackManager.Finish();
			}
			else if(FeedbackProgress == FeedbackProgress.FeedbackProgressPreparing)
            {
				FeedbackProgress = FeedbackProgress.FeedbackProgressReview;
				ShowDownloadProgress = false;
				_updateTimer.Stop();
				ShowDownloadPage();
            }
            else if (FeedbackProgress == FeedbackProgress.FeedbackProgressDownloading)
            {
				FeedbackProgress = FeedbackProgress.FeedbackProgressReview;
				ShowDownloadProgress = false;
				_updateTimer.Stop();
				_feedbackManager.OpenFeedbackArchive();
			}
			else if (FeedbackProgress == FeedbackProgress.FeedbackProgressSending)
			{
				ShowDownloadProgress = false;
				_updateTimer.Stop();

				ShowSuccess();
				_feedbackManager.Finish();
				_feedbackManager = null;
			}
		}
    }

    #region Events

    /// <summary>
    /// This copies the manager's progress to the bound Progress and is skipped when there is no
    /// manager.
    /// </summary>
    private void ViewUpdateHandler(object? sender, EventArgs e)
    {
        if(_feedbackManager != null)
        {
            Progress = _feedbackManager.Progress;
        }
    }

    #endregion // Events
}
