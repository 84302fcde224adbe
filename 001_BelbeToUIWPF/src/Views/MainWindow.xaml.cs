using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using BelbeTo.UI.WPF.ViewModels;
using BelbeTo.UI.WPF.Services;
using MaterialDesignThemes.Wpf;

namespace BelbeTo.UI.WPF.Views
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel;
        private bool _suppressDropZoneClick;

        public MainWindow()
        {
            InitializeComponent();

            _viewModel = new MainViewModel();
            DataContext = _viewModel;

            // Wire up drag-and-drop for the drop zone (defined in XAML)
            var dropZone = FindName("DropZone") as UIElement;
            if (dropZone != null)
            {
                dropZone.Drop += DropZone_Drop;
                dropZone.DragEnter += DropZone_DragEnter;
                dropZone.DragOver += DropZone_DragOver;
                dropZone.DragLeave += DropZone_DragLeave;
                dropZone.MouseLeftButtonUp += DropZone_MouseLeftButtonUp;
            }

            // Wire up Closing event to save settings
            Closing += MainWindow_Closing;

            // Restore window state after it's loaded
            Loaded += async (s, e) =>
            {
                RestoreWindowState();
                await PromptEnterpriseDomainIfNeededAsync();
            };

            // Apply theme when view model changes
            ApplyTheme(_viewModel.IsDarkTheme);
            // Entries already in LogMessages before this subscription are not appended here. They
            // appear only when RebuildLogArea runs.
            _viewModel.LogMessages.CollectionChanged += LogMessages_CollectionChanged;

            // Rebuild log area when theme changes (for proper color contrast)
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;

            // F1 key handler for help
            this.PreviewKeyDown += MainWindow_PreviewKeyDown;

            // Wire PasswordBox for API key entry
            if (FindName("ApiKeyInput") is System.Windows.Controls.PasswordBox apiKeyInput)
            {
                // Sync loaded key into the PasswordBox
                if (!string.IsNullOrEmpty(_viewModel.OpenAiApiKey))
                {
                    // Set only when a key exists. Assigning it fires PasswordChanged, which writes
                    // the same value back to the view model.
                    apiKeyInput.Password = _viewModel.OpenAiApiKey;
                }

                // Save on change
                apiKeyInput.PasswordChanged += (s, e) =>
                {
                    _viewModel.OpenAiApiKey = apiKeyInput.Password;
                };
            }
        }

        private void DropZone_Drop(object sender, DragEventArgs e)
        {
            if (sender is System.Windows.Controls.Border dropZone)
            {
                // Clears the hover visual because after a drop no DragLeave follows.
                dropZone.Tag = null;
            }

            // Set before the file check so that the mouse-up arriving at the end of the same drag
            // gesture does not also open the browse dialog. The flag is cleared by the next
            // mouse-up only.
            _suppressDropZoneClick = true;

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                _viewModel.HandleFileDrop(files);
            }
        }

        private void DropZone_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // If a file was just dropped in this gesture, ignore the synthetic mouse-up.
            if (_suppressDropZoneClick)
            {
                _suppressDropZoneClick = false;
                return;
            }

            // Clicks are ignored while the view model refuses files. The suppress flag has already
            // been consumed by this point.
            if (!_viewModel.CanAcceptFiles)
            {
                return;
            }

            // MouseLeftButtonUp is raised for the left button only, so this check is a guard of no
            // effect for that event.
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // Handled before opening the dialog so that ancestors do not also react to the click.
            e.Handled = true;
            _viewModel.BrowseAndQueueFiles();
        }

        private void DropZone_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                if (sender is System.Windows.Controls.Border border)
                {
                    border.Tag = "DragOver";
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                if (sender is System.Windows.Controls.Border border)
                {
                    // Keep the hover visual stable while dragging over the drop zone.
                    if (border.Tag?.ToString() != "DragOver")
                    {
                        border.Tag = "DragOver";
                    }
                }
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // Marked handled so that the Effects set here are not replaced during bubbling.
            e.Handled = true;
        }

        private void DropZone_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is System.Windows.Controls.Border border)
            {
                var position = e.GetPosition(border);
                // DragLeave also fires when the pointer moves onto a child of the border.
                // Hit-testing the current point tells a real exit from a move inside.
                var hit = border.InputHitTest(position);

                // Ignore transient drag-leave notifications that happen while moving
                // over child elements (Border/TextBlock) inside the drop zone.
                if (hit is null || !IsDescendantOf(hit as DependencyObject, border))
                {
                    border.Tag = null;
                }
            }
            e.Handled = true;
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Save window state before closing
            try
            {
                var isMaximized = WindowState == WindowState.Maximized;
                // When maximized or minimized, Left/Top/Width/Height describe that frame, so
                // RestoreBounds is saved instead. Un-maximizing after a restore then returns to
                // the normal size. Rect.Empty means no restore bounds exist, and the current frame
                // is used.
                var bounds = WindowState != WindowState.Normal && RestoreBounds != Rect.Empty ? RestoreBounds : new Rect(Left, Top, Width, Height);

                var state = new
                {
                    Width = bounds.Width,
                    Height = bounds.Height,
                    Left = bounds.X,
                    Top = bounds.Y,
                    Maximized = isMaximized
                };

                // GetDirectoryName cannot return null for this combined path, so the directory is
                // created before writing.
                var dir = System.IO.Path.GetDirectoryName(_windowStatePath)!;
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(_windowStatePath, Newtonsoft.Json.JsonConvert.SerializeObject(state, Newtonsoft.Json.Formatting.Indented));
                LoggingService.Instance.Info($"Window state saved: {state.Width}x{state.Height} at ({state.Left},{state.Top})");
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Error($"Failed to save window state: {ex.Message}", ex);
            }

            // Also trigger ViewModel settings save (IPC pipe, etc.)
            _viewModel.SaveSettingsOnExit();
        }

        /// <summary>
        /// Kept under LocalApplicationData so that window geometry stays with this machine.
        /// </summary>
        private static readonly string _windowStatePath =
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BelbeToMD", "windowstate.json");

        private void RestoreWindowState()
        {
            var logger = LoggingService.Instance;
            try
            {
                if (!System.IO.File.Exists(_windowStatePath))
                {
                    // One-time migration: if the new file doesn't exist but the old
                    // shared AppData\Roaming file does, copy it into the isolated directory.
                    try
                    {
                        // Runs only when the local file is absent. File.Copy does not overwrite,
                        // and the file was just found missing. Any failure here is swallowed so
                        // that restore can still fall through to defaults.
                        var roamingOld = System.IO.Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "BelbeToMD", "windowstate.json");
                        if (System.IO.File.Exists(roamingOld))
                        {
                            var dir = System.IO.Path.GetDirectoryName(_windowStatePath)!;
                            System.IO.Directory.CreateDirectory(dir);
                            System.IO.File.Copy(roamingOld, _windowStatePath);
                        }
                    }
                    catch { /* Migration is best-effort */ }
                }

                // Checked again because the migration above may have just created the file.
                if (!System.IO.File.Exists(_windowStatePath))
                {
                    logger.Info("No saved window state - using defaults.");
                    return;
                }

                var json = System.IO.File.ReadAllText(_windowStatePath);
                dynamic? state = Newtonsoft.Json.JsonConvert.DeserializeObject(json);
                if (state == null) return;

                // Each cast reads a JSON token by name. A missing or null property throws here,
                // and the outer catch logs it, which leaves the window at its defaults from this
                // point on.
                double width = (double)state.Width;
                double height = (double)state.Height;
                double left = (double)state.Left;
                double top = (double)state.Top;
                bool maximized = (bool)state.Maximized;

                // Non-positive sizes are ignored and keep the XAML size. Left and Top are applied
                // as stored, with no check against the current screen area.
                if (width > 0) this.Width = width;
                if (height > 0) this.Height = height;
                this.Left = left;
                this.Top = top;
                // Maximized is applied after the size and position, so the stored bounds become
                // the restore bounds.
                if (maximized)
                {
                    this.WindowState = WindowState.Maximized;
                }

                logger.Info($"Window state restored: {this.Width}x{this.Height} at ({this.Left},{this.Top})");
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to restore window state: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Load files from command line arguments (called from App.xaml.cs after startup)
        /// </summary>
        public void LoadFilesFromCommandLine(string[] filePaths)
        {
            // Null or empty argument lists are ignored, so the queue is never called with no
            // files.
            if (filePaths == null || filePaths.Length == 0)
                return;

            _viewModel.HandleFileDrop(filePaths);
        }

        /// <summary>
        /// Brings the window to the front and activates it (used when second instance launches)
        /// </summary>
        public void BringToFront()
        {
            if (this.WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
            }

            this.Show();
            this.Activate();
            // Toggling Topmost on and then off raises the window above others without leaving it
            // pinned on top.
            this.Topmost = true;  // Force to front
            this.Topmost = false; // Reset to normal z-order
            this.Focus();
        }

        private void LogMessages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Reset are mirrored. Remove, Replace and Move in LogMessages leave the
            // displayed log unchanged until the next theme rebuild.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && e.NewItems != null)
            {
                // Append individual entries
                foreach (LogEntry entry in e.NewItems)
                {
                    AppendColoredLog(entry);
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                // Clear when collection is cleared
                LogArea.Document.Blocks.Clear();
            }
        }

        /// <summary>
        /// Handles property changes in the ViewModel, specifically theme changes
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.IsDarkTheme))
            {
                // Rebuild logbox with new theme colors
                RebuildLogArea();
            }
        }

        /// <summary>
        /// Rebuilds the entire log area with current theme colors.
        /// Called when theme switches between light and dark.
        /// </summary>
        private void RebuildLogArea()
        {
            if (LogArea == null) return;

            // Dispatcher.Invoke is synchronous, so a background caller waits until the rebuild
            // finishes on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => RebuildLogArea());
                return;
            }

            LogArea.Document.Blocks.Clear();
            foreach (var entry in _viewModel.LogMessages)
            {
                AppendColoredLog(entry, false); // false = don't auto-scroll during rebuild
            }
            
            // Scroll to end after rebuild completes
            Dispatcher.BeginInvoke(new Action(() => LogArea.ScrollToEnd()), 
                System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Appends a colored log entry to the RichTextBox with theme-aware colors.
        /// Colors are optimized for visibility in both light and dark themes.
        /// </summary>
        private void AppendColoredLog(LogEntry entry)
        {
            AppendColoredLog(entry, autoScroll: true);
        }

        /// <summary>
        /// Appends a colored log entry with optional auto-scroll.
        /// Used to prevent rapid scroll calls during theme rebuild.
        /// </summary>
        private void AppendColoredLog(LogEntry entry, bool autoScroll)
        {
            if (LogArea == null) return;

            // Marshal to UI thread if needed
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => AppendColoredLog(entry, autoScroll));
                return;
            }

            bool isDark = _viewModel.IsDarkTheme;
            // Caps the displayed paragraphs, not LogMessages. Each append adds one block and
            // removes at most one. A rebuild over, say, 800 entries therefore ends with the last
            // 500 shown.
            int maxLines = 500;

            // Create paragraph for this log entry
            var paragraph = new System.Windows.Documents.Paragraph();
            paragraph.Margin = new Thickness(0);

            // Timestamp - medium gray, visible in both themes
            var timestampColor = isDark 
                ? System.Windows.Media.Color.FromRgb(0xA0, 0xA0, 0xA0)  // Light gray for dark bg
                : System.Windows.Media.Color.FromRgb(0x42, 0x42, 0x42);  // Dark gray for light bg
            
            // 24-hour time with no date, so entries from different days are not told apart.
            var timestampRun = new System.Windows.Documents.Run($"[{entry.Timestamp:HH:mm:ss}] ")
            {
                Foreground = new System.Windows.Media.SolidColorBrush(timestampColor)
            };
            paragraph.Inlines.Add(timestampRun);
            
            // Level-based color coding - high contrast colors for readability
            System.Windows.Media.Color levelColor;
            switch (entry.Level)
            {
                case LogLevel.Success:
                    // Green - clear visibility on both themes
                    levelColor = isDark 
                        ? System.Windows.Media.Color.FromRgb(0x81, 0xC7, 0x84)  // Light green
                        : System.Windows.Media.Color.FromRgb(0x1B, 0x5E, 0x20);  // Dark green
                    break;
                case LogLevel.Warning:
                    // Orange/amber - clear visibility
                    levelColor = isDark
                        ? System.Windows.Media.Color.FromRgb(0xFF, 0xB7, 0x4D)  // Light orange
                        : System.Windows.Media.Color.FromRgb(0xE6, 0x51, 0x00);  // Dark orange
                    break;
                case LogLevel.Error:
                    // Red - stands out without being too bright
                    levelColor = isDark
                        ? System.Windows.Media.Color.FromRgb(0xEF, 0x53, 0x50)  // Light red
                        : System.Windows.Media.Color.FromRgb(0xB7, 0x1C, 0x1C);  // Dark red
                    break;
                case LogLevel.Info:
                default:
                    // Default level color - light gray on dark, black on light
                    levelColor = isDark
                        ? System.Windows.Media.Color.FromRgb(0xC8, 0xC8, 0xC8)  // Light gray for dark bg
                        : System.Windows.Media.Color.FromRgb(0x00, 0x00, 0x00);  // Black for light bg
                    break;
            }

            // Add level prefix with color
            var levelRun = new System.Windows.Documents.Run($"{entry.Level}: ")
            {
                Foreground = new System.Windows.Media.SolidColorBrush(levelColor),
                FontWeight = System.Windows.FontWeights.Bold
            };
            paragraph.Inlines.Add(levelRun);
            
            // Add message text with color
            // Errors keep the red color; all other messages use the high-contrast text color
            var messageColor = entry.Level == LogLevel.Error 
                ? (isDark 
                    ? System.Windows.Media.Color.FromRgb(0xEF, 0x53, 0x50)  // Light red (same as level)
                    : System.Windows.Media.Color.FromRgb(0xB7, 0x1C, 0x1C))  // Dark red
                : (isDark
                    ? System.Windows.Media.Color.FromRgb(0xEC, 0xEC, 0xEC)  // Very light gray for dark bg
                    : System.Windows.Media.Color.FromRgb(0x00, 0x00, 0x00)); // Black for light bg
            
            var messageRun = new System.Windows.Documents.Run(entry.Message)
            {
                Foreground = new System.Windows.Media.SolidColorBrush(messageColor)
            };
            paragraph.Inlines.Add(messageRun);
            
            // Add paragraph to document
            LogArea.Document.Blocks.Add(paragraph);
            
            // Trim old entries if over max
            if (LogArea.Document.Blocks.Count > maxLines)
            {
                LogArea.Document.Blocks.Remove(LogArea.Document.Blocks.FirstBlock);
            }
            
            // Scroll to end
            if (autoScroll)
            {
                // Queued rather than called directly so the new paragraph is measured first. A
                // burst of appends queues one scroll each.
                Dispatcher.BeginInvoke(new Action(() => LogArea.ScrollToEnd()), 
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        private void ApplyTheme(bool isDarkTheme)
        {
            // Use MaterialDesignThemes.Wpf to switch between light and dark themes.
            // The paletteHelper sets the BaseTheme which drives both MaterialDesign
            // themes and standard WPF controls (TextBlock, Menu, etc.).
            var paletteHelper = new PaletteHelper();
            var theme = paletteHelper.GetTheme();
            theme.SetBaseTheme(isDarkTheme
                ? BaseTheme.Dark
                : BaseTheme.Light);
            paletteHelper.SetTheme(theme);
        }

        /// <summary>
        /// Uses <see cref="VisualTreeHelper"/> parent traversal to check whether
        /// <paramref name="child"/> lives inside <paramref name="parent"/>.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject? child, DependencyObject parent)
        {
            // A null hit target counts as outside, so the hover visual is cleared.
            if (child == null) return false;

            var current = child;
            while (current != null)
            {
                if (current == parent) return true;
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        /// <summary>
        /// Handles F1 key press to open context-sensitive help.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                // Handled in the preview phase so that the focused control never receives F1
                // itself.
                e.Handled = true;

                // Try to determine which control is currently focused
                var focusedElement = Keyboard.FocusedElement as System.Windows.FrameworkElement;
                string? sectionId = null;

                if (focusedElement != null)
                {
                    sectionId = HelpService.GetHelpSectionForControl(focusedElement.Name);
                }

                // If no specific control, check the parent tab container
                if (string.IsNullOrEmpty(sectionId) && focusedElement != null)
                {
                    // Walks visual ancestors until one has a name mapped to a help section. The
                    // walk stops at the first non-FrameworkElement parent. sectionId can stay
                    // null, and that null is passed to OpenHelp.
                    var parent = VisualTreeHelper.GetParent(focusedElement) as System.Windows.FrameworkElement;
                    while (parent != null && string.IsNullOrEmpty(sectionId))
                    {
                        sectionId = HelpService.GetHelpSectionForControl(parent.Name);
                        parent = VisualTreeHelper.GetParent(parent) as System.Windows.FrameworkElement;
                    }
                }

                HelpService.OpenHelp(sectionId);
            }
        }

        private async Task PromptEnterpriseDomainIfNeededAsync()
        {
            try
            {
                var licenseManager = App.LicenseManager;
                if (licenseManager is null || !licenseManager.NeedsEnterpriseDomainPrompt())
                {
                    return;
                }

                var dialog = new EnterpriseDomainDialog { Owner = this };
                // A cancelled dialog or a blank domain still refreshes the licence state and
                // badge, so the prompt's pending state is re-evaluated.
                if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.EnteredDomain))
                {
                    await licenseManager.EnsureLicenseStateAsync();
                    _viewModel.RefreshLicenseBadge();
                    return;
                }

                var (success, message) = await licenseManager.TryActivateEnterpriseLicenseFileAsync(dialog.EnteredDomain);
                var title = BelbeTo.UI.WPF.Resources.Strings.WindowTitleEnterpriseDomain;
                // Refreshed whether or not activation succeeded, so the badge always reflects the
                // state after the attempt.
                await licenseManager.EnsureLicenseStateAsync();
                _viewModel.RefreshLicenseBadge();

                if (success)
                {
                    System.Windows.MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    this,
                    $"{BelbeTo.UI.WPF.Resources.Strings.MessageEnterpriseLicenseFailed}\n\n{ex.Message}",
                    BelbeTo.UI.WPF.Resources.Strings.WindowTitleEnterpriseDomain,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
