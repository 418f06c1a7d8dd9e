/*
 * Ties typed text, ink strokes and recorded audio into one note by giving each character and
 * stroke a time on the audio timeline, so clicking a word or stroke seeks playback to when it was
 * written. The shared state is SessionBase.CurrentNote: Text is mirrored by the parallel
 * CharacterTimes and CharacterFlags lists, and strokes carry a time property. Recording goes
 * through the recorder and appends a new audio file that the Playlist then loads. Loads, saves,
 * trims and exports run on BackgroundWorkers or timers while SetBusy shows an overlay. The busy
 * flag also guards programmatic edits, so text_Changed and OnPlaybackSliderChanged ignore changes
 * the code makes itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using AudioNote.Properties;
using AudioNote.Proxy;
using AudioNote.UI;
using Microsoft.Win32;
using FileFolderOpenDialog;

namespace AudioNote
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml.
	/// </summary>
	public sealed partial class MainWindow : Window, IPlaybackListener, ISaveNotifier, IRecordingFailureListener, SymbolSelector.ISymbolSelectorListener
	{
		/// <summary>
		/// These commands are handled by OnClipboardCommand. OnPreviewExecutedCommand redirects the
		/// standard Cut, Copy and Paste to them, so character times and highlight flags travel with
		/// text copied inside TextPad.
		/// </summary>
		public static RoutedCommand NonShittyCut = new RoutedCommand();
		public static RoutedCommand NonShittyCopy = new RoutedCommand();
		public static RoutedCommand NonShittyPaste = new RoutedCommand();
		public static RoutedCommand NonShittyDelete = new RoutedCommand();
		public static RoutedCommand OpenFolder = new RoutedCommand();
		public static RoutedCommand SetTime = new RoutedCommand();
		public static RoutedCommand ExportPDFBackground = new RoutedCommand();
		public static RoutedCommand ExportAudio = new RoutedCommand();
		public static RoutedCommand Trim = new RoutedCommand();

		/// <summary>
		/// Total seconds of audio an unlicensed copy may hold. It is compared with Scale, the audio
		/// already stored, plus the seconds of the recording in progress.
		/// </summary>
		private static readonly double DemoSeconds = 300;

		/// <summary>
		/// Collects section timings for tracing. getCurrentTime swaps in a fresh instance on every
		/// call.
		/// </summary>
		private ElapsedTimer m_PerformanceData = new ElapsedTimer();
		private Playlist playlist;
		private RecorderBase recorder;
		private DispatcherTimer stopwatch;
		private DispatcherTimer timeClockTimer;
		private DispatcherTimer _timerSaveWorker;
		private DispatcherTimer autosaveTimer;
		/// <summary>
		/// TextPad line count at the last sync. TextboxModified compares it with the current
		/// LineCount to decide how far to shift strokes below an edit.
		/// </summary>
		private int lastNumberOfParagraphs;
		/// <summary>
		/// While true, text_Changed, OnPlaybackSliderChanged and OnMouseMove return early and
		/// OnPreviewKeyDown swallows keys.
		/// </summary>
		private bool isBusy;
		private bool restartOnClose;
		private bool closing;
		/// <summary>
		/// Page width used for the previous layout. SetNotepadContent rescales the zoom width by
		/// the new/old ratio when it changes. The start value of 768 is the width that also selects
		/// the narrow right padding.
		/// </summary>
		private double lastModWidth = 768;
		private ToggleButton currentTool;
		private bool sldPenWidthBeingDragged;
		private bool sldPenWidthHasChanged;
		/// <summary>
		/// Caret and selection saved by SaveSearchLocationInfo, carried across an edit by
		/// InsertText, and put back by RestoreSearchLocationInfo. searchStart and searchLength hold
		/// the selection; searchIndex holds the caret.
		/// </summary>
		private int searchIndex = -1;
		private int searchStart = -1;
		private int searchLength;
		/// <summary>
		/// Set on the first erasing event of a mouse press, so an erase gesture records a single
		/// undo snapshot. penPad_PreviewMouseUp clears it.
		/// </summary>
		private bool strokeChanged;
		/// <summary>
		/// Started when a timed word or stroke is pressed on TouchPad. If the press is held for one
		/// second, clickTimer_Tick seeks 30 seconds earlier.
		/// </summary>
		private DispatcherTimer clickTimer;
		/// <summary>
		/// Set by the SaveFinished callback and polled by saveWorker_Tick, which does the follow-up
		/// UI work.
		/// </summary>
		private bool saveWhenFinished;
		private string saveError;
		private string pathPrintPreviewTempXps;
		/// <summary>
		/// Playback position captured before a save disposes the playlist, so the reloaded playlist
		/// can seek back. Negative means no position to restore.
		/// </summary>
		private double positionBeforeSave = -1;
		private Button currentBullet;
		private DispatcherTimer bulletTimer;
		/// <summary>
		/// Snapshot of the text, flags and times from the last cut or copy in TextPad. A paste
		/// reuses it only if the clipboard text still equals clipboardText.
		/// </summary>
		private string clipboardText;
		private List<int> clipboardFlags;
		private List<double> clipboardTimes;
		/// <summary>
		/// While the user drags the playback slider, stopWatch_Tick leaves the slider's Value alone
		/// so the thumb does not jump back under the mouse.
		/// </summary>
		private bool sliderDragging;

		public static MainWindow Instance
		{
			// Works only while this window is the application's main window, because the cast
			// would fail otherwise.
			get { return (MainWindow)Application.Current.MainWindow; }
		}

		#region Main functions

		#region Startup
		public MainWindow()
		{
			InitializeComponent();
			// The window stays busy until MainWindow_Loaded has created the playlist, recorder and
			// timers. Change handlers fired by setup before then are ignored.
			SetBusy(true);

			m_PerformanceData.Start("Constructor");
			System.Collections.Specialized.StringCollection recentFiles = Settings.Default.Recent;
			m_PerformanceData.Start("Recent files");
			// AddRecentFile inserts at the top, so replaying the saved list from its last entry
			// restores the saved order. Writing it back stores the deduplicated list of at most
			// five entries.
			if (recentFiles != null)
				for (int i = recentFiles.Count - 1; i >= 0; i--)
					AddRecentFile(recentFiles[i]);
			m_PerformanceData.Start("Save settings");
			RecentFilesSave();
			m_PerformanceData.Stop();
			m_PerformanceData.StopAndTrace();

			// Menu check marks show the saved default paper for new notes, not the current note's
			// paper.
			BlankPaperItem.IsChecked = (NoteDocument.PaperStyle.Blank == Settings.Default.DefaultPaper);
			WhiteLinedPaperItem.IsChecked = (NoteDocument.PaperStyle.WhiteLined == Settings.Default.DefaultPaper);
			YellowLinedPaperItem.IsChecked = (NoteDocument.PaperStyle.YellowLined == Settings.Default.DefaultPaper);
			GraphPaperItem.IsChecked = (NoteDocument.PaperStyle.Graph == Settings.Default.DefaultPaper);

			SearchPanel.textPad = TextPad;

			// BulletShowing maps 0 to plain, 1 to dashed and any other value to dotted, the same
			// mapping OnBulletStyleClicked writes.
			currentBullet = (Settings.Default.BulletShowing == 0) ?
				BulletPlainButton : (Settings.Default.BulletShowing == 1) ?
				BulletDashedButton : BulletDottedButton;
			// Runs before Loaded, so IsLoaded is false and only the drop button's icon and the
			// setting are updated; no bullet is applied to the text.
			OnBulletStyleClicked(currentBullet, new RoutedEventArgs());

			// The pen colour starts from the picker button's brush. This relies on that brush
			// being a SolidColorBrush.
			InkPad.DefaultDrawingAttributes.Color = (ColorPickerButton.Background as SolidColorBrush).Color;

			TextPad.LineHeight = 22;
		}
		#endregion Startup

		internal bool IsBusy()
		{
			return isBusy;
		}

		/// <summary>
		/// The overlay is removed first if attached, then added again only when busy, so repeated
		/// SetBusy(true) calls never add it twice. Calls are not counted. Code that may run while
		/// already busy saves IsBusy() and restores it, as SetNotepadContent and UpdateControls do.
		/// </summary>
		internal void SetBusy(bool busy)
		{
			isBusy = busy;

			if (BusyOverlay.Parent != null)
			{
				RootGrid.Children.Remove(BusyOverlay);
				RootGrid.InvalidateVisual();
			}

			if (isBusy)
			{
				RootGrid.Children.Add(BusyOverlay);
				RootGrid.InvalidateVisual();
			}
		}

		#region Activate/Closing

		private void MainWindow_Loaded(object eventSender, RoutedEventArgs eventArgs)
		{
			// A license older than seven days is refreshed off the UI thread. The completion
			// handler runs back on the UI thread and reports an error if the refresh left the copy
			// unlicensed.
			if (LicenseManager.IsLicensed() && LicenseManager.GetLicenseAgeDays() > 7)
			{
				BackgroundWorker licenseWorker = new BackgroundWorker();
				licenseWorker.DoWork += (sender, e) => LicenseManager.RefreshLicense();
				licenseWorker.RunWorkerCompleted += (sender, e) =>
				{
					if (!LicenseManager.IsLicensed())
						BetterMessageBox.ShowMessageBox(this, LicenseManager.GetEditionText(), StringTable.mq(1060274816),
							MessageBoxButton.OK, MessageBoxImage.Error);

					licenseWorker.Dispose();
				};
				licenseWorker.RunWorkerAsync();
			}

			try
			{
				// If session setup fails, the error is fatal: ShowErrorMessage shuts the
				// application down with exit code 1, and return skips the rest of startup.
				SessionBase.Configure(this);
			}
			catch (Exception)
			{
				ShowErrorMessage(1, true);
				return;
			}

			// A WinForms Panel is hosted briefly so its Parent, the control the host supplies, can
			// be handed to Playlist. The panel is then detached.
			NativeHost.Child = new System.Windows.Forms.Panel();
			playlist = new Playlist(NativeHost.Child.Parent);
			NativeHost.Child = null;
			playlist.SetListener(this);

			recorder = new AudioRecorder();
			recorder.AttachListener(this);

			// initialize timer
			stopwatch = new DispatcherTimer();
			// Ticks every 0.1 s during playback to move the slider, update the time text and
			// update TouchPad matches. OnResumeClicked starts it; pause, stop and playback errors
			// stop it.
			stopwatch.Tick += stopWatch_Tick;
			stopwatch.Interval = TimeSpan.FromSeconds(0.1);

			// showing clock
			timeClockTimer = new DispatcherTimer();
			// Recording meter: each tick shows the higher of the current gain and 90% of the last
			// shown value, so peaks fade out gradually. Displayed time is stored audio plus this
			// recording. For example, Scale 290 plus 12.4 elapsed gives 302.4, shown as "（5:02）";
			// an unlicensed copy at 300 or more stops recording.
			timeClockTimer.Tick += delegate
				{
					RecordingProgress.Value = Math.Max(recorder.Gain, RecordingProgress.Value * 0.9);

					double allValue = SessionBase.CurrentNote.Scale + recorder.elapsedSeconds;
					RecordingTimeText.Text = string.Format("（{0}:{1}）",
						((int)(allValue / 60)).ToString(), ((int)(allValue % 60)).ToString("00"));

					// DEMO
					if (!LicenseManager.IsLicensed() && allValue >= DemoSeconds)
					{
						StopRecording(null, null);
						DemoStopWindow demoWindow = new DemoStopWindow();
						demoWindow.Owner = this;
						demoWindow.ShowDialog();
					}
				};
			timeClockTimer.Interval = TimeSpan.FromSeconds(0.1);

			SetBusy(false);

			// On first run the EULA dialog opens; OnEulaClicked shuts the application down if it
			// is not accepted.
			if (!Settings.Default.EULAAccepted)
			{
				BetterMessageBox.PlayImageSound(MessageBoxImage.Warning);
				OnEulaClicked(null, null);
			}
			string filePath = null;
			// The first command-line argument names a file to open. When the application is
			// network-deployed, the first activation data entry replaces it.
			if (Environment.GetCommandLineArgs().Length > 1)
				filePath = Environment.GetCommandLineArgs()[1];

			if (ApplicationDeployment.IsNetworkDeployed &&
				AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData != null &&
				AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData.Length > 0)
				filePath = AppDomain.CurrentDomain.SetupInformation.ActivationArguments.ActivationData[0];

			// The saved proxy credentials are applied only when saving them is enabled and a user
			// name exists.
			if (Settings.Default.SaveProxySettings && Settings.Default.ProxyUser.Length > 0)
				ProxySettings.ApplyProxy(Settings.Default.ProxyUser, Settings.Default.ProxyPass);

			// Returns the work folders left behind by an earlier run. When no file was requested,
			// the first one is reopened through LoadNotepad; otherwise a new empty note is
			// started.
			List<string> restoredFiles = SessionBase.RemoveStaleDirectories();

			// command-line argument
			if (filePath != null)
				LoadFile(filePath);
			else if (restoredFiles.Count == 0)
				ClearNotepad();
			else
				LoadNotepad(restoredFiles[0]);

			// Release notes appear once per version; storing the version afterwards suppresses
			// them until the version changes.
			if (Settings.Default.LastRunVersion != App.GetVersionString())
			{
				BetterMessageBox.PlayImageSound(MessageBoxImage.Information);

				ReleaseNotes releaseNotesWindow = new ReleaseNotes();
				releaseNotesWindow.Owner = this;
				releaseNotesWindow.ShowDialog();

				Settings.Default.LastRunVersion = App.GetVersionString();
			}

			// Auto-save recovery.
			autosaveTimer = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Normal,
				delegate
				{
					// Every 30 seconds on the UI dispatcher: if there are pending changes with
					// newer data, meta info is written for recovery. Failures are reported through
					// App.ReportError rather than shown to the user.
					if (SessionBase.HasPendingChanges() && SessionBase.HasNewerData())
					{
						try
						{
							ElapsedTimer log = new ElapsedTimer();
							log.Start(StringTable.mq(1060274895));

							// While the ink tool is active, strokes exist only in InkPad. They are
							// grouped into CurrentNote.Strokes before saving, the same step every
							// save, close and load path performs.
							if (currentTool == InkToggle)
								SessionBase.CurrentNote.Strokes = InkGroup.GroupStrokes(InkPad.Strokes);

							log.Start(StringTable.mq(1060274748));
							SessionBase.SaveMetaInfo();
							log.Stop();
							log.StopAndTrace();
						}
						catch (Exception eAutosave)
						{
							App.ReportError(eAutosave);
						}
					}
				},
				Dispatcher.CurrentDispatcher);
		}

		/// <summary>
		/// Keyboard input is discarded while the busy overlay is up, so keys cannot edit content
		/// during loads and saves.
		/// </summary>
		protected void OnPreviewKeyDown(object eventSender, KeyEventArgs eventArgs)
		{
			if (IsBusy())
				eventArgs.Handled = true;
		}

		protected override void OnClosing(CancelEventArgs eventArgs)
		{
			// Recording is stopped, ink captured and playback paused before asking about unsaved
			// changes, so a save includes the last audio file and strokes. Both Yes and No
			// continue closing. Cancel clears the closing flag again and aborts the close.
			if (recorder.IsRecording())
				StopRecording(null, null);

			if (InkToggle.IsChecked == true)
				SessionBase.CurrentNote.Strokes = InkGroup.GroupStrokes(InkPad.Strokes);

			if (playlist.IsPlaying())
				OnPauseClicked(null, null);

			// SaveFunction passes this flag to SaveNote or SaveNoteAs when "Yes" triggers a save
			// during closing.
			closing = true;

			if (SessionBase.HasPendingChanges())
			{
				MessageBoxResult r = UnsavedEdits_ShowQuestion();
				switch (r)
				{
					case MessageBoxResult.Yes: break;
					case MessageBoxResult.No: break;
					case MessageBoxResult.Cancel:
						closing = false;
						eventArgs.Cancel = true;
						return;
				}
			}

			// After the playlist is released, the temporary work directory is removed and settings
			// are persisted.
			playlist.Dispose();
			SessionBase.ClearWorkDirectory();
			Settings.Default.Save();
			base.OnClosing(eventArgs);

			// restartOnClose is set only by OnCheckUpdatesClicked after an update is installed and
			// a restart is accepted.
			if (restartOnClose)
				System.Windows.Forms.Application.Restart();
		}

		/// <summary>
		/// Only the first dropped file is examined. The copy cursor is shown for .anpf, .anp and
		/// .pdf; anything else shows no drop.
		/// </summary>
		protected void OnPreviewDragOver(object eventSender, DragEventArgs eventArgs)
		{
			eventArgs.Effects = DragDropEffects.None;

			if (eventArgs.Data.GetDataPresent(DataFormats.FileDrop) &&
				eventArgs.Data.GetData(DataFormats.FileDrop) != null)
			{
				string fileName = ((String[])eventArgs.Data.GetData(DataFormats.FileDrop))[0];

				if (fileName.EndsWith(".anpf", StringComparison.CurrentCultureIgnoreCase) ||
					fileName.EndsWith(".anp", StringComparison.CurrentCultureIgnoreCase) ||
					fileName.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
				{
					eventArgs.Effects = DragDropEffects.Copy;
				}
			}

			eventArgs.Handled = true;
		}

		protected void OnPreviewDrop(object eventSender, DragEventArgs eventArgs)
		{
			eventArgs.Effects = DragDropEffects.None;

			if (eventArgs.Data.GetDataPresent(DataFormats.FileDrop))
			{
				// Note files go through the same stop, capture, pause and save-question sequence
				// as opening from the menu. A PDF is loaded as page background without asking.
				string filePath = ((String[])eventArgs.Data.GetData(DataFormats.FileDrop))[0];

				if (filePath.EndsWith(".anpf", StringComparison.CurrentCultureIgnoreCase) ||
					filePath.EndsWith(".anp", StringComparison.CurrentCultureIgnoreCase))
				{
					if (recorder.IsRecording())
						StopRecording(null, null);
					if (InkToggle.IsChecked == true)
						SessionBase.CurrentNote.Strokes = InkGroup.GroupStrokes(InkPad.Strokes);
					if (playlist.IsPlaying())
						OnPauseClicked(null, null);

					if (!SessionBase.HasPendingChanges() || UnsavedEdits_ShowQuestion() != MessageBoxResult.Cancel)
						LoadFile(filePath);
				}
				else if (filePath.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase))
				{
					LoadPDF(filePath);
				}
			}

			eventArgs.Handled = true;
		}

		#endregion Activate/Closing

		#region Buttons
		/// <summary>
		/// The paper toggles behave as a radio group. The PDF toggle with no PDF loaded opens the
		/// file dialog instead; that dialog calls back here with PdfToggle on success or
		/// BlankToggle on cancel. PDF mode is stored as Blank paper plus a non-null Caption holding
		/// the PDF file name.
		/// </summary>
		private void OnPaperToggleClicked(object eventSender, EventArgs eventArgs)
		{
			ToggleButton[] t = { BlankToggle, WhiteLinedToggle, YellowLinedToggle, GraphToggle, PdfToggle };
			foreach (ToggleButton b in t)
				b.IsChecked = (b == eventSender);

			if (eventSender == BlankToggle)
				SessionBase.CurrentNote.Paper = NoteDocument.PaperStyle.Blank;
			if (eventSender == WhiteLinedToggle)
				SessionBase.CurrentNote.Paper = NoteDocument.PaperStyle.WhiteLined;
			if (eventSender == YellowLinedToggle)
				SessionBase.CurrentNote.Paper = NoteDocument.PaperStyle.YellowLined;
			if (eventSender == GraphToggle)
				SessionBase.CurrentNote.Paper = NoteDocument.PaperStyle.Graph;

			if (eventSender == PdfToggle)
			{
				if (SessionBase.PdfPath == null)
				{
					OnOpenPdfClicked(null, null);
					return;
				}

				SessionBase.CurrentNote.Paper = NoteDocument.PaperStyle.Blank;
				SessionBase.CurrentNote.Caption = Path.GetFileName(SessionBase.PdfPath);
			}
			else
				SessionBase.CurrentNote.Caption = null;

			// The note is stamped as modified only for clicks made while not busy, on a note that
			// has a path or pending changes. The toggles SetNotepadContent replays while busy
			// never stamp it.
			if (!IsBusy() && (SessionBase.NotePath != null || SessionBase.HasPendingChanges()))
				SessionBase.CurrentNote.ModifiedTime = DateTime.Now;

			PdfViewer.Visibility = (eventSender == PdfToggle) ? Visibility.Visible : Visibility.Hidden;
			NotePadContainer.InvalidateVisual();
		}

		/// <summary>
		/// Pushes CurrentNote into every control. It runs busy so assigning TextPad.Text and the
		/// slider does not trigger user-edit handling, and restores the caller's busy state at the
		/// end.
		/// </summary>
		private void SetNotepadContent()
		{
			bool writingMode = IsBusy();
			SetBusy(true);
			NotePadContainer.Width = SessionBase.CurrentNote.PageWidth;

			Thickness newMargin = TextPad.Padding;
			// The right padding is 8 for a 768-wide page and 10 for any other width.
			newMargin.Right = (SessionBase.CurrentNote.PageWidth == 768) ? 8 : 10;
			TextPad.Padding = newMargin;

			if (lastModWidth != SessionBase.CurrentNote.PageWidth)
			{
				// On a page-width change, the zoom width is scaled by the width ratio, then kept
				// at no less than 600 and no more than the viewport. For example, MinWidth 900
				// going from 768 to 1024 gives 1200, which a 1100-wide viewport caps at 1100.
				ZoomViewbox.MinWidth = Math.Min(Math.Max(ZoomViewbox.MinWidth * SessionBase.CurrentNote.PageWidth / lastModWidth, 600), NotePadScroller.ViewportWidth);
				ZoomViewbox.MaxWidth = ZoomViewbox.MinWidth;
				RefreshScroller();
				NotePadScroller.InvalidateVisual();
			}

			lastModWidth = SessionBase.CurrentNote.PageWidth;

			// Selection mode is switched off while the text is replaced and restored afterwards.
			bool modOverlay = TouchPad.GetSelectionMode();
			TouchPad.SetSelectionMode(false);

			// Highlights are cleared before the new text is set and reapplied from CharacterFlags
			// after it, so old flags are never drawn over new text.
			TextPad.SetHighlights(null);
			TextPad.Text = SessionBase.CurrentNote.Text;
			TitleBox.Text = SessionBase.CurrentNote.Title;
			InkPad.Strokes = InkGroup.MergeStrokes(SessionBase.CurrentNote.Strokes);
			// InkPad is kept at least as tall as the lowest stroke plus two headers, so all ink
			// stays reachable; with no strokes the base is 0.
			InkPad.MinHeight = (InkPad.Strokes.Count <= 0 ? 0 : InkPad.Strokes.GetBounds().Bottom) + 2 * Settings.Default.Header;

			BlankToggle.IsChecked =
				SessionBase.CurrentNote.Paper == NoteDocument.PaperStyle.Blank &&
				SessionBase.CurrentNote.Caption == null;

			WhiteLinedToggle.IsChecked =
				SessionBase.CurrentNote.Paper == NoteDocument.PaperStyle.WhiteLined;

			YellowLinedToggle.IsChecked =
				SessionBase.CurrentNote.Paper == NoteDocument.PaperStyle.YellowLined;

			GraphToggle.IsChecked =
				SessionBase.CurrentNote.Paper == NoteDocument.PaperStyle.Graph;

			PdfToggle.IsChecked =
				SessionBase.CurrentNote.Paper == NoteDocument.PaperStyle.Blank &&
				SessionBase.CurrentNote.Caption != null;

			// OnPaperToggleClicked is replayed for the checked toggle so Paper, Caption and
			// PdfViewer visibility follow the note. Because this runs busy, ModifiedTime is not
			// touched.
			ToggleButton[] all = { BlankToggle, WhiteLinedToggle, YellowLinedToggle, GraphToggle, PdfToggle };
			foreach (ToggleButton b in all)
				if (b.IsChecked == true) OnPaperToggleClicked(b, null);

			lastNumberOfParagraphs = TextPad.LineCount;
			TextPad.SetHighlights(SessionBase.CurrentNote.CharacterFlags);

			UpdateOverlayBoundaries(); // update line offsets

			NotePadContainer.InvalidateVisual();
			// Scrolls to the top and detaches the scroller content; ScrollViewer_LayoutUpdated
			// reattaches ZoomViewbox on the next layout pass.
			NotePadScroller.ScrollToVerticalOffset(0.0);
			NotePadScroller.Content = null;

			UpdateTitle();

			// Passes a time below every stored stamp (untimed characters hold -1).
			TouchPad.UpdateMatchesAt(-1000);
			TouchPad.SetSelectionMode(modOverlay);

			UpdateControls(playlist.IsPlaying(), recorder.IsRecording());

			SetBusy(writingMode);
		}

		/// <summary>
		/// Besides setting the caption, a saved note's path is moved to the top of the recent-files
		/// menu and persisted.
		/// </summary>
		private void UpdateTitle()
		{
			if (SessionBase.NotePath != null)
			{
				AddRecentFile(SessionBase.NotePath);
				RecentFilesSave();
				Title = StringTable.mq(1060274808) + SessionBase.NotePath;
			}
			else
				Title = StringTable.mq(1060274797);
		}

		private void UpdateControls(bool playing, bool recording)
		{
			// A negative total means the playlist cannot report one yet, so the note's stored
			// Scale is used instead.
			double duration = playlist.GetTotalTime();
			if (duration < 0)
				duration = SessionBase.CurrentNote.Scale;

			bool hasAudio = duration > 0 || (duration == -1 && SessionBase.CurrentNote.Tags.Count > 0);

			ResumeButton.Visibility = playing ? Visibility.Collapsed : Visibility.Visible;
			PauseButton.Visibility = playing ? Visibility.Visible : Visibility.Collapsed;

			Button[] playbackButtons = { ResumeButton, PauseButton, RewindButton, ForwardButton };
			foreach (Button b in playbackButtons)
			{
				// Playback buttons are disabled while recording and otherwise follow whether there
				// is audio.
				b.IsEnabled = recording ? false : hasAudio;
				b.Background = (b.IsEnabled) ? Brushes.DodgerBlue : Brushes.Transparent;
			}

			PlaybackSlider.IsEnabled = hasAudio;
			CurrentTimeText.IsEnabled = hasAudio;
			TotalTimeText.IsEnabled = hasAudio;

			PlaybackSliderPanel.Visibility = (!recording && hasAudio) ? Visibility.Visible : Visibility.Collapsed;
			RecordingPanel.Visibility = (recording) ? Visibility.Visible : Visibility.Collapsed;
			EmptyLabel.Visibility = (!hasAudio && !recording) ? Visibility.Visible : Visibility.Collapsed;

			PlaybackSlider.Opacity = (hasAudio) ? 1 : 0;
			PlaybackSlider.Visibility = (recording) ? Visibility.Collapsed : Visibility.Visible;
			CurrentTimeText.Foreground = (hasAudio && !recording) ? Brushes.White : Brushes.Transparent;
			TotalTimeText.Foreground = (hasAudio && !recording) ? Brushes.White : Brushes.Transparent;

			RecordingProgress.Visibility = (recording) ? Visibility.Visible : Visibility.Collapsed;
			PlayButton.Visibility = (recording) ? Visibility.Collapsed : Visibility.Visible;
			StopButton.Visibility = (recording) ? Visibility.Visible : Visibility.Collapsed;
			PlayButton.IsEnabled = !playing;
			StopButton.IsEnabled = recording;

			PlayButton.Background = (PlayButton.IsEnabled) ? Brushes.IndianRed : Brushes.Transparent;

			TouchToggle.IsEnabled = !recording;

			// TouchToggle is disabled during recording, so a recording that starts in touch mode
			// drops back to the text tool.
			if (recording && currentTool == TouchToggle)
				SetEditingTool(TextToggle, null);

			double position = playlist.GetTime();
			bool wasBusy = IsBusy();
			// Slider writes happen while busy, so OnPlaybackSliderChanged does not treat them as a
			// user seek.
			SetBusy(true);
			PlaybackSlider.Maximum = duration;
			PlaybackSlider.Value = position;

			// Picks the first step that yields at most 20 ticks, stopping at 1800 s. For example,
			// 900 s of audio: 900/10 = 90 and 900/30 = 30 are too many, 900/60 = 15 fits, so ticks
			// fall every 60 s.
			int[] tickSteps = { 10, 30, 60, 300, 600, 1800 };
			int step = 0;
			if (duration > 0)
				for (; duration / tickSteps[step] > 20 && step < tickSteps.Length - 1; step++) ;
			PlaybackSlider.TickFrequency = tickSteps[step];
			SetBusy(wasBusy);

			// Minutes are truncated and seconds zero-padded; for example, 125.7 s shows as "2:05".
			TotalTimeText.Text = string.Format("{0}:{1}",
				((int)(duration / 60)).ToString(), ((int)(duration % 60)).ToString("00"));
			CurrentTimeText.Text = string.Format("{0}:{1}",
				((int)(position / 60)).ToString(), ((int)(position % 60)).ToString("00"));
		}

		/// <summary>
		/// This button starts recording, not playback. An unlicensed copy at the 300 s limit gets
		/// the stop window and returns; below the limit it shows the demo notice unless hidden.
		/// Meta info is saved before a new audio file is created for the recorder.
		/// </summary>
		protected void OnPlayClicked(object eventSender, RoutedEventArgs eventArgs)
		{
			if (!LicenseManager.IsLicensed())
			{
				if (SessionBase.CurrentNote.Scale >= DemoSeconds)
				{
					DemoStopWindow demoWindow = new DemoStopWindow();
					demoWindow.Owner = this;
					demoWindow.ShowDialog();
					return;
				}

				if (!Settings.Default.HideDemoMessage)
				{
					DemoMessage dlg = new DemoMessage();
					dlg.Owner = this;
					dlg.ShowDialog();
				}
			}

			SessionBase.SaveMetaInfo();

			RecordingProgress.Value = 0;

			try
			{
				recorder.StartRecording(SessionBase.CreateNewNoteFile());
			}
			catch (Exception eRecord)
			{
				// The error message is chosen by the exception text's prefix. For a lost device
				// the recorder is not stopped; the other two cases stop it before reporting.
				if (eRecord.Message.StartsWith("The audio recording device"))
					ShowErrorMessage(34);
				else if (eRecord.Message.StartsWith("Cannot start the recording session"))
				{
					recorder.StopRecording();
					ShowErrorMessage(35);
				}
				else
				{
					recorder.StopRecording();
					ShowErrorMessage(33);
				}

				return;
			}

			UpdateControls(false, true);
			timeClockTimer.Start();

			// set the time
			SessionBase.CurrentNote.ModifiedTime = DateTime.Now;
		}

		protected void StopRecording(object eventSender, RoutedEventArgs eventArgs)
		{
			// Finishes a recording: the elapsed seconds are added to Scale, and the newest audio
			// file is appended to the playlist. The window then switches to the touch tool, saves
			// meta info, and reloads all content on a worker once the playlist is ready, keeping
			// the scroll offset.
			recorder.StopRecording();

			timeClockTimer.Stop();
			// Scale is the running total of recorded seconds; later recordings and time stamps
			// continue from it.
			SessionBase.CurrentNote.Scale += recorder.elapsedSeconds;

			playlist.AddTrack(SessionBase.AudioFiles[SessionBase.AudioFiles.Count - 1]);
			UpdateControls(false, false);
			SetEditingTool(TouchToggle, null);

			SessionBase.SaveMetaInfo();
			SetBusy(true);

			BackgroundWorker worker = new BackgroundWorker();
			worker.DoWork += WaitForPlaylist;
			worker.RunWorkerCompleted += (sender, e) =>
			{
				if (e.Error != null)
					ShowErrorMessage(17);
				else
				{
					double offsetBeforeReload = NotePadScroller.VerticalOffset;
					SetNotepadContent();
					NotePadScroller.ScrollToVerticalOffset(offsetBeforeReload);
				}

				SetBusy(false);
				worker.Dispose();
			};
			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Polls every 100 ms on the worker thread until the playlist reports ready or an error.
		/// There is no timeout.
		/// </summary>
		private void WaitForPlaylist(object sender, DoWorkEventArgs e)
		{
			while (!playlist.IsReady() && !playlist.HasError())
				Thread.Sleep(100);
		}

		protected void OnPauseClicked(object eventSender, RoutedEventArgs eventArgs)
		{
			playlist.Pause();
			stopwatch.Stop();
			UpdateControls(false, false);
			// Auto-scroll follows playback only while playing; pausing turns it off.
			TouchPad.AutoScrollEnabled = false;
		}

		protected void OnResumeClicked(object eventSender, RoutedEventArgs eventArgs)
		{
			playlist.Play();
			stopwatch.Start();
			UpdateControls(true, false);
			TouchPad.AutoScrollEnabled = true;

			// OnSearchToggled flips visibility, so it is called only when the panel is visible in
			// order to hide it.
			if (SearchPanel.Visibility == Visibility.Visible)
				OnSearchToggled(null, null);
		}

		protected void OnForwardClicked(object eventSender, RoutedEventArgs eventArgs)
		{
			// Seeks 10 s forward and calls stopWatch_Tick directly so the slider and highlights
			// update without waiting for the next tick. Rewind does the same 10 s back.
			playlist.Seek(playlist.GetTime() + 10, false);
			stopWatch_Tick(null, null);
		}

		protected void OnRewindClicked(object eventSender, RoutedEventArgs eventArgs)
		{
			playlist.Seek(playlist.GetTime() - 10, false);
			stopWatch_Tick(null, null);
		}

		public void PlaybackStopped(bool completed)
		{
			stopwatch.Stop();

			// Playlist callbacks may arrive off the UI thread, so the control update is marshalled
			// through Dispatcher.Invoke. PlaybackError does the same.
			Dispatcher.Invoke(new Action(() =>
			{
				UpdateControls(false, false);
			}));
		}
		public void PlaybackError(object error)
		{
			stopwatch.Stop();

			Dispatcher.Invoke(new Action(() =>
			{
				UpdateControls(false, false);
			}));
		}

		private void stopWatch_Tick(object eventSender, EventArgs eventArgs)
		{
			m_PerformanceData.Start(StringTable.mq(1060274589));
			// When the slider is the sender, its own value is the target time, because the
			// playlist may not report the new position yet. Otherwise the playlist time is used.
			double timeToRestore = (eventSender == PlaybackSlider) ?
				PlaybackSlider.Value : playlist.GetTime();

			m_PerformanceData.Start(StringTable.mq(1060274571));
			SetBusy(true);
			if (!sliderDragging)
				PlaybackSlider.Value = timeToRestore;
			SetBusy(false);

			m_PerformanceData.Start(StringTable.mq(1060274678));
			// TouchPad matches are updated only in touch mode, where TouchPad shows which words
			// belong to the playing time.
			if (currentTool == TouchToggle)
				TouchPad.UpdateMatchesAt(timeToRestore);

			m_PerformanceData.Start(StringTable.mq(1060274659));
			CurrentTimeText.Text = string.Format("{0}:{1}",
				((int)(timeToRestore / 60)).ToString(), ((int)(timeToRestore % 60)).ToString("00"));
			m_PerformanceData.Stop();
		}
		#endregion Buttons

		protected void OnPlaybackSliderChanged(object eventSender, EventArgs eventArgs)
		{
			// Only user moves seek, because programmatic slider writes happen while busy. IsLoaded
			// guards against events raised during XAML setup.
			if (IsLoaded && !IsBusy())
			{
				ElapsedTimer performanceLogger = new ElapsedTimer();
				performanceLogger.Start("Slider movement");
				playlist.Seek(PlaybackSlider.Value, true);
				performanceLogger.Start(StringTable.mq(1060274631));
				stopWatch_Tick(PlaybackSlider, null);
				performanceLogger.Stop();
			}
		}

		public void RecordingFailed(EventArgs e)
		{
			// A recorder failure is finalised like a normal stop, so the audio so far is kept,
			// then error 33 is shown.
			StopRecording(null, null);
			ShowErrorMessage(33);
		}

		/// <summary>
		/// Returns the timeline position used to stamp new text and strokes. While recording it is
		/// the stored audio length plus the recording's elapsed seconds; for example, 120 + 15 =
		/// 135. Otherwise it is the playback position.
		/// </summary>
		private double getCurrentTime()
		{
			m_PerformanceData = new ElapsedTimer();
			m_PerformanceData.Start(StringTable.mq(1060274482));

			if (recorder.IsRecording())
			{
				double duration = playlist.GetTotalTime();
				if (duration == -1)
					duration = SessionBase.CurrentNote.Scale;
				return recorder.elapsedSeconds + duration;
			}

			return playlist.GetTime();
		}

		protected void SetEditingTool(object eventSender, EventArgs eventArgs)
		{
			// Leaving the ink tool copies InkPad's strokes into the note. Any tool other than ink
			// resets the ink mode to plain drawing.
			if (currentTool == InkToggle && eventSender != InkToggle)
				SessionBase.CurrentNote.Strokes = InkGroup.GroupStrokes(InkPad.Strokes);

			if (eventSender != InkToggle)
				UpdateInkMode(null, null);

			ToggleButton[] t = { TouchToggle, TextToggle, InkToggle, HandToggle };
			foreach (ToggleButton b in t)
				b.IsChecked = (b == eventSender);

			currentTool = (ToggleButton)eventSender;

			// The three overlay layers are removed and re-added in a tool-specific order. The last
			// one added is topmost and receives the mouse: InkPad for ink, InkOverlayGrid for
			// text, and TouchPad for touch and hand.
			NotePadContainer.Children.Remove(InkPad);
			NotePadContainer.Children.Remove(InkOverlayGrid);
			NotePadContainer.Children.Remove(TouchPad);

			TextPad.Focusable = (eventSender == TextToggle);

			if (eventSender == InkToggle)
			{
				NotePadContainer.Children.Add(InkOverlayGrid);
				NotePadContainer.Children.Add(InkPad);
				InkPad.Focus();
			}
			if (eventSender == TextToggle)
			{
				NotePadContainer.Children.Add(InkPad);
				NotePadContainer.Children.Add(TouchPad);
				NotePadContainer.Children.Add(InkOverlayGrid);
			}
			if (eventSender == TouchToggle || eventSender == HandToggle)
			{
				NotePadContainer.Children.Add(InkOverlayGrid);
				NotePadContainer.Children.Add(InkPad);
				NotePadContainer.Children.Add(TouchPad);
				TouchPad.Focus();
				TouchPad.UpdateMatchesAt(getCurrentTime());
			}

			// The ink editing mode is saved and reassigned around Select, so clearing the stroke
			// selection leaves the current ink mode unchanged.
			InkCanvasEditingMode editingMode = InkPad.ActiveEditingMode;
			InkPad.Select(new StrokeCollection());
			InkPad.EditingMode = editingMode;

			EraseToggle.IsEnabled = (currentTool == InkToggle);
			SelectStrokeToggle.IsEnabled = (currentTool == InkToggle);
			ColorPickerButton.IsEnabled = (currentTool == InkToggle);
			PenWidthSlider.IsEnabled = (currentTool == InkToggle);
			SearchButton.IsEnabled = (currentTool == TextToggle);
			BulletDropButton.IsEnabled = (currentTool == TextToggle);

			// Collapses any text selection to the caret, so a later Set Time applies only to a new
			// selection.
			TextPad.Select(TextPad.CaretIndex, 0);

			// Only the touch tool turns on TouchPad selection mode. The hand tool uses TouchPad
			// without it and toggles highlight flags in OnMouseDown.
			if (eventSender == TouchToggle)
			{
				TouchPad.SetSelectionMode(true);
				TouchPad.UpdateMatchesAt(playlist.GetTime());
			}
			else
				TouchPad.SetSelectionMode(false);

			NotePadContainer.InvalidateVisual();
		}

		/// <summary>
		/// Erase and select are mutually exclusive: only the toggle that raised the event can stay
		/// checked. A null sender clears both, leaving plain ink.
		/// </summary>
		protected void UpdateInkMode(object eventSender, EventArgs eventArgs)
		{
			EraseToggle.IsChecked = (eventSender == EraseToggle) && EraseToggle.IsChecked == true;
			SelectStrokeToggle.IsChecked = (eventSender == SelectStrokeToggle) && SelectStrokeToggle.IsChecked == true;

			InkPad.EditingMode = InkCanvasEditingMode.Ink;
			if (EraseToggle.IsChecked == true)
				InkPad.EditingMode = InkCanvasEditingMode.EraseByPoint;
			if (SelectStrokeToggle.IsChecked == true)
				InkPad.EditingMode = InkCanvasEditingMode.Select;
		}

		#region Strokes

		protected void CanExecuteSetTime(object sender, CanExecuteRoutedEventArgs e)
		{
			// Set Time needs loaded audio, no recording in progress, and a non-empty selection in
			// the active tool, either ink or text.
			e.CanExecute = !IsBusy() && playlist != null && playlist.GetTotalTime() > 0 &&
				recorder != null && !recorder.IsRecording() &&
				((currentTool == InkToggle && InkPad.GetSelectedStrokes().Count > 0) ||
				(currentTool == TextToggle && TextPad.SelectedText.Length > 0));
		}

		protected void ExecuteSetTime(object sender, ExecutedRoutedEventArgs e)
		{
			// One undo snapshot covers the whole restamp.
			UndoManager.Record();

			if (currentTool == TextToggle)
				TextPad.Focus();
			if (currentTool == InkToggle)
				InkPad.Focus();

			if (!Settings.Default.HideSetTimeMessage)
			{
				SetTimeConfirmWindow confirmWindow = new SetTimeConfirmWindow();
				confirmWindow.Owner = this;
				if (confirmWindow.ShowDialog() == false)
					return;
			}

			// Both loops run whatever the tool. SetEditingTool clears the stroke selection and
			// collapses the text selection on each switch, so normally only the active tool's
			// selection is restamped.
			double selectionStart = getCurrentTime();
			foreach (Stroke s in InkPad.GetSelectedStrokes())
				s.AddPropertyData(InkGroup.TimeGuid, selectionStart);

			int selectionLength = TextPad.SelectionLength;
			for (int i = TextPad.SelectionStart; i < selectionLength + TextPad.SelectionStart; i++)
				SessionBase.CurrentNote.CharacterTimes[i] = selectionStart;

			SessionBase.CurrentNote.ModifiedTime = DateTime.Now;
			// Refreshes the time codes column so restamped lines show their new times.
			UpdateOverlayBoundaries(); // refresh time codes
		}

		protected void OnColorButtonClicked(object eventSender, RoutedEventArgs eventArgs)
		{
			// The picker button only opens the colour popup. The swatches set the pen colour and
			// recolour any selected strokes.
			if (eventSender == ColorPickerButton)
			{
				ColorPopup.IsOpen = true;
				eventArgs.Handled = true;
				return;
			}

			ColorPickerButton.Background = ((Button)eventSender).Background;

			// Any swatch not listed below yields black.
			Color color = Colors.Black;

			if (eventSender == RedColorButton)
				color = Colors.Red;
			if (eventSender == DarkBlueColorButton)
				color = Colors.DarkBlue;
			if (eventSender == GreenColorButton)
				color = Colors.Green;
			if (eventSender == PurpleColorButton)
				color = Colors.Purple;
			if (eventSender == YellowColorButton)
				color = Colors.Yellow;

			InkPad.DefaultDrawingAttributes.Color = color;
			StrokeCollection selectedStrokes = InkPad.GetSelectedStrokes();
			// One undo snapshot covers recolouring all selected strokes. Nothing is recorded or
			// stamped when no stroke is selected.
			if (selectedStrokes.Count > 0)
				UndoManager.Record();
			foreach (Stroke s in selectedStrokes)
				s.DrawingAttributes.Color = color;
			if (selectedStrokes.Count > 0)
				SessionBase.CurrentNote.ModifiedTime = DateTime.Now;

			ColorPopup.IsOpen = false;

			eventArgs.Handled = true;
		}

		#endregion Strokes

		#region Slider

		protected void OnWidthSliderMouseDown(object eventSender, MouseButtonEventArgs eventArgs)
		{
			// Drag state lets OnWidthSliderChanged record a single undo snapshot per slider drag.
			sldPenWidthBeingDragged = true;
		}

		protected void OnWidthSliderMouseUp(object eventSender, MouseButtonEventArgs eventArgs)
		{
			sldPenWidthBeingDragged = false;
			sldPenWidthHasChanged = false;
		}

		protected void OnWidthSliderChanged(object eventSender, RoutedPropertyChangedEventArgs<double> eventArgs)
		{
			if (!this.IsInitialized)
				return;

			InkPad.DefaultDrawingAttributes.Width = eventArgs.NewValue;
			InkPad.DefaultDrawingAttributes.Height = eventArgs.NewValue;
			// The eraser is a square four times the pen width; for example, a width of 3 gives a
			// 12×12 eraser.
			InkPad.EraserShape = new RectangleStylusShape(4 * eventArgs.NewValue, 4 * eventArgs.NewValue);

			// fixes a "bug" where eraser stops showing one of it's tags
			if (InkPad.EditingMode == InkCanvasEditingMode.EraseByPoint)
			{
				InkPad.EditingMode = InkCanvasEditingMode.None;
				InkPad.EditingMode = InkCanvasEditingMode.EraseByPoint;
			}

			StrokeCollection selectedStrokes = InkPad.GetSelectedStrokes();
			// Outside a drag, each change records a snapshot. During a drag, only the first change
			// does, because it sets sldPenWidthHasChanged until mouse-up.
			if (selectedStrokes.Count > 0 && (!sldPenWidthBeingDragged || !sldPenWidthHasChanged))
			{
				System.Diagnostics.Trace.WriteLine("SldPenWidth_ValueChanged_Handler: Slider change started");
				sldPenWidthHasChanged = true;
				UndoManager.Record();
			}

			foreach (Stroke s in selectedStrokes)
			{
				s.DrawingAttributes.Height = eventArgs.NewValue;
				s.DrawingAttributes.Width = eventArgs.NewValue;
			}

			if (selectedStrokes.Count > 0)
				SessionBase.CurrentNote.ModifiedTime = DateTime.Now;
		}

		protected void OnSymbolButtonClicked(object sender, RoutedEventArgs e)
		{
			// The listener is set on every toggle, and focus returns to TextPad so a chosen symbol
			// lands at the caret.
			SymbolPopup.IsOpen = !SymbolPopup.IsOpen;
			SymbolPicker.SetListener(this);
			Keyboard.Focus(TextPad);
		}

		#endregion Slider

		#region TextPad and symbols

		public void SymbolSelected(char symbol)
		{
			// Saving and restoring the location keeps the caret and selection in place around the
			// programmatic insert, and records an undo snapshot.
			SaveSearchLocationInfo();

			InsertText(new String(symbol, 1), TextPad.CaretIndex, 0);

			RestoreSearchLocationInfo();
		}

		public void CategoryChanged(String newCategory)
		{
			Keyboard.Focus(TextPad);
		}

		public void text_Changed(object sender, TextChangedEventArgs e)
		{
			if (!IsBusy())
			{
				UndoManager.Record();

				// When the title fills the box, MaxLength is capped at the current length, at
				// least 25, so no more characters fit. Otherwise up to 50 are allowed.
				if (sender == TitleBox)
				{
					if (TitleBox.ExtentWidth >= TitleBox.ViewportWidth)
						TitleBox.MaxLength = Math.Max(TitleBox.Text.Length, 25);
					else
						TitleBox.MaxLength = 50;

					SessionBase.CurrentNote.Title = TitleBox.Text;
					SessionBase.CurrentNote.ModifiedTime = DateTime.Now;
				}
				else
				{
					// Each change is replayed into the parallel time and flag lists before Text is
					// mirrored. TextboxModified reads lastNumberOfParagraphs, so that field must
					// be updated only after the loop.
					foreach (TextChange tc in e.Changes)
						TextboxModified(tc.AddedLength, tc.Offset, tc.RemovedLength);

					SessionBase.CurrentNote.Text = TextPad.Text;

					SessionBase.CurrentNote.ModifiedTime = DateTime.Now;

					lastNumberOfParagraphs = TextPad.LineCount;
					TextPad.InvalidateVisual();
					UpdateOverlayBoundaries();
				}
			}
		}

		internal void InsertText(String strInserted, Int32 nInsertIndex, Int32 nLength)
		{
			// Replaces nLength characters at nInsertIndex with strInserted while busy, so
			// text_Changed skips it. It then calls TextboxModified once itself and moves the saved
			// caret and selection across the edit. Overlay time codes are not refreshed here;
			// RestoreSearchLocationInfo does that.
			m_PerformanceData.Start(StringTable.mq(1060277834));

			if (strInserted == null)
				strInserted = String.Empty;

			SetBusy(true);

			// Capacity is preset to the final length: old length plus inserted minus removed.
			StringBuilder temp = new StringBuilder(
				TextPad.Text.Substring(0, nInsertIndex), TextPad.Text.Length + strInserted.Length - nLength);
			temp.Append(strInserted);
			temp.Append(TextPad.Text.Substring(nInsertIndex + nLength));

			// Worked example: caret 10, inserting "ab" at 4 while deleting 3. The caret is at or
			// past 4, so it loses min(3, 6) = 3, giving 7, then gains 2, giving 9, the same spot
			// in the new text.
			Int32 nNewIndex = searchIndex;

			// handle delete portion of insert
			if (nNewIndex >= nInsertIndex)
				nNewIndex -= Math.Min(nLength, nNewIndex - nInsertIndex);

			// handle insert portion of insert
			nNewIndex += (nNewIndex < nInsertIndex) ? 0 : strInserted.Length;

			// The selection end is tracked as its last character index (start + length − 1) and
			// moved like the start. For example, a selection of 5..7 with "x" inserted at 6 keeps
			// start 5 and moves the end to 8, length 4.
			Int32 nEndIndex = searchStart;
			Int32 nEndRealIndex = nEndIndex - 1;

			if (searchLength > 0)
			{
				nEndRealIndex += searchLength;

				// handle delete
				nEndIndex -= (nEndIndex >= nInsertIndex) ? Math.Min(nLength, nEndIndex - nInsertIndex) : 0;

				// handle insert
				nEndIndex += (nEndIndex < nInsertIndex) ? 0 : strInserted.Length;

				// handle delete
				nEndRealIndex -= (nEndRealIndex >= nInsertIndex) ?
				   Math.Min(nLength, nEndRealIndex - nInsertIndex) : 0;

				// handle insert
				nEndRealIndex += (nEndRealIndex < nInsertIndex) ? 0 : strInserted.Length;
			}

			m_PerformanceData.Start("Text composition");
			TextPad.Text = temp.ToString();
			m_PerformanceData.Start("Insert textpad");

			TextboxModified(strInserted.Length, nInsertIndex, nLength);
			m_PerformanceData.Start("Textbox Modified");

			searchIndex = nNewIndex;
			m_PerformanceData.Start("Search location info");

			// If the edit consumed the whole selection, the end falls before the start and the old
			// selection fields are left as they were.
			if (nEndRealIndex >= nEndIndex)
			{
				searchStart = nEndIndex;
				searchLength = Math.Max(0, nEndRealIndex - nEndIndex + 1);
			}
			m_PerformanceData.Start("Search index");

			SetBusy(false);
			m_PerformanceData.Start(StringTable.mq(1060274502));

			SessionBase.CurrentNote.Text = TextPad.Text;
			SessionBase.CurrentNote.ModifiedTime = DateTime.Now;
			lastNumberOfParagraphs = TextPad.LineCount;
			m_PerformanceData.Start("List display");

			m_PerformanceData.Stop();
		}
		#endregion TextPad and symbols

		#region Pen highlighter

		public void OnStrokeCollected(object eventSender, InkCanvasStrokeCollectedEventArgs eventArgs)
		{
			System.Diagnostics.Trace.WriteLine("Stroke collection");
			// New strokes get the current timeline time and the next stroke id. Strokes that
			// already carry them, such as pasted ones, keep theirs.
			if (!eventArgs.Stroke.ContainsPropertyData(InkGroup.TimeGuid))
				eventArgs.Stroke.AddPropertyData(InkGroup.TimeGuid, getCurrentTime());
			if (!eventArgs.Stroke.ContainsPropertyData(InkGroup.IdGuid))
				eventArgs.Stroke.AddPropertyData(InkGroup.IdGuid, ++InkGroup.MaxStrokeId);
			SessionBase.CurrentNote.ModifiedTime = DateTime.Now;
		}

		public void OnStrokeErased(object eventSender, RoutedEventArgs eventArgs)
		{
			System.Diagnostics.Trace.WriteLine(StringTable.mq(1060274199) + eventArgs.Source);
			SessionBase.CurrentNote.ModifiedTime = DateTime.Now;
		}

		public void OnStrokeErasing(object eventSender, InkCanvasStrokeErasingEventArgs eventArgs)
		{
			System.Diagnostics.Trace.WriteLine(StringTable.mq(1060274176) + eventArgs.Stroke);
			// Erasing raises this for every stroke touched. The flag limits it to one undo
			// snapshot per press; penPad_PreviewMouseUp resets it.
			if (!strokeChanged)
			{
				strokeChanged = true;
				UndoManager.Record();
			}
		}

		public void penPad_SelectionMoving(object eventSender, InkCanvasSelectionEditingEventArgs eventArgs)
		{
			System.Diagnostics.Trace.WriteLine(StringTable.mq(1060274288));
			// Each move or resize start records its own undo snapshot. The matching completion
			// handlers below stamp the note as modified.
			UndoManager.Record();
		}

		public void penPad_SelectionResizing(object eventSender, InkCanvasSelectionEditingEventArgs eventArgs)
		{
			System.Diagnostics.Trace.WriteLine(StringTable.mq(1060274273));
			UndoManager.Record();
		}

		public void penPad_SelectionChanging(object eventSender, InkCanvasSelectionChangingEventArgs eventArgs)
		{
			System.Diagnostics.Trace.WriteLine(StringTable.mq(1060274256));
		}

		public void penPad_SelectionChanged(object eventSender, EventArgs eventArgs)
		{
			System.Diagnostics.Trace.WriteLine(StringTable.mq(1060274247));
		}

		public void OnSelectionMoved(object eventSender, EventArgs eventArgs)
		{
			System.Diagnostics.Trace.WriteLine(StringTable.mq(1060282295));
			SessionBase.CurrentNote.ModifiedTime = DateTime.Now;
		}

		public void OnSelectionResized(object eventSender, EventArgs eventArgs)
		{
			System.Diagnostics.Trace.WriteLine(StringTable.mq(1060282273));
			SessionBase.CurrentNote.ModifiedTime = DateTime.Now;
		}

		public void OnPasteEvent(object eventSender, EventArgs eventArgs)
		{
			System.Diagnostics.Trace.WriteLine(StringTable.mq(1060282257));
		}

		public void OnCutEvent(object eventSender, EventArgs eventArgs)
		{
			System.Diagnostics.Trace.WriteLine(StringTable.mq(1060282269));
			SessionBase.CurrentNote.ModifiedTime = DateTime.Now;
		}

		public void PreviewPasteEvent(object eventSender, EventArgs eventArgs)
		{
			System.Diagnostics.Trace.WriteLine(StringTable.mq(1060282251));
			UndoManager.Record();

			// Pasting into ink switches the ink tool to selection mode first.
			if (SelectStrokeToggle.IsChecked == false)
			{
				SelectStrokeToggle.IsChecked = true;
				UpdateInkMode(SelectStrokeToggle, null);
			}
		}

		public void PreviewCutEvent(object eventSender, EventArgs eventArgs)
		{
			System.Diagnostics.Trace.WriteLine(StringTable.mq(1060282358));
			UndoManager.Record();
		}

		#endregion Pen highlighter

		#region Scroll viewer

		#region Mouse
		public void ScrollViewer_PreviewMouseDown(object eventSender, MouseButtonEventArgs eventArgs)
		{
			// Any mouse press, wheel or key (ScrollViewer_PreviewKeyDown) stops smooth scrolling,
			// so user input overrides automatic scrolling.
			NotePadScroller.StopSmoothScroll();
		}
		public void ScrollViewer_PreviewMouseWheel(object eventSender, MouseWheelEventArgs eventArgs)
		{
			NotePadScroller.StopSmoothScroll();
		}

		public void OnScrollChanged(object eventSender, ScrollChangedEventArgs eventArgs)
		{
			// The view counts as at the bottom when within 0.5 px of the viewbox's height.
			bool atBottom = Math.Abs(eventArgs.VerticalOffset + eventArgs.ViewportHeight - ZoomViewbox.ActualHeight) < 0.5;
			if (atBottom)
			{
				if (InkToggle.IsChecked == true)
				{
					// This condition means "not in PDF mode". There, reaching the bottom in ink
					// mode grows InkPad by 30 px so drawing can continue downward.
					if (SessionBase.CurrentNote.Paper != NoteDocument.PaperStyle.Blank || SessionBase.CurrentNote.Caption == null)
					{
						InkPad.MinHeight = InkPad.ActualHeight + 30;
						return;
					}
				}

				// Elsewhere the view is nudged up one pixel, keeping it just off the bottom edge.
				NotePadScroller.ScrollToVerticalOffset(NotePadScroller.VerticalOffset - 1);
			}
		}
		#endregion Mouse

		#region Keyboard
		public void ScrollViewer_PreviewKeyDown(object eventSender, KeyEventArgs eventArgs)
		{
			NotePadScroller.StopSmoothScroll();
		}
		#endregion Keyboard

		public void ScrollViewer_LayoutUpdated(object eventSender, EventArgs eventArgs)
		{
			// Reattaches the viewbox after SetNotepadContent or RefreshScroller detached it to
			// force a fresh layout.
			if (NotePadScroller.Content == null)
				NotePadScroller.Content = ZoomViewbox;
		}

		#endregion Scroll viewer

		#region Symbol info

		public void penPad_PreviewMouseDown(object eventSender, MouseButtonEventArgs eventArgs)
		{
			// A press in ink mode records an undo snapshot before the stroke is drawn.
			if (InkPad.EditingMode == InkCanvasEditingMode.Ink)
				UndoManager.Record();
		}

		public void penPad_PreviewMouseUp(object eventSender, MouseButtonEventArgs eventArgs)
		{
			strokeChanged = false;
		}

		public void textPad_PreviewMouseLeftButtonDown(object eventSender, MouseButtonEventArgs eventArgs)
		{
			// A left press in TextPad goes through OnMouseDown, which may extend the text down to
			// the clicked line.
			OnMouseDown(eventSender, eventArgs);
		}

		public void OnMouseMove(object eventSender, MouseEventArgs eventArgs)
		{
			if (IsBusy())
				return;

			// Cursor feedback: a hand over a timed word or stroke, and an arrow when nothing is
			// hit. Outside the hand tool, a "no" cursor shows over content without a time.
			double r = GetTimestampForMouseLocation(eventArgs.GetPosition(((IInputElement)eventSender)),
				currentTool == HandToggle);
			TouchPad.Cursor = Cursors.Hand;

			if (r == -2)
				TouchPad.Cursor = Cursors.Arrow;

			if (r == -1 && currentTool != HandToggle)
				TouchPad.Cursor = Cursors.No;
		}

		public void OnMouseDown(object sender, MouseEventArgs e)
		{
			if (sender == TextPad)
			{
				// Clicking below the last line pads the text with newlines up to the clicked line,
				// extending the parallel lists with time −1 and flag 0. For example, line height
				// 20, top margin 4 and y = 125 give ceil(121/20) = 7; with 5 lines, 2 newlines are
				// added.
				Point ptClick = e.GetPosition((IInputElement)sender);
				double nY = ptClick.Y;
				double nHeight = (TextPad.FontSize * TextPad.FontFamily.LineSpacing);
				Thickness padPadding = TextPad.Margin;

				int diffParagraphs = (int)Math.Ceiling((nY - padPadding.Top) / (nHeight)) - TextPad.LineCount;
				if (diffParagraphs > 0)
				{
					StringBuilder stuffToAdd = new StringBuilder(diffParagraphs);
					// Done while busy so text_Changed does not add a second set of list entries
					// for the same newlines.
					SetBusy(true);

					for (int idx = 0; idx < diffParagraphs; ++idx)
					{
						stuffToAdd.Append('\n');
						SessionBase.CurrentNote.CharacterTimes.Add(-1);
						SessionBase.CurrentNote.CharacterFlags.Add(0);
					}

					TextPad.Text += stuffToAdd.ToString();
					SessionBase.CurrentNote.Text = TextPad.Text;
					lastNumberOfParagraphs = TextPad.LineCount;
					SetBusy(false);
				}
			}

			if (sender == TouchPad)
			{
				Point pt = e.GetPosition((IInputElement)sender);

				// The hit is widened to the whole word: idx moves back to the word's first
				// character and length covers the word.
				int idx = ComputeHitIndex(pt);
				int length = FindSelectionLength(ref idx);

				if (currentTool == HandToggle)
				{
					if (idx == -1)
					{
						System.Diagnostics.Trace.WriteLine("No match found.");
						return;
					}

					UndoManager.Record();

					// In the hand tool, the word's first character decides the toggle. A
					// highlighted word is cleared; otherwise the whole word is highlighted.
					int data = (SessionBase.CurrentNote.CharacterFlags[idx] == 1) ? 0 : 1;
					for (int i = 0; i < length; i++)
						SessionBase.CurrentNote.CharacterFlags[idx + i] = data;

					SessionBase.CurrentNote.ModifiedTime = DateTime.Now;

					// Update highlights.
					TextPad.UpdateHighlights(idx, length);
					return;
				}

				// Otherwise the press seeks to the word's time, or to a hit stroke's time when no
				// word was hit. Negative times (untimed content) do not seek.
				double wantValue = -1;

				if (idx >= 0)
				{
					wantValue = SessionBase.CurrentNote.CharacterTimes[idx];
				}
				else
				{
					Stroke s = ComputeHitStroke(pt);
					if (s != null)
						wantValue = s.ContainsPropertyData(InkGroup.TimeGuid) ? (double)s.GetPropertyData(InkGroup.TimeGuid) : -1.0;
				}

				if (wantValue >= 0)
				{
					// Any pending hold timer is replaced. The new one carries the target time in
					// Tag for clickTimer_Tick.
					if (clickTimer != null)
					{
						clickTimer.Stop();
						clickTimer = null;
					}

					clickTimer = new DispatcherTimer();
					clickTimer.Tick += clickTimer_Tick;
					clickTimer.Interval = TimeSpan.FromSeconds(1);
					clickTimer.Tag = wantValue;
					clickTimer.Start();

					playlist.Seek(wantValue, false);
					stopWatch_Tick(null, null);
				}
			}
		}

		public void OnPreviewLeftMouseUp(object sender, MouseButtonEventArgs e)
		{
			// Releasing the button, or leaving TouchPad through touchPad_MouseLeave, cancels the
			// hold timer. Auto-scroll comes back only in the touch tool.
			if (clickTimer != null)
			{
				clickTimer.Stop();
				clickTimer = null;
			}

			TouchPad.AutoScrollEnabled = (currentTool == TouchToggle);
		}

		private void clickTimer_Tick(object eventSender, EventArgs eventArgs)
		{
			clickTimer.Stop();
			clickTimer = null;

			// A press held for a second replays from 30 s before the clicked content; for example,
			// a word at 95 s seeks to 65 s.
			double wantValue = (double)(eventSender as DispatcherTimer).Tag;

			playlist.Seek(wantValue - 30, false);
			stopWatch_Tick(null, null);
		}

		public void touchPad_PreviewMouseLeftButtonDown(object eventSender, MouseButtonEventArgs eventArgs)
		{
			OnMouseDown(eventSender, eventArgs);
			// Auto-scroll stays off while the button is held, so the view does not move under the
			// pointer.
			TouchPad.AutoScrollEnabled = false;
		}

		public void touchPad_MouseLeave(object eventSender, MouseEventArgs eventArgs)
		{
			OnPreviewLeftMouseUp(eventSender, null);
		}

		// gets the timestamp at a point, -1 if not found, -2 if irrelevant outside of reading view
		private double GetTimestampForMouseLocation(Point pt, bool isIndicatorEnabled)
		{
			// Uses the same word hit as OnMouseDown. With the indicator flag set (the hand tool),
			// a miss returns −2 without checking strokes.
			double retValue = -1;
			int idx = ComputeHitIndex(pt);
			FindSelectionLength(ref idx);

			if (idx >= 0)
				retValue = SessionBase.CurrentNote.CharacterTimes[idx];

			if (idx < 0)
			{
				if (isIndicatorEnabled)
					return -2;

				Stroke s = ComputeHitStroke(pt);
				if (s != null)
					retValue = s.ContainsPropertyData(InkGroup.TimeGuid) ? (double)s.GetPropertyData(InkGroup.TimeGuid) : -1.0;
				else
					return -2;
			}

			return retValue;
		}

		private int ComputeHitIndex(Point pt)
		{
			// Converts a TouchPad point to TextPad coordinates: X loses the page margin and
			// TextPad's left margin, and Y is scaled by TouchPad's vertical scale (M22) and
			// shifted by the top margin.
			Point ptModified = new Point(pt.X - Settings.Default.Margin - TextPad.Margin.Left, pt.Y * TouchPad.RenderTransform.Value.M22 + TextPad.Margin.Top);
			int idx = TextPad.GetCharacterIndexFromPoint(ptModified, false);

			// A miss or a whitespace hit is retried 10 px up, then down, then left, then right,
			// each probe starting from the unshifted point. A final whitespace hit counts as a
			// miss (−1).
			if (idx == -1 || Char.IsWhiteSpace(TextPad.Text[idx]))
			{
				ptModified.Y -= 10;
				idx = TextPad.GetCharacterIndexFromPoint(ptModified, false);
				ptModified.Y += 10;
			}

			if (idx == -1 || Char.IsWhiteSpace(TextPad.Text[idx]))
			{
				ptModified.Y += 10;
				idx = TextPad.GetCharacterIndexFromPoint(ptModified, false);
				ptModified.Y -= 10;
			}

			if (idx == -1 || Char.IsWhiteSpace(TextPad.Text[idx]))
			{
				ptModified.X -= 10;
				idx = TextPad.GetCharacterIndexFromPoint(ptModified, false);
				ptModified.X += 10;
			}

			if (idx == -1 || Char.IsWhiteSpace(TextPad.Text[idx]))
			{
				ptModified.X += 10;
				idx = TextPad.GetCharacterIndexFromPoint(ptModified, false);
				ptModified.X -= 10;
			}

			if (idx != -1 && Char.IsWhiteSpace(TextPad.Text[idx]))
				idx = -1;

			return idx;
		}

		// selection length for one word
		private int FindSelectionLength(ref int nIndex)
		{
			// Expands a hit to its whitespace-delimited word: nIndex moves back to the first
			// character and the length is returned. For example, in "the cat", index 5 ('a')
			// yields start 4 and length 3. An input of −1 returns −1.
			int nParser = nIndex;

			if (nIndex == -1)
				return -1;

			while (nParser < TextPad.Text.Length - 1 && !Char.IsWhiteSpace(TextPad.Text[nParser + 1]))
				nParser++;

			while (nIndex > 0 && !Char.IsWhiteSpace(TextPad.Text[nIndex - 1]))
				nIndex--;

			return nParser - nIndex + 1;
		}

		private Stroke ComputeHitStroke(Point pt)
		{
			// large hit if on this stroke
			Rect rc = new Rect(pt.X - 10, pt.Y - 10, 20, 20);

			// Uses the note's grouped strokes rather than InkPad. A 20×20 box around the point
			// skips groups whose bounds it misses, then each stroke is hit-tested with a 20 px
			// diameter and the first hit is returned.
			foreach (InkGroup sd in SessionBase.CurrentNote.Strokes)
			{
				if (!rc.IntersectsWith(sd.Bounds))
					continue;
				foreach (Stroke s in sd.GetStrokes())
					if (s.HitTest(pt, 20))
						return s;
			}

			return null;
		}
		#endregion Symbol info

		#region Menu items

		private MessageBoxResult UnsavedEdits_ShowQuestion()
		{
			string caption = "Save modifications?";
			string text = "There are unsaved changes to this lecture. Do you wish to save these changes?";

			// Yes starts a save, which finishes asynchronously. The result is returned so callers
			// can abort on Cancel.
			MessageBoxResult r =
				BetterMessageBox.ShowMessageBox(this, text, caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

			switch (r)
			{
				case MessageBoxResult.Yes: OnSaveCommand(this, null); break;
				case MessageBoxResult.Cancel: break;
				case MessageBoxResult.No: break;
			} return r;
		}

		public void SaveFinished(string error)
		{
			// Only flags are set here. saveWorker_Tick polls them and does the UI work.
			saveWhenFinished = true;
			saveError = error;
		}

		private void saveWorker_Tick(object sender, EventArgs eventArgs)
		{
			// Runs every 0.25 s until the save reports completion. It then reloads the playlist
			// that SaveFunction disposed, seeks back to the saved position and leaves the busy
			// state.
			if (saveWhenFinished)
			{
				_timerSaveWorker.Stop();

				if (saveError != null)
					ShowErrorMessage(4);

				UpdateTitle();

				playlist.LoadPathList(SessionBase.AudioFiles);
				if (positionBeforeSave >= 0)
					playlist.Seek(positionBeforeSave, false);

				SetBusy(false);
			}
		}

		private void LoadFile(String filePath)
		{
			LoadJob doFileWork = new LoadJob(filePath, this);
			doFileWork.Load();
		}

		/// <summary>
		/// Loads a note file in stages. The constructor prepares on the UI thread: busy, touch
		/// tool, undo reset, playlist disposed. Load starts the worker. LoadWork loads the note and
		/// PDF, has the UI thread load the playlist, then waits for it. OnLoadCompleted fills the
		/// controls or reports the error and starts an empty note.
		/// </summary>
		private sealed class LoadJob
		{
			private String FilePath;
			private MainWindow Window;
			private BackgroundWorker Worker;

			public LoadJob(String filePath, MainWindow parent)
			{
				FilePath = filePath;
				Window = parent;

				Window.SetBusy(true);
				Window.SetEditingTool(Window.TouchToggle, null);
				UndoManager.Reset();
				Window.playlist.Dispose();

				Worker = new BackgroundWorker();
				Worker.DoWork += LoadWork;
				Worker.RunWorkerCompleted += OnLoadCompleted;
			}

			public void Load()
			{
				Worker.RunWorkerAsync();
			}

			private void LoadWork(object doWorkSender, DoWorkEventArgs eventArgs)
			{
				// logger label
				ElapsedTimer funcLogger = new ElapsedTimer();
				funcLogger.Start("Worker invoked.");

				SessionBase.LoadNote(FilePath);

				Window.PdfViewer.Load(SessionBase.PdfPath);

				funcLogger.Start("Database loaded.");

				// The playlist load is marshalled to the UI thread. Any exception is returned
				// rather than thrown across Invoke, so it can be rethrown here wrapped as the
				// inner exception that OnLoadCompleted inspects.
				System.Exception exception = (System.Exception)Window.Dispatcher.Invoke(new Func<Exception>(() =>
				{
					try
					{
						Window.playlist.LoadPathList(SessionBase.AudioFiles);
					}
					catch (Exception ex)
					{
						return ex;
					}

					return null;
				}));

				if (exception != null)
					throw new Exception("Error getting file.", exception);

				// Waits for the asynchronous playlist load; a playlist error becomes the worker's
				// error.
				while (!Window.playlist.IsReady() && !Window.playlist.HasError())
					Thread.Sleep(100);
				if (Window.playlist.HasError())
					throw new Exception("The audio could not be loaded.");

				funcLogger.Stop();
			}

			private void OnLoadCompleted(object sender, RunWorkerCompletedEventArgs e)
			{
				try
				{
					if (e.Error != null)
						throw e.Error;

					Window.SetNotepadContent();

					GC.Collect();

					Window.SetBusy(false);
				}
				catch (Exception ex)
				{
					// One specific inner-exception message opens the installation helper window
					// instead of the generic error 2.
					if (ex.InnerException != null && ex.InnerException.Message.Contains("Cannot establish a connection to QuickTime Video."))
					{
						InstallQuickTimeWindow quicktimeWindow = new InstallQuickTimeWindow();
						quicktimeWindow.Owner = Window;
						quicktimeWindow.ShowDialog();
					}
					else
						Window.ShowErrorMessage(2);

					Window.SetBusy(false);
					// Any load failure resets the window to a new empty note.
					Window.ClearNotepad();
				}

				Worker.Dispose();
			}
		}

		private void LoadNotepad(String folderPath)
		{
			// Reopens a work folder left by an earlier run, using the same worker, playlist and
			// wait pattern as LoadJob. On success a warning message box is shown; on failure a new
			// empty note is started.
			SetBusy(true);
			SetEditingTool(TouchToggle, null);

			BackgroundWorker worker = new BackgroundWorker();
			worker.DoWork += new DoWorkEventHandler((sender, eventArgs) =>
			{
				SessionBase.LoadNoteFolder(folderPath);
				// The playlist must be loaded on the UI thread; an exception there reaches e.Error.
				Dispatcher.Invoke(new Action(() => playlist.LoadPathList(SessionBase.AudioFiles)));

				while (!playlist.IsReady() && !playlist.HasError())
					Thread.Sleep(100);
				if (playlist.HasError())
					throw new Exception("The audio could not be loaded.");
			});
			worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((sender, e) =>
			{
				try
				{
					if (e.Error != null)
						throw e.Error;

					SetNotepadContent();
					BetterMessageBox.ShowMessageBox(this, StringTable.mq(1060275162), StringTable.mq(1060275064),
						MessageBoxButton.OK, MessageBoxImage.Warning);
					SetBusy(false);
				}
				catch (Exception)
				{
					SetBusy(false);
					ClearNotepad();
				}

				worker.Dispose();
			});

			worker.RunWorkerAsync();
		}

		private bool ClearNotepad()
		{
			// Starts a fresh session with an empty playlist and lands focus in the title box.
			// Failure is fatal (error 3), and false is returned.
			try
			{
				playlist.Dispose();
				SetBusy(true);
				UndoManager.Reset();
				SessionBase.StartNewSession();
				playlist.LoadPathList(SessionBase.AudioFiles);
				SetNotepadContent();
				SetEditingTool(TextToggle, null);
				SetBusy(false);

				FocusManager.SetFocusedElement(this, TitleBox);
				Keyboard.Focus(TitleBox);
			}
			catch (Exception)
			{
				SetBusy(false);
				ShowErrorMessage(3, true);
				return false;
			}

			return true;
		}

		protected void OnOpenFolderExecuted(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			// Recording is stopped, ink captured and playback paused first, so the save question
			// covers everything. Cancel aborts the open.
			if (recorder.IsRecording())
				StopRecording(null, null);
			if (InkToggle.IsChecked == true)
				SessionBase.CurrentNote.Strokes = InkGroup.GroupStrokes(InkPad.Strokes);
			if (playlist.IsPlaying())
				OnPauseClicked(null, null);

			if (SessionBase.HasPendingChanges() && UnsavedEdits_ShowQuestion() == MessageBoxResult.Cancel)
				return;

			using (OpenFileOrFolderDialog dlg = new OpenFileOrFolderDialog())
			{
				// The dialog accepts folders only. The folder's parent is remembered as the next
				// starting location.
				dlg.AcceptFiles = false;
				dlg.FileNameLabel = StringTable.mq(1060282045);
				dlg.Title = StringTable.mq(1060282006);
				if (!String.IsNullOrEmpty(Settings.Default.OpenFolderPath) && Directory.Exists(Settings.Default.OpenFolderPath))
					dlg.Path = Settings.Default.OpenFolderPath;

				if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					Settings.Default.OpenFolderPath = Directory.GetParent(dlg.Path).FullName;
					LoadFile(dlg.Path);
				}
			}
		}

		protected void OnOpenFileExecuted(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			if (recorder.IsRecording())
				StopRecording(null, null);
			if (InkToggle.IsChecked == true)
				SessionBase.CurrentNote.Strokes = InkGroup.GroupStrokes(InkPad.Strokes);
			if (playlist.IsPlaying())
				OnPauseClicked(null, null);

			if (SessionBase.HasPendingChanges() && UnsavedEdits_ShowQuestion() == MessageBoxResult.Cancel)
				return;

			OpenFileDialog dlg = new OpenFileDialog();
			// Only archived .anpf notes are offered. The containing folder is remembered for the
			// next open and Save As.
			dlg.DefaultExt = ".anpf";
			dlg.Filter = "Archived AudioNote Paper (.anpf)|*.anpf";
			dlg.CheckFileExists = true;
			dlg.Multiselect = false;
			if (!String.IsNullOrEmpty(Settings.Default.OpenPath) && Directory.Exists(Settings.Default.OpenPath))
				dlg.InitialDirectory = Settings.Default.OpenPath;

			Nullable<bool> result = dlg.ShowDialog();
			if (result == true && result.HasValue)
			{
				Settings.Default.OpenPath = Directory.GetParent(dlg.FileName).FullName;
				LoadFile(dlg.FileName);
			}
		}

		protected void OnOpenPdfClicked(object eventSender, EventArgs eventArgs)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.DefaultExt = ".pdf";
			dlg.Filter = "PDF Files (*.pdf)|*.pdf";
			dlg.CheckFileExists = true;
			dlg.Multiselect = false;
			if (!String.IsNullOrEmpty(Settings.Default.OpenPDFPath) && Directory.Exists(Settings.Default.OpenPDFPath))
				dlg.InitialDirectory = Settings.Default.OpenPDFPath;

			Nullable<bool> result = dlg.ShowDialog();
			if (result == true && result.HasValue)
			{
				Settings.Default.OpenPDFPath = Directory.GetParent(dlg.FileName).FullName;
				LoadPDF(dlg.FileName);
			}
			else
				OnPaperToggleClicked(BlankToggle, null);
		}

		private void LoadPDF(String filePath)
		{
			BackgroundWorker worker = new BackgroundWorker();
			SetBusy(true);

			// Fetching the PDF and loading the viewer run on the worker. On error the path is
			// cleared and blank paper restored before error 5 is shown.
			worker.DoWork += new DoWorkEventHandler((sender, eventArgs) =>
			{
				SessionBase.DownloadPdf(filePath);
				PdfViewer.Load(SessionBase.PdfPath);
			});
			worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((sender, e) =>
			{
				SetBusy(false);

				if (e.Error != null)
				{
					SessionBase.PdfPath = null;
					OnPaperToggleClicked(BlankToggle, null);

					ShowErrorMessage(5);
				}
				else
				{
					OnPaperToggleClicked(PdfToggle, null);
				}

				worker.Dispose();
			});

			worker.RunWorkerAsync();
		}

		protected void CanExecuteExportPdf(object eventSender, CanExecuteRoutedEventArgs eventArgs)
		{
			// Export needs a loaded PDF and the note in PDF mode, where Caption holds the PDF
			// name.
			eventArgs.CanExecute = SessionBase.PdfPath != null && SessionBase.CurrentNote.Caption != null;
		}

		protected void ExportPdf(object a, ExecutedRoutedEventArgs eventArgs)
		{
			// The suggested name is the PDF's caption. The export runs on the UI thread between
			// SetBusy calls, and failures show message 65.
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.FileName = SessionBase.CurrentNote.Caption;
			dlg.DefaultExt = ".pdf";
			dlg.Filter = "PDF Files (*.pdf)|*.pdf";

			if (!String.IsNullOrEmpty(Settings.Default.OpenPDFPath) && Directory.Exists(Settings.Default.OpenPDFPath))
				dlg.InitialDirectory = Settings.Default.OpenPDFPath;

			Nullable<bool> result = dlg.ShowDialog();
			if (result == true && result.HasValue)
			{
				Settings.Default.OpenPDFPath = Directory.GetParent(dlg.FileName).FullName;

				String filePath = dlg.FileName;

				try
				{
					SetBusy(true);
					SessionBase.ExportPdf(filePath);
					SetBusy(false);
				}
				catch (Exception)
				{
					SetBusy(false);
					ShowErrorMessage(65);
				}
			}
		}

		protected void OnNewExecuted(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			// Same stop, capture, pause and save-question sequence as opening, then a new empty
			// note.
			if (recorder.IsRecording())
				StopRecording(null, null);
			if (InkToggle.IsChecked == true)
				SessionBase.CurrentNote.Strokes = InkGroup.GroupStrokes(InkPad.Strokes);
			if (playlist.IsPlaying())
				OnPauseClicked(null, null);

			if (SessionBase.HasPendingChanges() && UnsavedEdits_ShowQuestion() == MessageBoxResult.Cancel)
				return;

			ClearNotepad();
		}

		protected void CanExecuteSave(object eventSender, CanExecuteRoutedEventArgs eventArgs)
		{
			eventArgs.CanExecute = SessionBase.HasPendingChanges();
		}

		protected void CanExecuteSaveAs(object eventSender, CanExecuteRoutedEventArgs eventArgs)
		{
			eventArgs.CanExecute = true;
		}

		protected void CanExecuteAlways(object eventSender, CanExecuteRoutedEventArgs eventArgs)
		{
			eventArgs.CanExecute = true;
		}

		protected void OnExitClicked(object eventSender, RoutedEventArgs eventArgs)
		{
			Close();
		}

		protected void OnPrintExecuted(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			PrintDialog dialog = new PrintDialog();
			dialog.PageRangeSelection = PageRangeSelection.AllPages;
			dialog.UserPageRangeEnabled = true;

			Nullable<bool> result = dialog.ShowDialog();
			if (result == true && result.HasValue)
			{
				PrintDocument(dialog);
			}
		}

		protected void OnPrintPreview(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			// PrintDocument(null) writes a temporary XPS file into the work directory. It is
			// opened read-only for the preview and deleted once the window closes.
			PrintDocument(null);

			using (XpsDocument document = new XpsDocument(pathPrintPreviewTempXps, FileAccess.Read))
			{
				PrintPreviewWindow window = new PrintPreviewWindow();
				window.Owner = this;
				window.ShowDocument(document.GetFixedDocumentSequence());

				// The viewer's toolbar is looked up by name in its template and hidden.
				ContentControl toolbar = window.Viewer.Template.FindName(StringTable.mq(1060282198), window.Viewer) as ContentControl;
				toolbar.Visibility = Visibility.Collapsed;

				SetBusy(true);
				window.ShowDialog();
				SetBusy(false);
			}

			File.Delete(pathPrintPreviewTempXps);
		}

		private void PrintDocument(PrintDialog dialog)
		{
			// Layout properties and caret brushes are saved here and restored at the end, so
			// changes made while paginating do not persist on screen.
			Transform sli_old = NotePadContainer.LayoutTransform;
			Transform nti_old = NotePadContainer.RenderTransform;
			Thickness m_old = NotePadContainer.Margin;
			double min_old = NotePadContainer.MinHeight;
			double max_old = NotePadContainer.MaxHeight;
			Brush b_old = TextPad.CaretBrush;

			if (dialog != null)
			{
				// Real printing paginates to the printer's imageable area, starting from that
				// area's origin.
				System.Printing.PrintCapabilities capabilities = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket);

				Size pageSize = new Size(capabilities.PageImageableArea.ExtentWidth, capabilities.PageImageableArea.ExtentHeight);

				Rect origRect = new Rect(
					new Point(capabilities.PageImageableArea.OriginWidth, capabilities.PageImageableArea.OriginHeight), pageSize);
				dialog.PrintDocument(new PagePaginator(origRect), SessionBase.CurrentNote.Title);
			}
			else
			{
				// Carets are made transparent so they do not appear in the preview.
				TextPad.CaretBrush = Brushes.Transparent;
				TitleBox.CaretBrush = Brushes.Transparent;

				if (pathPrintPreviewTempXps == null)
					pathPrintPreviewTempXps = SessionBase.workDirectory + @"\~WIP_Fixed.anpf";
				if (File.Exists(pathPrintPreviewTempXps))
					File.Delete(pathPrintPreviewTempXps);

				using (XpsDocument writeXps = new XpsDocument(pathPrintPreviewTempXps, FileAccess.ReadWrite))
				{
					// The preview page is 768 wide, and its height equals 768 × 11 / 8.5.
					DocumentPaginator paginator = new PagePaginator(new Rect(0, 0, 768, 993.8823529411766));

					XpsDocumentWriter writer = XpsDocument.CreateXpsDocumentWriter(writeXps);
					writer.Write(paginator);
				}
			}

			NotePadContainer.LayoutTransform = sli_old;
			NotePadContainer.Margin = m_old;
			NotePadContainer.RenderTransform = nti_old;
			NotePadContainer.MinHeight = min_old;
			NotePadContainer.MaxHeight = max_old;
			TextPad.CaretBrush = b_old;
			TitleBox.CaretBrush = b_old;
		}

		private bool SaveFunction(String path)
		{
			try
			{
				// Stops recording, captures ink and pauses, then resets undo, remembers the
				// playback position and disposes the playlist before saving. Completion is picked
				// up by the 0.25 s poll in saveWorker_Tick. If starting the save throws, the
				// playlist is reloaded and error 4 shown.
				if (recorder.IsRecording())
					StopRecording(null, null);

				if (InkToggle.IsChecked == true)
					SessionBase.CurrentNote.Strokes = InkGroup.GroupStrokes(InkPad.Strokes);

				if (playlist.IsPlaying())
					OnPauseClicked(null, null);

				saveError = null;
				saveWhenFinished = false;

				SetBusy(true);
				UndoManager.Reset();
				positionBeforeSave = playlist.GetTime();
				playlist.Dispose();

				if (path == null)
					SessionBase.SaveNote(closing);
				else
					SessionBase.SaveNoteAs(path, closing);

				_timerSaveWorker = new DispatcherTimer();
				_timerSaveWorker.Tick += saveWorker_Tick;
				_timerSaveWorker.Interval = TimeSpan.FromSeconds(0.25);
				_timerSaveWorker.Start();
			}
			catch (Exception)
			{
				playlist.LoadPathList(SessionBase.AudioFiles);
				if (positionBeforeSave >= 0)
					playlist.Seek(positionBeforeSave, false);
				SetBusy(false);
				ShowErrorMessage(4);
				return false;
			}

			return true;
		}

		protected void OnSaveCommand(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			// A note without a path goes through Save As instead.
			if (SessionBase.NotePath != null)
				SaveFunction(null);
			else
				OnSaveAsExecuted(eventSender, eventArgs);
		}

		protected void OnSaveAsExecuted(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			if (recorder.IsRecording())
				StopRecording(null, null);

			SaveFileDialog dlg = new SaveFileDialog();
			dlg.FileName = SessionBase.CurrentNote.Title;
			dlg.DefaultExt = ".anpf";
			dlg.Filter = "Archived AudioNote Paper (.anpf)|*.anpf";

			if (!String.IsNullOrEmpty(Settings.Default.OpenPath) && Directory.Exists(Settings.Default.OpenPath))
			{
				dlg.InitialDirectory = Settings.Default.OpenPath;
			}

			Nullable<bool> result = dlg.ShowDialog();

			if (true == result)
			{
				Settings.Default.OpenPath = Directory.GetParent(dlg.FileName).FullName;
				String savePath = dlg.FileName;
				SaveFunction(savePath);
			}
		}

		protected void AddRecentFile(string filePath)
		{
			// The path is normalised through Uri.LocalPath, so the same file compares equal
			// however it was given.
			string localPath = new Uri(filePath).LocalPath;

			TextBlock item = new TextBlock();
			item.Text = localPath;
			item.PreviewMouseLeftButtonDown += RecentTextBlock_MouseLeftButtonDown;

			// Existing entries with the same path are removed before inserting at the top. A sixth
			// entry pushes out the oldest, keeping five.
			for (int i = RecentMenu.Items.Count - 1; i >= 0; i--)
				if (((TextBlock)RecentMenu.Items[i]).Text == item.Text)
					RecentMenu.Items.Remove(RecentMenu.Items[i]);

			RecentMenu.Items.Insert(0, item);
			if (RecentMenu.Items.Count > 5)
				RecentMenu.Items.RemoveAt(5);

			RecentMenu.IsEnabled = true;
		}

		private void RecentFilesSave()
		{
			if (Settings.Default.Recent == null)
				Settings.Default.Recent = new System.Collections.Specialized.StringCollection();

			// Stores the menu's current order, newest first.
			Settings.Default.Recent.Clear();
			foreach (TextBlock item in RecentMenu.Items)
				Settings.Default.Recent.Add(item.Text);
		}

		public void RecentTextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			OnRecentItemClicked(sender, null);
		}

		protected void OnRecentItemClicked(object sender, EventArgs e)
		{
			if (recorder.IsRecording())
				StopRecording(null, null);
			if (InkToggle.IsChecked == true)
				SessionBase.CurrentNote.Strokes = InkGroup.GroupStrokes(InkPad.Strokes);
			if (playlist.IsPlaying())
				OnPauseClicked(null, null);

			// The file path is the clicked menu entry's text.
			string filePath = (sender as TextBlock).Text;

			if (SessionBase.HasPendingChanges() && UnsavedEdits_ShowQuestion() == MessageBoxResult.Cancel)
				return;

			LoadFile(filePath);
		}

		protected void OnAboutClicked(object eventSender, EventArgs eventArgs)
		{
			AboutWindow aboutWindow = new AboutWindow();
			aboutWindow.Owner = this;
			aboutWindow.ShowDialog();
		}

		protected void OnHelpClicked(object eventSender, EventArgs eventArgs)
		{
			using (Process.Start(StringTable.mq(1060282083)))
			{
			}
		}

		protected void OnCheckUpdatesClicked(object eventSender, EventArgs eventArgs)
		{
			// A failed update check probes a fixed address. If that probe fails with a
			// proxy-related message, the proxy dialog opens and the check is retried only when the
			// dialog returns true. All other failures show the connectivity message and return.
			if (ApplicationDeployment.IsNetworkDeployed)
			{
				// first of all: check for upgrades and bail if proxy isn't working
				ApplicationDeployment ad = ApplicationDeployment.CurrentDeployment;
				bool bUpdateAvailable = false;
				while (true)
				{
					try
					{
						bUpdateAvailable = ad.CheckForUpdate();
						break;
					}
					catch (Exception)
					{
						try
						{
							using (WebClient wc = new WebClient())
								wc.DownloadString(StringTable.mq(1060282056));
						}
						catch (Exception ew)
						{
							if (ew.Message.Contains("Proxy"))
							{
								ProxySettings ps = new ProxySettings();
								ps.Owner = this;
								bool? dlgResult = ps.ShowDialog();
								// A dialog closed without a result counts as not reconfigured.
								bool proxyWasReconfigured = dlgResult.HasValue ? dlgResult.GetValueOrDefault() : false;
								if (proxyWasReconfigured)
									continue; // check for updates again
							}
						}

						BetterMessageBox.ShowMessageBox(this, "Sorry! There is a connectivity problem: " +
							"You can still use the App, but please restart.\n\nIf the error persists you " +
							"may have to reset your proxy configuration or contact support.", "Update issue!",
							MessageBoxButton.OK, MessageBoxImage.Error);
						return;
					}
				}

				if (bUpdateAvailable)
				{
					MessageBoxResult r = BetterMessageBox.ShowMessageBox(
						this, "A new version of the software is available. Install it?", "Confirm installation",
						MessageBoxButton.YesNo, MessageBoxImage.Question);

					if (r == MessageBoxResult.Yes)
					{
						ad.Update();
						MessageBoxResult r2 = BetterMessageBox.ShowMessageBox(
							this, "AudioNote updated. Restart the software now?", "Confirm installation",
							MessageBoxButton.YesNo, MessageBoxImage.Question);
						if (r2 == MessageBoxResult.Yes)
						{
							// The restart happens in OnClosing after shutdown saves settings.
							restartOnClose = true;
							Application.Current.Shutdown();
						}
					}
				}
				else
				{
					BetterMessageBox.ShowMessageBox(this, "You are using the most up to date version of AudioNote.",
						"Confirm installation", MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}
			else
			{
				BetterMessageBox.ShowMessageBox(this, "This is a development version. Automatic "
					+ "updates are only available through ClickOnce deployment.", "Confirm installation",
					MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}

		protected void OnPaperMenuClicked(object eventSender, EventArgs eventArgs)
		{
			// Only the default for new notes changes; the open note keeps its paper.
			MenuItem[] items = { BlankPaperItem, GraphPaperItem, WhiteLinedPaperItem, YellowLinedPaperItem };

			foreach (MenuItem i in items)
				i.IsChecked = (i == eventSender);

			if (eventSender == BlankPaperItem)
				Settings.Default.DefaultPaper = NoteDocument.PaperStyle.Blank;

			if (eventSender == GraphPaperItem)
				Settings.Default.DefaultPaper = NoteDocument.PaperStyle.Graph;

			if (eventSender == WhiteLinedPaperItem)
				Settings.Default.DefaultPaper = NoteDocument.PaperStyle.WhiteLined;

			if (eventSender == YellowLinedPaperItem)
				Settings.Default.DefaultPaper = NoteDocument.PaperStyle.YellowLined;
		}

		protected void OnUpgradeClicked(object eventSender, EventArgs eventArgs)
		{
			UpgradeWindow upgradeWindow = new UpgradeWindow();
			upgradeWindow.Owner = this;
			upgradeWindow.ShowDialog();
		}

		protected void OnEulaClicked(object eventSender, EventArgs eventArgs)
		{
			EULA EULAWindow = new EULA();
			EULAWindow.Owner = this;
			EULAWindow.ShowDialog();

			if (!Settings.Default.EULAAccepted)
				Application.Current.Shutdown();
		}

		protected void OnReleaseNotesClicked(object eventSender, EventArgs eventArgs)
		{
			ReleaseNotes releaseNotesWindow = new ReleaseNotes();
			releaseNotesWindow.Owner = this;
			releaseNotesWindow.ShowDialog();
		}

		private void OnHelpMenuOpened(object eventSender, RoutedEventArgs eventArgs)
		{
			UpgradeMenuItem.Visibility = !LicenseManager.IsLicensed() ? Visibility.Visible : Visibility.Collapsed;
		}

		protected void CanExecuteWhenLoaded(object eventSender, CanExecuteRoutedEventArgs eventArgs)
		{
			// Commands bound here run once the window is loaded and the playlist is either not
			// ready or not playing.
			eventArgs.CanExecute = (this.IsLoaded &&
				(!playlist.IsReady() || !playlist.IsPlaying()));
		}
		#endregion Menu items

		#region Zoom

		#region Zoom Controls

		protected void CanExecuteZoomIn(object eventSender, CanExecuteRoutedEventArgs eventArgs)
		{
			if (!IsLoaded)
				return;

			lock (this)
			{
				// Zoom in stays allowed while the viewbox is narrower than the scroller, or the
				// window can still grow to the screen width.
				eventArgs.CanExecute = ZoomViewbox.ActualWidth < NotePadScroller.ActualWidth ||
					this.ActualWidth < SystemParameters.PrimaryScreenWidth;
			}
		}

		protected void CanExecuteZoomOut(object eventSender, CanExecuteRoutedEventArgs eventArgs)
		{
			if (!IsLoaded)
				return;

			lock (this)
			{
				// 600 is the zoom floor shared with OnZoomOut and SetNotepadContent.
				eventArgs.CanExecute = (ZoomViewbox.MinWidth > 600);
			}
		}

		protected void OnZoomIn(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			lock (this)
			{
				// Grows the zoom by 10%; for example, 800 becomes 880. If that exceeds the
				// viewport, the window widens to fit, up to the screen width, and the zoom is
				// recomputed from the actual width. The window stays centred and is snapped inside
				// the screen edges.
				ZoomViewbox.MinWidth *= 1.1;

				// handle scrollbar visibility
				if (ZoomViewbox.MinWidth > NotePadScroller.ViewportWidth)
				{
					// handle widening window
					double nFrameWidth = this.ActualWidth - NotePadScroller.ViewportWidth;
					double nLastWidth = this.ActualWidth;
					this.Width = Math.Min(ZoomViewbox.MinWidth + nFrameWidth, SystemParameters.PrimaryScreenWidth);
					this.UpdateLayout();
					ZoomViewbox.MinWidth = this.Width - nFrameWidth;

					// curtail shifting
					Left += (nLastWidth - this.ActualWidth) / 2;

					// right edge snap
					Left = Math.Min(Left + this.ActualWidth, SystemParameters.PrimaryScreenWidth) - this.ActualWidth;

					// left edge snap
					Left = Math.Max(Left, 0);
				}

				// MaxWidth never falls below MinWidth, which would make the layout constraints
				// contradict.
				ZoomViewbox.MaxWidth = Math.Max(ZoomViewbox.MaxWidth, ZoomViewbox.MinWidth);
				RefreshScroller();
			}
		}

		protected void OnZoomOut(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			lock (this)
			{
				// Shrinks by 10%, never below 600; for example, 660 becomes 600.
				ZoomViewbox.MinWidth = Math.Max(ZoomViewbox.MinWidth / 1.1, 600);
				ZoomViewbox.MaxWidth = ZoomViewbox.MinWidth;
				RefreshScroller();
			}
		}

		#endregion Zoom Controls

		#region Enforce minimum zoom

		public void ScrollViewer_SizeChanged(object eventSender, SizeChangedEventArgs eventArgs)
		{
			lock (this)
			{
				// On resize the viewbox fills the viewport's height. Its width fits the viewport
				// minus a vertical scrollbar, capped at MaxWidth.
				ZoomViewbox.MinHeight = NotePadScroller.ActualHeight;
				ZoomViewbox.MinWidth = Math.Max(0, Math.Min(NotePadScroller.ActualWidth - SystemParameters.VerticalScrollBarWidth, ZoomViewbox.MaxWidth));

				RefreshScroller();
			}
		}

		private void RefreshScroller()
		{
			// Keeps the same content position across a scale change. The offset is converted to
			// unscaled units with the old ScaleY, then scaled back with the new one after layout;
			// for example, 300 at 1.5 becomes 200, then 330 at 1.65.
			ScaleTransform st = (VisualTreeHelper.GetChild(ZoomViewbox, 0) as ContainerVisual).Transform as ScaleTransform;

			double offsetContent = NotePadScroller.VerticalOffset / st.ScaleY;

			ZoomViewbox.UpdateLayout();

			ScaleTransform stModified = (VisualTreeHelper.GetChild(ZoomViewbox, 0) as ContainerVisual).Transform as ScaleTransform;

			// The container's minimum height is the viewport height in unscaled units, so the
			// scaled page always fills the view.
			NotePadContainer.MinHeight = Math.Round(NotePadScroller.ActualHeight / stModified.ScaleX, 5);

			NotePadScroller.ScrollToVerticalOffset(offsetContent * stModified.ScaleY);
			ZoomViewbox.UpdateLayout();
			// If the viewbox and scroll extent still disagree, the content is detached so
			// ScrollViewer_LayoutUpdated reattaches it with a fresh layout.
			if (ZoomViewbox.ActualHeight != NotePadScroller.ExtentHeight)
				NotePadScroller.Content = null;
		}
		#endregion Enforce minimum zoom

		#endregion Zoom

		private void ShowErrorMessage(int nID, bool fatal = false)
		{
			String strCaption = "Error";
			// Ids missing from the switch, such as 65, 129 and 130, keep this default text. A
			// fatal error shuts the application down with the id as exit code.
			String strText = "Would you try please by: " + ((fatal) ? StringTable.mq(1060281480) : String.Empty);

			switch (nID)
			{
				case 1: strText = "QuickTime is either missing or not installed correctly."; break;
				case 2: strText = StringTable.mq(1060281387); break;
				case 3: strText = "MP3 is corrupted or file not found."; break;
				case 4: strText = StringTable.mq(1060281240); break;
				case 17: strText = StringTable.mq(1060281105); break;
				case 33: strText = "Audio Recording Device is missing, initializing, or currently used by another application."; break;
				case 34: strText = "An audio recording device has been lost."; break;
				case 35: strText = "Conflict in Recording Session: Cannot be more than one instance of a recording session."; break;
				case 5: strText = "The PDF file could not be loaded"; break;
			}

			BetterMessageBox.ShowMessageBox(this, strText, strCaption, MessageBoxButton.OK, MessageBoxImage.Error);

			if (fatal)
				Application.Current.Shutdown(nID);
		}

		#endregion Main functions

		#region TextPad

		protected void OnBulletStyleClicked(object eventSender, RoutedEventArgs eventArgs)
		{
			// The drop button itself only marks the event handled. A style button sets the current
			// style, saved setting and drop-button icon, and closes the popup.
			if (eventSender == BulletDropButton)
			{
				eventArgs.Handled = true;
				return;
			}

			currentBullet = eventSender as Button;

			Settings.Default.BulletShowing = (eventSender == BulletDottedButton) ?
				2 : ((eventSender == BulletDashedButton) ? 1 : 0);
			(BulletDropButton.Content as Image).Source = (currentBullet.Content as Image).Source;
			BulletPopup.IsOpen = false;

			// After load, a synthetic mouse event on the drop button goes through
			// bullets_PreviewMouseDownOrUp, which applies the chosen style when the button reads
			// as released.
			if (IsLoaded)
			{
				MouseButtonEventArgs mouseArgs = new MouseButtonEventArgs(
					InputManager.Current.PrimaryMouseDevice, 0, MouseButton.Left);

				bullets_PreviewMouseDownOrUp(BulletDropButton, mouseArgs);
			}
		}

		public void bullets_PreviewMouseDownOrUp(object eventSender, MouseButtonEventArgs eventArgs)
		{
			// Any pending long-press timer is cancelled first. A press starts a new 0.5 s timer
			// that opens the style popup.
			if (bulletTimer != null)
			{
				bulletTimer.Stop();
				bulletTimer = null;
			}

			Keyboard.Focus(TextPad);

			if (eventArgs.ButtonState == MouseButtonState.Pressed)
			{
				bulletTimer = new DispatcherTimer(TimeSpan.FromSeconds(0.5),
					DispatcherPriority.Normal, displayBulletPopup, Dispatcher.CurrentDispatcher);
				bulletTimer.Start();

				return;
			}

			// If the popup opened, the release does nothing. Otherwise the current style is
			// applied to the caret's line or to every selected line.
			if (BulletPopup.IsOpen)
				return;

			m_PerformanceData.Reset();
			SaveSearchLocationInfo();

			ListLineTracker bulletPicker = new ListLineTracker();
			Boolean atSelection = (TextPad.SelectionLength > 0);

			// ListKind uses the same 0/1/2 mapping as BulletShowing. The range runs from the line
			// of the first selected character to the line of the last.
			bulletPicker.ReapplyRange((ListKind)(currentBullet == BulletPlainButton ?
				0 : (currentBullet == BulletDashedButton ? 1 : 2)),
				bulletPicker.GetLineIndex(atSelection ? TextPad.SelectionStart : TextPad.CaretIndex),
				bulletPicker.GetLineIndex(atSelection ? (TextPad.SelectionLength + TextPad.SelectionStart - 1) : TextPad.CaretIndex));

			RestoreSearchLocationInfo();
			System.Diagnostics.Trace.WriteLine(m_PerformanceData);
		}

		private void displayBulletPopup(object eventSender, EventArgs eventArgs)
		{
			if (bulletTimer != null)
			{
				bulletTimer.Stop();
				bulletTimer = null;
			}

			// The popup lists the current style first, followed by the other two.
			StackPanel panel = BulletPlainButton.Parent as StackPanel;

			panel.Children.Clear();
			if (currentBullet == BulletPlainButton)
			{
				panel.Children.Add(BulletPlainButton);
				panel.Children.Add(BulletDashedButton);
				panel.Children.Add(BulletDottedButton);
			}
			if (currentBullet == BulletDashedButton)
			{
				panel.Children.Add(BulletDashedButton);
				panel.Children.Add(BulletPlainButton);
				panel.Children.Add(BulletDottedButton);
			}
			if (currentBullet == BulletDottedButton)
			{
				panel.Children.Add(BulletDottedButton);
				panel.Children.Add(BulletPlainButton);
				panel.Children.Add(BulletDashedButton);
			}

			BulletPopup.IsOpen = true;
		}

		public void text_TextInput(object eventSender, TextCompositionEventArgs eventArgs)
		{
		}

		public void textPad_PreviewKeyDown(object eventSender, KeyEventArgs eventArgs)
		{
			// Enter goes through InsertText, so the parallel lists stay aligned and the edit is
			// undoable. The TextBox's own newline is suppressed.
			if (eventArgs.Key == Key.Enter || eventArgs.Key == Key.Return)
			{
				SaveSearchLocationInfo();
				InsertText(StringTable.mq(1060276960), TextPad.CaretIndex, 0);

				ListLineTracker tracker = new ListLineTracker();
				// After InsertText, searchIndex sits past the inserted break, so its line is the
				// new one. It inherits the previous line's list kind when that line has a marker.
				int line = tracker.GetLineIndex(searchIndex);
				if (line > 0 && tracker.HasListMarker(line - 1))
					tracker.ApplyListKind(tracker.GetListKind(line - 1), line);

				RestoreSearchLocationInfo();
				eventArgs.Handled = true;
			}

			if (eventArgs.Key == Key.Down && TextPad.GetLineIndexFromCharacterIndex(TextPad.CaretIndex) == TextPad.LineCount - 1)
			{
				// Pressing Down on the last line appends a line while busy. The matching time and
				// flag entries are added by hand because text_Changed is skipped.
				SetBusy(true);
				TextPad.Text = TextPad.Text + StringTable.mq(1060276960);
				TextPad.CaretIndex = TextPad.Text.Length;
				SessionBase.CurrentNote.Text = TextPad.Text;
				SessionBase.CurrentNote.CharacterFlags.Add(0);
				SessionBase.CurrentNote.CharacterTimes.Add(-1);
				SetBusy(false);
			}
		}

		public void bulletPopup_MouseLeave(object eventSender, MouseEventArgs eventArgs)
		{
			BulletPopup.IsOpen = false;
		}

		private void SaveSearchLocationInfo()
		{
			// Each bracketed edit first records an undo snapshot, so it can be undone as one step.
			UndoManager.Record();
			searchIndex = TextPad.CaretIndex;
			searchStart = TextPad.SelectionStart;
			searchLength = TextPad.SelectionLength;
		}

		private void RestoreSearchLocationInfo()
		{
			TextPad.CaretIndex = searchIndex;

			// The selection is put back only if one existed; otherwise only the caret moves.
			if (searchLength > 0)
			{
				TextPad.SelectionStart = searchStart;
				TextPad.SelectionLength = searchLength;
			}

			TextPad.InvalidateVisual();
			UpdateOverlayBoundaries();
		}

		/// <summary>
		/// Keeps CharacterTimes and CharacterFlags parallel to the text after an edit. New
		/// characters before a line end, the text's end or an untimed character take the current
		/// time, so typing stamps each character with the moment it was typed; otherwise they take
		/// the time of the character before them on the same line, else the one after.
		/// </summary>
		private void TextboxModified(int nInlineLength, int nInsertIndex, int nDeletionLength)
		{
			m_PerformanceData.Start(StringTable.mq(1060274347));
			// nPrev is taken only from a character on the same line, that is, when the preceding
			// character is not a newline.
			double nPrev = -1;

			// handle deletion first-half
			if (nInsertIndex > 0 && TextPad.Text[nInsertIndex - 1] != '\n')
				nPrev = SessionBase.CurrentNote.CharacterTimes[nInsertIndex - 1];

			// handle deletion for existing text
			SessionBase.CurrentNote.CharacterTimes.RemoveRange(nInsertIndex, nDeletionLength);
			SessionBase.CurrentNote.CharacterFlags.RemoveRange(nInsertIndex, nDeletionLength);

			// After removing the deleted span, the entry at nInsertIndex belongs to the first
			// character following the edit.
			double nNext = -1;

			// handle deletion second-half
			if (nInsertIndex < SessionBase.CurrentNote.CharacterTimes.Count &&
				SessionBase.CurrentNote.Text[nInsertIndex] != '\n')
				nNext = SessionBase.CurrentNote.CharacterTimes[nInsertIndex];
			m_PerformanceData.Start(StringTable.mq(1060274306));

			// Worked cases: typing at a line's end has no next time, so it stamps the current
			// time. Inserting between characters timed 42 and 50 stamps 42. Inserting at a line
			// start before a character timed 50 stamps 50.
			double nValue = (nNext == -1) ? getCurrentTime() : ((nPrev == -1) ? nNext : nPrev);

			// handle insertion
			double[] d = new double[nInlineLength];
			for (int i = 0; i < nInlineLength; i++)
				d[i] = nValue;
			SessionBase.CurrentNote.CharacterTimes.InsertRange(nInsertIndex, d);

			// handle insertion for highlight flags
			SessionBase.CurrentNote.CharacterFlags.InsertRange(nInsertIndex, new int[nInlineLength]);
			m_PerformanceData.Start("inserting Range symbolictimes and m_layers");

			// Inserted non-space characters extend a neighbouring highlight. After a highlighted
			// character, flags run forward until the first whitespace; before one, backward;
			// between two, every non-space character is flagged. For example, typing "x y" right
			// after highlighted "ab" flags only "x".
			bool bPreviousChoice = false;
			bool bNextChoice = false;

			if (nInsertIndex > 0 && SessionBase.CurrentNote.CharacterFlags[nInsertIndex - 1] == 1)
				bPreviousChoice = true;

			if (nInsertIndex + nInlineLength < SessionBase.CurrentNote.CharacterFlags.Count - 1 &&
				SessionBase.CurrentNote.CharacterFlags[nInsertIndex + nInlineLength] == 1)
				bNextChoice = true;

			if (bPreviousChoice && !bNextChoice)
				for (int i = 0; i < nInlineLength && !Char.IsWhiteSpace(TextPad.Text[i + nInsertIndex]); i++)
					SessionBase.CurrentNote.CharacterFlags[i + nInsertIndex] = 1;

			if (!bPreviousChoice)
				if (bNextChoice)
					for (int i = nInlineLength - 1; i >= 0 && !Char.IsWhiteSpace(TextPad.Text[i + nInsertIndex]); i--)
						SessionBase.CurrentNote.CharacterFlags[i + nInsertIndex] = 1;

			if (bPreviousChoice)
				if (bNextChoice)
					for (int i = 0; i < nInlineLength; i++)
							SessionBase.CurrentNote.CharacterFlags[i + nInsertIndex] =
								(Char.IsWhiteSpace(TextPad.Text[i + nInsertIndex])) ? 0 : 1;

			TextPad.UpdateHighlights(nInsertIndex, nInlineLength, nDeletionLength);
			m_PerformanceData.Start("start updateHighlights");

			// Adjust strokes.
			int nChangeInParagraphs = TextPad.LineCount - lastNumberOfParagraphs;
			if (nChangeInParagraphs != 0 && SessionBase.CurrentNote.Strokes.Count > 0) {
				double offset = TextPad.GetLineIndexFromCharacterIndex(nInsertIndex) * TextPad.LineHeight;
				if (nDeletionLength > 0) offset -= nChangeInParagraphs * TextPad.LineHeight;
				Matrix matrix = new Matrix(1, 0, 0, 1, 0, nChangeInParagraphs * TextPad.LineHeight);

				foreach (InkGroup sd in SessionBase.CurrentNote.Strokes) {
					if (sd.Bounds.Y > offset) {
						foreach (Stroke s in sd.GetStrokes()) {
							s.Transform(matrix, false);
						}

						// Each moved group is handed its strokes back through SetStrokes after the
						// transform.
						sd.SetStrokes(sd.GetStrokes());
					}
				}
			}
		}

		private void UpdateOverlayBoundaries()
		{
			// Builds the time-code column, one text line per TextPad visual line. Each line's
			// first non-space character contributes its time as m:ss, or "n/a" when untimed; blank
			// lines contribute nothing. For example, "  hi\n\nyo" with hi at 65 s and yo untimed
			// gives "1:05\n\nn/a".
			StringBuilder sb = new StringBuilder(1000);
			String s = TextPad.Text;
			int lineAccountedFor = 0;

			for (int i = 0; i < s.Length; i++)
			{
				// only the first character of each line carries a time code
				if (i != 0 && s[i - 1] != '\n')
					continue;

				while (i < s.Length && ((Char.IsWhiteSpace(s[i]) && s[i] != '\n')))
					i++;

				if (i < s.Length && !Char.IsWhiteSpace(s[i]))
				{
					int nTargetLine = TextPad.GetLineIndexFromCharacterIndex(i);
					// Newlines are padded up to the target visual line, so wrapped and blank lines
					// stay empty and the codes line up.
					for (; lineAccountedFor < nTargetLine; lineAccountedFor++)
						sb.Append('\n');

					if (SessionBase.CurrentNote.CharacterTimes[i] < 0)
						sb.Append("n/a");
					else
					{
						sb.Append(String.Format("{0}:{1}",
							((int)(SessionBase.CurrentNote.CharacterTimes[i] / 60)).ToString(),
							((int)(SessionBase.CurrentNote.CharacterTimes[i] % 60)).ToString("00")));
					}
				}
			}

			TimestampBox.Text = sb.ToString();
		}

		#endregion TextPad

		#region Undo/Redo

		protected void CanExecuteUndo(object eventSender, CanExecuteRoutedEventArgs eventArgs)
		{
			eventArgs.CanExecute = UndoManager.CanUndo();
		}

		protected void CanExecuteRedo(object eventSender, CanExecuteRoutedEventArgs eventArgs)
		{
			eventArgs.CanExecute = UndoManager.CanRedo();
		}

		protected void OnUndoRedoExecuted(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			// Undo and redo replace the note, then SetNotepadContent rebuilds every control. The
			// caret (clamped to the new length) and scroll offset are put back. If the ink tool
			// was active, the strokes selected before the change are reselected in selection mode.
			int caretIndex = TextPad.CaretIndex;
			double offset = NotePadScroller.VerticalOffset;

			if (eventArgs.Command == ApplicationCommands.Undo)
				UndoManager.Undo();
			else if (eventArgs.Command == ApplicationCommands.Redo)
				UndoManager.Redo();

			// The selection is read from InkPad before SetNotepadContent replaces its strokes.
			StrokeCollection strokes = InkPad.GetSelectedStrokes();
			if (currentTool != InkToggle)
				strokes = null;

			SetNotepadContent();

			if (strokes != null && strokes.Count > 0)
			{
				SetEditingTool(InkToggle, null);
				SelectStrokeToggle.IsChecked = true;
				UpdateInkMode(SelectStrokeToggle, null);

				InkPad.Select(strokes);
			}

			if (TextPad.CaretIndex != caretIndex)
				TextPad.CaretIndex = Math.Min(caretIndex, TextPad.Text.Length);
			if (NotePadScroller.VerticalOffset != offset)
				NotePadScroller.ScrollToVerticalOffset(offset);
		}

		#endregion Undo/Redo

		#region Clipboard

		private void StoreClipboardData()
		{
			// Copies the times and flags of the selected range so a later paste can restore them.
			int start = TextPad.SelectionStart;
			int length = TextPad.SelectionLength;
			clipboardText = TextPad.Text.Substring(start, length);
			clipboardFlags = SessionBase.CurrentNote.CharacterFlags.GetRange(start, length);
			clipboardTimes = SessionBase.CurrentNote.CharacterTimes.GetRange(start, length);
		}

		private void RestoreClipboardData()
		{
			// After a paste the caret follows the pasted text, so the pasted span ends just before
			// it. For example, caret 20 after 5 pasted characters covers indices 15 to 19, and
			// their entries are overwritten with the copied ones. If the clipboard text differs,
			// the snapshot is dropped.
			string text = Clipboard.GetText();
			if (text == clipboardText)
			{
				int caretIndex = TextPad.CaretIndex;
				for (int i = 0; i < clipboardTimes.Count; i++)
				{
					SessionBase.CurrentNote.CharacterTimes[i + (caretIndex - clipboardTimes.Count)] = clipboardTimes[i];
					SessionBase.CurrentNote.CharacterFlags[i + (caretIndex - clipboardTimes.Count)] = clipboardFlags[i];
				}

				UpdateOverlayBoundaries();
				return;
			}

			clipboardText = null;
			clipboardFlags = null;
			clipboardTimes = null;
		}

		protected void CanExecuteClipboardCut(object eventSender, CanExecuteRoutedEventArgs eventArgs)
		{
			IInputElement focused = FocusManager.GetFocusedElement(this);
			// For the ink canvas, cut needs selected strokes; for any other element the standard
			// command's availability is used.
			eventArgs.CanExecute = (focused != InkPad && ApplicationCommands.Cut.CanExecute(null, focused)) ||
				(focused == InkPad && InkPad.GetSelectedStrokes().Count > 0);
		}

		protected void CanExecutePaste(object eventSender, CanExecuteRoutedEventArgs eventArgs)
		{
			IInputElement focused = FocusManager.GetFocusedElement(this);
			eventArgs.CanExecute = (focused != InkPad && ApplicationCommands.Paste.CanExecute(null, focused)) ||
				(focused == InkPad && Clipboard.ContainsData(DataFormats.Xaml));
		}

		protected void OnClipboardCommand(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			IInputElement focused = FocusManager.GetFocusedElement(this);

			if (eventArgs.Command == NonShittyCut)
			{
				if (focused == TextPad)
					StoreClipboardData();
				// Forwarding with parameter true lets OnPreviewExecutedCommand recognise the call
				// and let it through rather than redirecting it again.
				ApplicationCommands.Cut.Execute(true, focused);
				return;
			}

			if (eventArgs.Command == NonShittyCopy)
			{
				if (focused == TextPad)
					StoreClipboardData();
				ApplicationCommands.Copy.Execute(true, focused);
				return;
			}

			if (eventArgs.Command == NonShittyPaste)
			{
				ApplicationCommands.Paste.Execute(true, focused);
				// The times and flags are restored after the standard paste has run, so they
				// overwrite what TextboxModified assigned.
				if (focused == TextPad && clipboardText != null)
					RestoreClipboardData();
			}
			else if (eventArgs.Command == NonShittyDelete)
			{
				ApplicationCommands.Delete.Execute(null, focused);
			}
		}

		protected void OnPreviewExecutedCommand(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			bool isForwarded = false;
			// A bool parameter of true marks a command forwarded by OnClipboardCommand. Anything
			// else counts as a user command.
			if (eventArgs.Parameter is bool)
				isForwarded = (bool)eventArgs.Parameter;

			if (eventArgs.Command == ApplicationCommands.Copy ||
				eventArgs.Command == ApplicationCommands.Cut ||
				eventArgs.Command == ApplicationCommands.Paste)
			{
				if (!isForwarded)
				{
					// A user Cut, Copy or Paste is stopped and reissued as the matching custom
					// command, which stores or restores the time data and then forwards with true.
					eventArgs.Handled = true;

					if (eventArgs.Command == ApplicationCommands.Cut)
						NonShittyCut.Execute(null, (IInputElement)eventSender);
					if (eventArgs.Command == ApplicationCommands.Copy)
						NonShittyCopy.Execute(null, (IInputElement)eventSender);
					if (eventArgs.Command == ApplicationCommands.Paste)
						NonShittyPaste.Execute(null, (IInputElement)eventSender);
				}
			}
		}

		#endregion Clipboard

		#region Search

		protected void OnSearchToggled(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			SearchPanel.Visibility = (SearchPanel.Visibility == Visibility.Visible) ?
				Visibility.Collapsed : Visibility.Visible;

			if (SearchPanel.Visibility != Visibility.Visible)
			{
				// Hiding the panel resets the search result to an empty span at the caret and
				// returns focus to TextPad.
				TextPad.SetSearchResult(TextPad.CaretIndex, 0);
				Keyboard.Focus(TextPad);
			}
		}

		protected void OnFindNext(object eventSender, ExecutedRoutedEventArgs eventArgs)
		{
			if (SearchPanel.Visibility != Visibility.Visible)
				SearchPanel.Visibility = Visibility.Visible;

			// Find Next opens the panel if needed and delegates to the panel's own handler.
			SearchPanel.FindNext_Click(null, null);
		}
		#endregion Search

		#region Audio

		private void OnPlaybackSliderDragStarted(object eventSender, DragStartedEventArgs eventArgs)
		{
			sliderDragging = true;
		}

		private void OnPlaybackSliderDragCompleted(object eventSender, DragCompletedEventArgs eventArgs)
		{
			sliderDragging = false;
		}

		protected void CanExecuteAudioCommand(object eventSender, CanExecuteRoutedEventArgs eventArgs)
		{
			// Audio commands need at least one audio file, and every file must end with one of two
			// extensions from the string table.
			if (SessionBase.AudioFiles.Count == 0)
			{
				eventArgs.CanExecute = false;
				return;
			}

			foreach (string audioFile in SessionBase.AudioFiles)
			{
				if (!audioFile.EndsWith(StringTable.mq(1060277858), StringComparison.CurrentCultureIgnoreCase) &&
					!audioFile.EndsWith(StringTable.mq(1060277030), StringComparison.CurrentCultureIgnoreCase))
				{
					eventArgs.CanExecute = false;
					return;
				}
			}

			eventArgs.CanExecute = true;
		}

		protected void OnTrimAudioExecuted(object eventSender, RoutedEventArgs eventArgs)
		{
			if (recorder.IsRecording())
				StopRecording(null, null);
			if (playlist.IsPlaying())
				OnPauseClicked(null, null);

			TrimAudioWindow trimWindow = new TrimAudioWindow();
			trimWindow.Owner = this;
			if (trimWindow.ShowDialog() != true)
				return;

			double offset = trimWindow.GetPosition();

			MessageBoxResult r = BetterMessageBox.ShowMessageBox(this, StringTable.mq(1060280959), StringTable.mq(1060280743),
				MessageBoxButton.YesNo, MessageBoxImage.Warning);
			if (r == MessageBoxResult.Yes)
			{
				SetBusy(true);
				BackgroundWorker worker = new BackgroundWorker();
				// After confirmation the playlist is disposed and the trim runs on a worker. The
				// playlist and contents are reloaded whether or not it failed.
				playlist.Dispose();

				worker.DoWork += new DoWorkEventHandler((sender, e) =>
				{
					SessionBase.TrimAudio(offset);
				});
				worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((sender, e) =>
				{
					playlist.LoadPathList(SessionBase.AudioFiles);
					SetBusy(false);

					if (e.Error != null)
						ShowErrorMessage(130);

					SetNotepadContent();
					worker.Dispose();
				});

				worker.RunWorkerAsync();
			}
		}

		protected void OnExportAudioExecuted(object eventSender, RoutedEventArgs eventArgs)
		{
			if (recorder.IsRecording())
				StopRecording(null, null);
			if (playlist.IsPlaying())
				OnPauseClicked(null, null);

			SaveFileDialog dlg = new SaveFileDialog();
			dlg.FileName = SessionBase.CurrentNote.Caption;
			dlg.DefaultExt = StringTable.mq(1060277030);
			dlg.Filter = StringTable.mq(1060280721);

			if (!String.IsNullOrEmpty(Settings.Default.OpenAudioPath) && Directory.Exists(Settings.Default.OpenAudioPath))
				dlg.InitialDirectory = Settings.Default.OpenAudioPath;

			Nullable<bool> result = dlg.ShowDialog();
			if (result == true && result.HasValue)
			{
				Settings.Default.OpenAudioPath = Directory.GetParent(dlg.FileName).FullName;
				String filePath = dlg.FileName;

				SetBusy(true);
				BackgroundWorker worker = new BackgroundWorker();

				// The export runs on a worker while busy, with the caption as the suggested file
				// name. An error shows message 129.
				worker.DoWork += new DoWorkEventHandler((sender, e) =>
				{
					SessionBase.ExportAudio(filePath, -1);
				});
				worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((sender, e) =>
				{
					SetBusy(false);

					if (e.Error != null)
						ShowErrorMessage(129);

					worker.Dispose();
				});

				worker.RunWorkerAsync();
			}
		}

		#endregion Audio
	}
}
