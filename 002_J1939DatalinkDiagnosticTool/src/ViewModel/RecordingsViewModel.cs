/*
 * Lists recordings (*.rec files) from the recordings folder that the settings view model held at
 * construction. Each file is shown with header data read by a Reader, newest first. Activating the
 * view rebuilds the list while busy and playback notifications go out through the MVVM Light
 * messenger. Selecting a file raises FileSelectionChanged with a display title. Deleting asks for
 * confirmation through a DialogMessage, deletes the file in the reply callback and then refreshes
 * the list.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Recording;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace J1939DatalinkDiagnosticTool.ViewModel
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class RecordingsViewModel : ViewModelBase
    {
        private RelayCommand viewActivatedCommand;
        private RelayCommand viewDeactivatedCommand;
        private RelayCommand deleteFileCommand;

        /// <summary>
        /// Raised only for a non-null selection that differs from the previous one, carrying the
        /// formatted recording title.
        /// </summary>
        public event EventHandler<StringEventArgs> FileSelectionChanged;

        public RelayCommand ViewActivatedCommand
        {
            get
            {
                // Commands are created lazily on first access, and the same instance is returned
                // after that.
                return viewActivatedCommand ?? (viewActivatedCommand = new RelayCommand(OnViewActivated));
            }
        }

        public RelayCommand ViewDeactivatedCommand
        {
            get
            {
                return viewDeactivatedCommand ?? (viewDeactivatedCommand = new RelayCommand(OnViewDeactivated));
            }
        }

        public RelayCommand DeleteFileCommand
        {
            get
            {
                return deleteFileCommand ?? (deleteFileCommand = new RelayCommand(DeleteFile));
            }
        }

        public ObservableCollection<IRecordingFileInfo> RecordingsFiles
        {
            get
            {
                return recordingsFiles;
            }
            set
            {
                if (Set(ref recordingsFiles, value))
                {
                    RaisePropertyChanged(() => RecordingsFiles);
                }
            }
        }

        public IRecordingFileInfo SelectedFile
        {
            get
            {
                return selectedFile;
            }
            set
            {
                if (Set(ref selectedFile, value))
                {
                    if (value != null)
                    {
                        // Every occurrence of the prefix and of ".rec" is removed, not just the
                        // leading and trailing ones, so "Recording_CCBDT_test1.rec" becomes
                        // "test1" before it is placed into the STR_RECORDING format.
                        var recName = value?.FileInformation.Name.Replace("Recording_CCBDT_", string.Empty).Replace(".rec", string.Empty);
                        FileSelectionChanged?.Invoke(this, new StringEventArgs(string.Format(Strings.STR_RECORDING, recName)));
                    }
                }
            }
        }

        public ObservableCollection<IRecordingFileInfo> recordingsFiles = new ObservableCollection<IRecordingFileInfo>();
        private string recordingsLocation;
        private IRecordingFileInfo selectedFile;

        /// <summary>
        /// Initializes a new instance of the RecordingsViewModel class.
        /// </summary>
        public RecordingsViewModel()
        {
            // The folder is copied once here; later changes to the settings folder are not picked
            // up by this instance.
            var settingsViewModel = ViewModelLocator.SettingsViewModel;
            recordingsLocation = settingsViewModel.RecordingsLocation;
        }

        private void OnViewDeactivated()
        {
        }

        private void OnViewActivated()
        {
            RefreshFileList();
        }

        /// <summary>
        /// Async void, so callers continue as soon as the first await is reached and any exception
        /// is not returned to them.
        /// </summary>
        private async void RefreshFileList()
        {
            MessengerInstance.Send(new NotificationMessage<string>(Strings.LoadingRecordingFiles, NotificationTokens.ShowBusyMessage));
            // The collection is cleared on the UI thread before the slower directory scan starts,
            // so the view empties straight away.
            DispatcherHelper.CheckBeginInvokeOnUI(() => { RecordingsFiles.Clear(); });
            var fileList = await GetFileList();
            using (var snapshotReader = new Reader())
            {
                // Status text from the reader while it reads headers is forwarded as busy messages
                // by OnLoadDataStatusChanged.
                snapshotReader.LoadDataStatusChanged += OnLoadDataStatusChanged;
                // Header reading and adding run on the UI thread because RecordingsFiles is bound
                // to the view; files are added in the newest-first order from GetFileList.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        foreach (var rec in fileList)
                        {
                            var header = snapshotReader.GetHeaderInfo(rec);
                            RecordingsFiles.Add(new RecordingFileInfo(new FileInfo(rec), header));
                        }

                        RaisePropertyChanged(() => RecordingsFiles);
                    });
            }

            // Playback buttons are enabled and the busy message hidden once the list is rebuilt,
            // whether or not any files were found.
            Messenger.Default.Send(new NotificationMessage(NotificationTokens.EnablePlaybackButtons));
            Messenger.Default.Send(new NotificationMessage<string>(string.Empty, NotificationTokens.HideBusyMessage));
        }

        private void OnLoadDataStatusChanged(object sender, StringEventArgs e)
        {
            // An empty or null status string means loading finished, so it hides the busy message
            // instead of showing an empty one.
            if (string.IsNullOrEmpty(e.DisplayString))
            {
                MessengerInstance.Send(new NotificationMessage<string>(e.DisplayString, NotificationTokens.HideBusyMessage));
                return;
            }

            MessengerInstance.Send(new NotificationMessage<string>(e.DisplayString, NotificationTokens.ShowBusyMessage));
        }

        /// <summary>
        /// Only *.rec files directly inside the folder are listed; subfolders are not searched.
        /// A folder that does not exist lists nothing.
        /// </summary>
        private async Task<List<string>> GetFileList()
        {
            var fileList = new List<string>();
            // The directory check and scan run on a thread pool thread; fileList stays empty when
            // the folder does not exist.
            await Task.Run(() =>
            {
                if (Directory.Exists(recordingsLocation))
                {
                    fileList = new List<string>(Directory.GetFiles(recordingsLocation, @"*.rec"));
                }
                return;
            });
            //sort list
            fileList.Sort((file1, file2) =>
            {
                var f1 = new FileInfo(file1);
                var f2 = new FileInfo(file2);
                // Comparing f2 to f1 gives descending creation time, so a file created at 11:00
                // sorts before one created at 10:00.
                return f2.CreationTimeUtc.CompareTo(f1.CreationTimeUtc);
            });

            // The caller gets a new list rather than the one sorted here.
            return new List<string>(fileList);
        }

        /// <summary>
        /// Only asks for confirmation; the deletion itself happens in MessageBoxCallback when the
        /// user answers.
        /// </summary>
        internal void DeleteFile()
        {
            if (SelectedFile == null)
            {
                return;
            }

            if (!File.Exists(SelectedFile.FileInformation.FullName))
            {
                return;
            }

            // MessageBoxCallback is attached as this message's reply handler, and the Yes/No
            // buttons decide what result it receives.
            var dialogMessage = new DialogMessage(Strings.AreYouSure + " " + SelectedFile.FileInformation.Name, MessageBoxCallback)
            {
                Button = MessageBoxButton.YesNo,
                Icon = MessageBoxImage.Question
            };

            Messenger.Default.Send(dialogMessage);
        }

        private void MessageBoxCallback(MessageBoxResult result)
        {
            // Any answer other than Yes leaves the file and the list untouched.
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                File.Delete(SelectedFile.FileInformation.FullName);
            }
            catch (Exception ex)
            {
                // On failure the error dialog shows the full path and the exception message, and
                // the list is not refreshed.
                Messenger.Default.Send(new DialogMessage(Strings.CouldNotDelete + @": " + SelectedFile.FileInformation.FullName + Environment.NewLine + Strings.Exception + @": " + ex.Message, null)
                {
                    Icon = MessageBoxImage.Hand
                });
                return;
            }

            Messenger.Default.Send(new DialogMessage(Strings.FileDeleted + @": " + SelectedFile.FileInformation.FullName, null)
            {
                Icon = MessageBoxImage.Exclamation
            });

            // The rebuilt list no longer contains the deleted file.
            RefreshFileList();
        }
    }
}
