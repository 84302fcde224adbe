/*
 * Backs the WPF training dialog that turns a set of .docx files into a saved document format
 * profile, and lets the user rename or delete an existing profile by name. Documents come in from
 * a file picker or a drop, each becoming a TrainingDocumentViewModel. StartTrainingAsync sends
 * their paths, weights and aggregation options to TrainingService, then copies progress and the
 * result back into bindable properties. SaveProfile then hands the trained profile and its
 * captured branding bytes to FormatProfileService. Each command's CanExecute reads CategoryName,
 * IsTraining, Documents or CanSave, so setters that change these must raise CanExecuteChanged for
 * the affected commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using BelbeTo.Core.Models;
using BelbeTo.Core.Models.AI;
using BelbeTo.Core.Models.Formatting;
using BelbeTo.Core.Services;
using BelbeTo.Core.Services.AI;
using BelbeTo.UI.WPF.Commands;

namespace BelbeTo.UI.WPF.ViewModels
{
    /// <summary>
    /// ViewModel for the AI Training UI.
    /// </summary>
    public class TrainingViewModel : BaseViewModel
    {
        /// <summary>
        /// Persists, loads, lists, renames and deletes profiles; it is also queried on every
        /// rename/delete CanExecute check.
        /// </summary>
        private readonly FormatProfileService _profileService;
        private readonly TrainingService _trainingService;
        /// <summary>
        /// Created fresh for each training run and disposed and nulled in StartTrainingAsync's
        /// finally block, so it is non-null only while a run is active; Cancel and Close use
        /// null-conditional calls for that reason.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        // Captured from a just-trained profile; consumed by SaveProfile.
        // Not exposed to the view.
        private byte[] _trainedBrandingTemplateBytes;

        #region Properties

        /// <summary>
        /// Starts empty rather than null, so CanStartTraining has no name and stays disabled until
        /// the user types one.
        /// </summary>
        private string _categoryName = string.Empty;
        public string CategoryName
        {
            get => _categoryName;
            set
            {
                // Raises CanExecuteChanged only when the value really changed, because the Start,
                // Rename and Delete predicates all read the name; SetProperty returning false
                // skips the refresh.
                if (SetProperty(ref _categoryName, value))
                {
                    StartTrainingCommand.RaiseCanExecuteChanged();
                    RenameProfileCommand.RaiseCanExecuteChanged();
                    DeleteProfileCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private string _description;
        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        private bool _preferRecentDocuments;
        public bool PreferRecentDocuments
        {
            get => _preferRecentDocuments;
            set => SetProperty(ref _preferRecentDocuments, value);
        }

        private bool _captureBranding = true;
        public bool CaptureBranding
        {
            get => _captureBranding;
            set => SetProperty(ref _captureBranding, value);
        }

        /// <summary>
        /// Held as a percentage for the slider; StartTrainingAsync divides it by 100, so 50 becomes
        /// a 0.5 threshold.
        /// </summary>
        private double _minimumConsensusPercent = 50;
        public double MinimumConsensusPercent
        {
            get => _minimumConsensusPercent;
            // Out-of-range input is clamped before storing, e.g. 150 is stored as 100 and -5 as 0.
            set => SetProperty(ref _minimumConsensusPercent, Math.Clamp(value, 0, 100));
        }

        private ObservableCollection<TrainingDocumentViewModel> _documents = new();
        public ObservableCollection<TrainingDocumentViewModel> Documents
        {
            get => _documents;
            set => SetProperty(ref _documents, value);
        }

        /// <summary>
        /// Lists every value of the enum in declaration order, giving the per-document weight
        /// picker its choices.
        /// </summary>
        public IReadOnlyList<DocumentInfluenceLevel> InfluenceLevelOptions { get; } =
            (DocumentInfluenceLevel[])Enum.GetValues(typeof(DocumentInfluenceLevel));

        /// <summary>
        /// Replaced as a whole collection by LoadAvailableProfiles, not edited in place, so the
        /// setter's change notification is what refreshes bindings.
        /// </summary>
        private ObservableCollection<string> _availableProfiles = new();
        public ObservableCollection<string> AvailableProfiles
        {
            get => _availableProfiles;
            set => SetProperty(ref _availableProfiles, value);
        }

        private bool _isTraining;
        public bool IsTraining
        {
            get => _isTraining;
            set
            {
                // Every command whose predicate checks IsTraining is refreshed here, so Start and
                // Rename/Delete are disabled and Cancel enabled for the whole run.
                if (SetProperty(ref _isTraining, value))
                {
                    StartTrainingCommand.RaiseCanExecuteChanged();
                    CancelTrainingCommand.RaiseCanExecuteChanged();
                    RenameProfileCommand.RaiseCanExecuteChanged();
                    DeleteProfileCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The name of the profile that was last trained and saved via SaveProfile -
        /// empty if training was closed without saving.  Tells the caller which profile
        /// to select once the dialog closes; reading CategoryName instead would be stale,
        /// since it only updates when the user actually edits the field.
        /// </summary>
        public string SavedProfileName { get; private set; }

        /// <summary>
        /// Set when an existing profile is renamed from the Name field. The old name was
        /// deleted and the profile re-saved under RenamedToName; the caller uses both to
        /// swap out the stale profile name in the main window dropdown and file list.
        /// </summary>
        public string RenamedFromName { get; private set; }
        /// <summary>
        /// Set together with RenamedFromName only after a rename goes through without an exception;
        /// both stay null if no rename happened.
        /// </summary>
        public string RenamedToName { get; private set; }

        private int _progressPercent;
        public int ProgressPercent
        {
            get => _progressPercent;
            set => SetProperty(ref _progressPercent, value);
        }

        /// <summary>
        /// Overwritten by progress reports, results and errors during a run; CancelTraining also
        /// writes a temporary message here.
        /// </summary>
        private string _statusMessage = Resources.Strings.TrainingStatusReady;
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        // Localized UI strings (view bindings)
        public string WindowTitleTraining => Resources.Strings.WindowTitleTraining;
        public string TrainingHeaderTitle => Resources.Strings.TrainingHeaderTitle;
        public string TrainingHeaderSubtitle => Resources.Strings.TrainingHeaderSubtitle;
        public string LabelProfileName => Resources.Strings.LabelProfileName;
        public string LabelDescription => Resources.Strings.LabelDescription;
        public string HintProfileNameExample => Resources.Strings.HintProfileNameExample;
        public string TextProfileNameHelp => Resources.Strings.TextProfileNameHelp;
        public string HintDescriptionOptional => Resources.Strings.HintDescriptionOptional;
        public string LabelConsensusPercent => Resources.Strings.LabelConsensusPercent;
        public string TooltipConsensusPercent => Resources.Strings.TooltipConsensusPercent;
        public string CheckPreferRecentDocuments => Resources.Strings.CheckPreferRecentDocuments;
        public string TooltipPreferRecentDocuments => Resources.Strings.TooltipPreferRecentDocuments;
        public string CheckCaptureBranding => Resources.Strings.CheckCaptureBranding;
        public string TooltipCaptureBranding => Resources.Strings.TooltipCaptureBranding;
        public string HeaderTrainingDocuments => Resources.Strings.HeaderTrainingDocuments;
        public string TooltipAddTrainingDocuments => Resources.Strings.TooltipAddTrainingDocuments;
        public string LabelWeight => Resources.Strings.LabelWeight;
        public string TooltipDocumentWeight => Resources.Strings.TooltipDocumentWeight;
        public string TooltipQualityScore => Resources.Strings.TooltipQualityScore;
        public string TooltipRemoveTrainingDocument => Resources.Strings.TooltipRemoveTrainingDocument;
        public string TrainingDropHint => Resources.Strings.TrainingDropHint;
        public string TrainingTipPrefix => Resources.Strings.TrainingTipPrefix;
        public string TrainingTipBody => Resources.Strings.TrainingTipBody;
        public string ButtonCloseTraining => Resources.Strings.ButtonCloseTraining;
        public string ButtonCancelTraining => Resources.Strings.ButtonCancelTraining;
        public string ButtonSaveProfile => Resources.Strings.ButtonSaveProfile;
        public string ButtonStartTraining => Resources.Strings.ButtonStartTraining;
        public string TooltipRenameTemplate => Resources.Strings.TooltipRenameTemplate;
        public string TooltipDeleteTemplate => Resources.Strings.TooltipDeleteTemplate;

        private TrainingStatus _trainingStatus = TrainingStatus.Pending;
        public TrainingStatus TrainingStatus
        {
            get => _trainingStatus;
            set
            {
                // IsCompleted, IsFailed and CanSave are computed from this status, so they get
                // their own change notifications whenever it changes.
                if (SetProperty(ref _trainingStatus, value))
                {
                    OnPropertyChanged(nameof(IsCompleted));
                    OnPropertyChanged(nameof(IsFailed));
                    OnPropertyChanged(nameof(CanSave));
                }
            }
        }

        private DocumentFormatProfile _trainedProfile;
        public DocumentFormatProfile TrainedProfile
        {
            get => _trainedProfile;
            set
            {
                // CanSave also depends on the profile being non-null, so assigning or clearing it
                // re-notifies CanSave.
                if (SetProperty(ref _trainedProfile, value))
                    OnPropertyChanged(nameof(CanSave));
            }
        }

        private double _confidenceScore;
        public double ConfidenceScore
        {
            get => _confidenceScore;
            set => SetProperty(ref _confidenceScore, value);
        }

        private long _durationMs;
        public long DurationMs
        {
            get => _durationMs;
            set
            {
                if (SetProperty(ref _durationMs, value))
                    OnPropertyChanged(nameof(DurationText));
            }
        }

        /// <summary>
        /// Formats milliseconds as seconds with one decimal, e.g. 1500 gives "1.5s"; zero or
        /// negative gives an empty string so nothing shows before a run finishes.
        /// </summary>
        public string DurationText => DurationMs > 0 ? $"{DurationMs / 1000.0:F1}s" : string.Empty;

        public bool IsCompleted => TrainingStatus == TrainingStatus.Completed;
        public bool IsFailed => TrainingStatus == TrainingStatus.Failed;
        /// <summary>
        /// A profile alone is not enough: the status must be Completed too, so a result that
        /// carries a profile with another status cannot be saved.
        /// </summary>
        public bool CanSave => TrainedProfile != null && IsCompleted;

        #endregion

        #region Commands

        public RelayCommand AddDocumentsCommand { get; }
        public RelayCommand<TrainingDocumentViewModel> RemoveDocumentCommand { get; }
        public RelayCommand StartTrainingCommand { get; }
        public RelayCommand CancelTrainingCommand { get; }
        public RelayCommand SaveProfileCommand { get; }
        public RelayCommand CloseCommand { get; }
        public RelayCommand RenameProfileCommand { get; }
        public RelayCommand DeleteProfileCommand { get; }

        #endregion

        /// <summary>
        /// Both services are required and null is rejected at once. The constructor then wires each
        /// command to its handler and CanExecute predicate and fills the profile list.
        /// </summary>
        public TrainingViewModel(FormatProfileService profileService, TrainingService trainingService)
        {
            _profileService = profileService ?? throw new ArgumentNullException(nameof(profileService));
            _trainingService = trainingService ?? throw new ArgumentNullException(nameof(trainingService));

            AddDocumentsCommand = new RelayCommand(_ => AddDocuments());
            RemoveDocumentCommand = new RelayCommand<TrainingDocumentViewModel>(RemoveDocument);
            // The async lambda awaits StartTrainingAsync, which catches its own exceptions and
            // resets IsTraining in finally, so failures reach the user as a message box.
            StartTrainingCommand = new RelayCommand(async _ => await StartTrainingAsync(), _ => CanStartTraining());
            CancelTrainingCommand = new RelayCommand(_ => CancelTraining(), _ => IsTraining);
            SaveProfileCommand = new RelayCommand(_ => SaveProfile(), _ => CanSave);
            CloseCommand = new RelayCommand(_ => Close());
            RenameProfileCommand = new RelayCommand(_ => RenameSelectedProfile(), _ => CanRenameOrDeleteSelectedProfile());
            DeleteProfileCommand = new RelayCommand(_ => DeleteSelectedProfile(), _ => CanRenameOrDeleteSelectedProfile());

            LoadAvailableProfiles();
        }

        /// <summary>
        /// Refreshes the list of existing profile names from the service. On any exception it only
        /// logs a warning, leaving the previous list in place.
        /// </summary>
        private void LoadAvailableProfiles()
        {
            try
            {
                AvailableProfiles = new ObservableCollection<string>(_profileService.GetAvailableProfiles());
            }
            catch (Exception ex)
            {
                LoggerFactory.Instance.Warn($"[Training] Failed to load existing profile names: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens a multi-select .docx picker and adds each chosen file not already listed.
        /// Duplicates are found by a case-insensitive path match, so picking the same file twice
        /// adds it once. New entries start as Pending with their file size read from disk.
        /// </summary>
        private void AddDocuments()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select Word Documents",
                Filter = "Word Documents (*.docx)|*.docx",
                Multiselect = true
            };

            if (dialog.ShowDialog() == true)
            {
                foreach (var filename in dialog.FileNames)
                {
                    if (!Documents.Any(d => d.FilePath.Equals(filename, StringComparison.OrdinalIgnoreCase)))
                    {
                        var fileInfo = new FileInfo(filename);
                        Documents.Add(new TrainingDocumentViewModel
                        {
                            FilePath = filename,
                            DisplayName = Path.GetFileName(filename),
                            FileSizeBytes = fileInfo.Length,
                            Status = DocumentStatus.Pending
                        });
                    }
                }
                // Runs after any confirmed selection, even one that added nothing, so the Start
                // button reflects the current document count.
                StartTrainingCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Ignores null and any removal during a run, because StartTrainingAsync pairs on-screen
        /// documents with session documents by index while training.
        /// </summary>
        private void RemoveDocument(TrainingDocumentViewModel doc)
        {
            if (doc != null && !IsTraining)
            {
                Documents.Remove(doc);
                StartTrainingCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Training needs a non-blank name, at least one document and no run already in progress.
        /// </summary>
        private bool CanStartTraining()
        {
            return !IsTraining && !string.IsNullOrWhiteSpace(CategoryName) && Documents.Count > 0;
        }

        /// <summary>
        /// Runs one training pass. It marks the view model busy, builds a session from the listed
        /// file paths, copies per-document weights and links each row to its session document, then
        /// awaits TrainingService with progress reporting and cancellation. The result fills
        /// TrainedProfile, ConfidenceScore, DurationMs, TrainingStatus and the branding bytes, and
        /// a dialog reports Completed or Failed. Any exception marks the run Failed. The finally
        /// block always clears IsTraining and releases the token source.
        /// </summary>
        private async Task StartTrainingAsync()
        {
            try
            {
                // Set first so the Start command disables before any await and the run cannot be
                // started twice.
                IsTraining = true;
                TrainingStatus = TrainingStatus.ExtractingFormats;
                ProgressPercent = 0;
                StatusMessage = Resources.Strings.TrainingStatusInitializing;

                _cancellationTokenSource = new CancellationTokenSource();

                // Create training session
                var filePaths = Documents.Select(d => d.FilePath).ToList();
                // The session is built from Documents in display order; the loop below relies on
                // session.Documents following the same order.
                var session = _trainingService.CreateSession(CategoryName, filePaths,  Description );

                // Update document influence weights
                for (int i = 0; i < session.Documents.Count; i++)
                {
                    // Weights are floored at 0.1 so no document drops out entirely, e.g. a weight
                    // of 0 is sent as 0.1 while 2.0 is sent unchanged.
                    session.Documents[i].Weight = Math.Max(0.1, Documents[i].Weight);
                    // Linking the row to its session document lets the progress callback copy
                    // status, error and quality score back onto each row.
                    Documents[i].SessionDocument = session.Documents[i];
                }

                // Configure aggregation options
                var options = new AggregationOptions
                {
                    MinimumConsensusThreshold = MinimumConsensusPercent / 100.0,
                    ConflictResolution = ConflictResolutionStrategy.MostRecent,
                    UseWeighting = true,
                    PreferRecentDocuments = PreferRecentDocuments,
                    RecencyWeightMultiplier = 1.5
                };

                // Each report is applied through the application Dispatcher, so the bound
                // properties and the Documents loop run on the UI thread.
                var progress = new Progress<TrainingProgress>(p =>
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProgressPercent = p.ProgressPercent;
                        // A report without its own message falls back to the generic processing
                        // text, so the status line never goes blank mid-run.
                        StatusMessage = p.StatusMessage ?? Resources.Strings.TrainingStatusProcessing;
                        TrainingStatus = p.Status;

                        // Update document statuses
                        foreach (var doc in Documents)
                        {
                            if (doc.SessionDocument != null)
                            {
                                doc.Status = doc.SessionDocument.Status;
                                doc.ErrorMessage = doc.SessionDocument.ErrorMessage;
                                doc.QualityScore = doc.SessionDocument.QualityScore;
                            }
                        }
                    });
                });

                // Run training
                var result = await _trainingService.TrainAsync(session, options, progress, _cancellationTokenSource.Token, CaptureBranding);

                // Results are copied even when the run did not complete. Status is assigned after
                // TrainedProfile, and both setters re-notify CanSave.
                TrainedProfile = result.TrainedProfile;
                ConfidenceScore = result.ConfidenceScore;
                DurationMs = result.DurationMs;
                TrainingStatus = result.Status;
                // Kept for SaveProfile, which passes these bytes along with the profile.
                _trainedBrandingTemplateBytes = result.BrandingTemplateBytes;

                // Only Completed and Failed open a dialog; any other returned status just updates
                // the properties and the status line.
                if (result.Status == TrainingStatus.Completed)
                {
                    StatusMessage = $"Training completed successfully in {DurationMs / 1000.0:F1}s";

                    // Show summary
                    var warningText = result.Warnings.Count > 0
                        ? $"\n\nWarning: {string.Join("\n\nWarning: ", result.Warnings)}"
                        : "";

                    // With two warnings "A" and "B", the summary ends with "\n\nWarning:
                    // A\n\nWarning: B", and the dialog uses the warning icon instead of the
                    // information icon.
                    System.Windows.MessageBox.Show(
                        $"Training completed!\n\n" +
                        $"Template: {CategoryName}\n" +
                        $"Documents: {result.SuccessfulDocumentCount}/{result.TotalDocumentCount}\n" +
                        $"Confidence: {ConfidenceScore:P0}\n" +
                        $"Duration: {DurationMs / 1000.0:F1}s" +
                        $"{warningText}",
                        "Training Complete",
                        System.Windows.MessageBoxButton.OK,
                        result.Warnings.Count > 0 ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Information);
                }
                else if (result.Status == TrainingStatus.Failed)
                {
                    StatusMessage = $"Training failed: {result.ErrorMessage}";

                    System.Windows.MessageBox.Show(
                        $"Training failed:\n\n{result.ErrorMessage}",
                        "Training Error",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Covers exceptions from CreateSession, TrainAsync or anything before them,
                // including cancellation surfacing as an exception, and reports them as a failed
                // run.
                TrainingStatus = TrainingStatus.Failed;
                StatusMessage = $"Error: {ex.Message}";

                System.Windows.MessageBox.Show(
                    $"An error occurred during training:\n\n{ex.Message}",
                    "Training Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, so the commands become usable again and the next run gets a
                // new token source.
                IsTraining = false;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Only requests cancellation through the token given to TrainAsync; the run ends when the
        /// service observes it, and StartTrainingAsync's result or catch path then overwrites this
        /// status text.
        /// </summary>
        private void CancelTraining()
        {
            _cancellationTokenSource?.Cancel();
            StatusMessage = "Cancelling training...";
        }

        #region Profile Rename / Delete

        /// <summary>
        /// The name is trimmed before lookup, so " Report " matches a profile named "Report".
        /// </summary>
        private bool CanRenameOrDeleteSelectedProfile()
        {
            // Both require the entered name to resolve to an existing profile,
            // and both are disabled while training is in progress.
            return !IsTraining
                   && !string.IsNullOrWhiteSpace(CategoryName)
                   && _profileService.ProfileExists(CategoryName.Trim());
        }

        /// <summary>
        /// Builds and shows a small modal text prompt and returns the trimmed entry. It returns
        /// null when the user cancels, closes the window or leaves the box blank.
        /// </summary>
        private string PromptForNewName(string title, string promptText, string defaultText)
        {
            // The owner is the window bound to this view model, or the main window if none is
            // bound, so the prompt centres over the training dialog.
            var owner = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
                            .FirstOrDefault(w => ReferenceEquals(w.DataContext, this))
                        ?? System.Windows.Application.Current.MainWindow;

            var textBox = new System.Windows.Controls.TextBox
            {
                Text = defaultText,
                Margin = new System.Windows.Thickness(0, 0, 0, 16),
                MinWidth = 400,
                Height = 32,
                Padding = new System.Windows.Thickness(6, 4, 6, 4),
                Background = System.Windows.Media.Brushes.White,
                Foreground = System.Windows.Media.Brushes.Black,
                BorderBrush = System.Windows.Media.Brushes.Gray
            };

            var dialog = new System.Windows.Window
            {
                Title = title,
                SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                MinWidth = 450,
                MinHeight = 200,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                Owner = owner
            };

            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = promptText,
                Margin = new System.Windows.Thickness(0, 0, 0, 12),
                FontSize = 14,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });
            panel.Children.Add(textBox);

            var buttonPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 6, 0, 0)
            };
            var okButton = new System.Windows.Controls.Button
            {
                Content = "OK",
                Width = 100,
                Height = 36,
                Margin = new System.Windows.Thickness(0, 0, 12, 0),
                IsDefault = true
            };
            // Setting DialogResult is what makes ShowDialog return true; Cancel sets false, and
            // closing via the title bar also yields a non-true result.
            okButton.Click += (s, e) => { dialog.DialogResult = true; dialog.Close(); };
            var cancelButton = new System.Windows.Controls.Button
            {
                Content = "Cancel",
                Width = 100,
                Height = 36,
                IsCancel = true
            };
            cancelButton.Click += (s, e) => { dialog.DialogResult = false; dialog.Close(); };
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            panel.Children.Add(buttonPanel);

            dialog.Content = panel;
            // The default text is selected so typing replaces the old name outright.
            textBox.Focus();
            textBox.SelectAll();

            if (dialog.ShowDialog() != true)
                return null;

            var result = textBox.Text.Trim();
            // A name of only spaces is treated the same as cancelling.
            return string.IsNullOrWhiteSpace(result) ? null : result;
        }

        /// <summary>
        /// Renames the profile named in CategoryName. It loads the profile, sets the new Name and
        /// saves it, offering a local save if the shared save fails. Only after a save to a known
        /// location does it delete the old name. It then clears the service cache, records the
        /// from/to names, reloads the list and points CategoryName at the new name.
        /// </summary>
        private void RenameSelectedProfile()
        {
            var oldName = CategoryName?.Trim();
            if (string.IsNullOrWhiteSpace(oldName) || !_profileService.ProfileExists(oldName))
                return;

            var newName = PromptForNewName(
                "Rename Template",
                $"Enter a new name for '{oldName}':",
                oldName);

            // The comparison ignores case, so renaming "Report" to "report" counts as no change
            // and does nothing.
            if (string.IsNullOrWhiteSpace(newName) ||
                string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase))
                return;

            // Checked before any write so the user can back out of replacing an existing profile
            // with the renamed one.
            if (_profileService.ProfileExists(newName))
            {
                var overwrite = System.Windows.MessageBox.Show(
                    $"A template named '{newName}' already exists. Overwrite it?",
                    "Overwrite Template?",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
                if (overwrite != System.Windows.MessageBoxResult.Yes)
                    return;
            }

            try
            {
                var profile = _profileService.LoadProfile(oldName);
                profile.Name = newName;

                // Write the new name first...
                var saveLocation = _profileService.SaveProfileAs(profile, oldName);
                // Failed means the first save did not land. Declining the local save returns with
                // the old profile untouched and no cache or name changes.
                if (saveLocation == ProfileSaveLocation.Failed)
                {
                    var saveLocal = System.Windows.MessageBox.Show(
                        Resources.Strings.ResourceManager.GetString("EnterpriseStyleSaveLocalPrompt", Resources.Strings.Culture)
                            ?? "Could not write to the shared Enterprise style library (it may be read-only or unreachable). Save this template to your personal local styles folder instead?",
                        Resources.Strings.ResourceManager.GetString("EnterpriseStyleSaveLocalTitle", Resources.Strings.Culture)
                            ?? "Save locally?",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question);
                    if (saveLocal != System.Windows.MessageBoxResult.Yes)
                        return;

                    // Retries with the two boolean flags set, the same pattern SaveProfile uses
                    // with named forceLocal and removeSharedCopy arguments.
                    saveLocation = _profileService.SaveProfileAs(profile, oldName, null, true, true);
                }

                // ...and only retire the old name once the new one is confirmed written.
                if (saveLocation == ProfileSaveLocation.LocalStyles
                    || saveLocation == ProfileSaveLocation.EnterpriseOfficeFolder
                    || saveLocation == ProfileSaveLocation.LocalFallback)
                {
                    _profileService.DeleteProfile(oldName);
                }
                // Cleared before LoadAvailableProfiles so the reloaded list does not come from the
                // service's cache.
                _profileService.ClearCache();

                RenamedFromName = oldName;
                RenamedToName = newName;

                LoadAvailableProfiles();
                // Setting the name also refreshes the Start, Rename and Delete commands through
                // the CategoryName setter.
                CategoryName = newName;

                System.Windows.MessageBox.Show(
                    $"Template '{oldName}' was renamed to '{newName}'.",
                    "Template Renamed",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Failed to rename template:\n\n{ex.Message}",
                    "Rename Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Deletes the profile named in CategoryName after a Yes/No confirmation. A false return
        /// from the service is treated as a permission problem and nothing else changes. On success
        /// it clears the cache, reloads the list and empties the name field.
        /// </summary>
        private void DeleteSelectedProfile()
        {
            var profileName = CategoryName?.Trim();
            if (string.IsNullOrWhiteSpace(profileName) || !_profileService.ProfileExists(profileName))
                return;

            var confirm = System.Windows.MessageBox.Show(
                $"Are you sure you want to permanently delete the '{profileName}' template?\n\nThis action cannot be undone.",
                "Confirm Delete",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            if (confirm != System.Windows.MessageBoxResult.Yes)
                return;

            try
            {
                bool deleted = _profileService.DeleteProfile(profileName);
                if (!deleted)
                {
                    System.Windows.MessageBox.Show(
                        $"Could not delete '{profileName}'. It may only exist in a shared/system location that you do not have permission to modify.",
                        "Cannot Delete",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }

                _profileService.ClearCache();

                LoadAvailableProfiles();
                // Emptying the name makes CanRenameOrDeleteSelectedProfile false, so Rename and
                // Delete disable until another existing name is entered.
                CategoryName = string.Empty;

                System.Windows.MessageBox.Show(
                    $"Template '{profileName}' was deleted.",
                    "Template Deleted",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Failed to delete template:\n\n{ex.Message}",
                    "Delete Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        #endregion

        /// <summary>
        /// Saves the trained profile together with the captured branding bytes. It confirms first
        /// if the name already exists, and offers a local save if the service reports Failed. The
        /// resulting location picks the title and message shown. On any result other than Failed it
        /// records SavedProfileName and closes the window bound to this view model.
        /// </summary>
        private void SaveProfile()
        {
            if (TrainedProfile == null) return;

            // If a profile with the same name already exists, confirm before silently
            // overwriting it (SaveProfile overwrites unconditionally).
            if (_profileService.ProfileExists(TrainedProfile.Name))
            {
                var confirm = System.Windows.MessageBox.Show(
                    $"A template named '{TrainedProfile.Name}' already exists. Save and overwrite it?",
                    "Overwrite Template?",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
                if (confirm != System.Windows.MessageBoxResult.Yes)
                    return;
            }

            try
            {
                // Returns where the profile ended up; the switch below turns that location into
                // the message the user sees.
                var saveLocation = _profileService.SaveProfile(TrainedProfile, _trainedBrandingTemplateBytes);

                if (saveLocation == ProfileSaveLocation.Failed)
                {
                    var saveLocal = System.Windows.MessageBox.Show(
                        Resources.Strings.ResourceManager.GetString("EnterpriseStyleSaveLocalPrompt", Resources.Strings.Culture)
                            ?? "Could not write to the shared Enterprise style library (it may be read-only or unreachable). Save this template to your personal local styles folder instead?",
                        Resources.Strings.ResourceManager.GetString("EnterpriseStyleSaveLocalTitle", Resources.Strings.Culture)
                            ?? "Save locally?",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question);
                    if (saveLocal != System.Windows.MessageBoxResult.Yes)
                        return;

                    // Reached only after the user agrees. Declining returns without recording
                    // SavedProfileName, so the dialog stays open.
                    saveLocation = _profileService.SaveProfile(TrainedProfile, _trainedBrandingTemplateBytes, forceLocal: true, removeSharedCopy: true);
                }

                // The discard arm covers any location not listed, such as LocalStyles, with the
                // generic success message.
                var (title, message) = saveLocation switch
                {
                    ProfileSaveLocation.EnterpriseOfficeFolder
                        => ("Template Published",
                            $"Document template style '{TrainedProfile.Name}' was saved to the shared Enterprise style library.\n\n" +
                            $"You can now use it with:\n" +
                            $"Document template style → {TrainedProfile.Name}"),
                    ProfileSaveLocation.LocalFallback
                        => ("Saved Locally",
                            $"Could not write to the shared style location — you may only have read access there. " +
                            $"Document template style '{TrainedProfile.Name}' was saved to your personal template list instead.\n\n" +
                            $"You can now use it with:\n" +
                            $"Document template style → {TrainedProfile.Name}"),
                    ProfileSaveLocation.Failed
                        => ("Not Saved", "The template was not saved."),
                    _
                        => ("Template Saved",
                            $"Document template style '{TrainedProfile.Name}' saved successfully!\n\n" +
                            $"You can now use it with:\n" +
                            $"Document template style → {TrainedProfile.Name}")
                };

                if (saveLocation == ProfileSaveLocation.Failed)
                {
                    System.Windows.MessageBox.Show(message, title,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
                else
                {
                    System.Windows.MessageBox.Show(message, title,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);

                    // Set only after a successful save; if the user closes without saving it keeps
                    // its previous value.
                    SavedProfileName = TrainedProfile.Name;
                    var window = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
                        .FirstOrDefault(w => ReferenceEquals(w.DataContext, this));
                    window?.Close();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Failed to save template:\n\n{ex.Message}",
                    "Save Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes the window bound to this view model. During a run it first asks for confirmation
        /// and then requests cancellation; it does not wait for training to stop before closing.
        /// </summary>
        private void Close()
        {
            if (IsTraining)
            {
                var confirm = System.Windows.MessageBox.Show(
                    "Training is in progress. Are you sure you want to cancel and close?",
                    "Confirm Close",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);
                if (confirm != System.Windows.MessageBoxResult.Yes)
                    return;

                _cancellationTokenSource?.Cancel();
            }

            var window = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
                .FirstOrDefault(w => ReferenceEquals(w.DataContext, this));
            window?.Close();
        }

        /// <summary>
        /// Adds dropped files, keeping only paths ending in .docx in any case and skipping paths
        /// already listed, with the same case-insensitive match as AddDocuments.
        /// </summary>
        public void AddDocumentsFromDrop(string[] files)
        {
            foreach (var file in files)
            {
                if (file.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) &&
                    !Documents.Any(d => d.FilePath.Equals(file, StringComparison.OrdinalIgnoreCase)))
                {
                    var fileInfo = new FileInfo(file);
                    Documents.Add(new TrainingDocumentViewModel
                    {
                        FilePath = file,
                        DisplayName = Path.GetFileName(file),
                        FileSizeBytes = fileInfo.Length,
                        Status = DocumentStatus.Pending
                    });
                }
            }
            // Refreshed unconditionally, since the drop may have added the first document and made
            // training possible.
            StartTrainingCommand.RaiseCanExecuteChanged();
        }
    }
}
