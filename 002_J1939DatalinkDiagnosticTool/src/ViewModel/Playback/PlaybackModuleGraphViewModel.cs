/*
 * Builds a chart of message timestamp deltas per module from a recorded session held by the
 * playback service. When the view is activated with nothing loaded, each distinct source address
 * and channel pair among the service's modules gets a channel, and that module's recorded samples
 * are appended to the channel's series. A line series is then built for each channel. Leaving
 * playback mode clears the modules and channels on the UI thread, so the next activation reloads
 * everything from the service.
 */
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Visuals.RenderableSeries;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using J1939DatalinkDiagnosticTool.Entities;
using J1939DatalinkDiagnosticTool.Helper;
using J1939DatalinkDiagnosticTool.Recording;
using J1939DatalinkDiagnosticTool.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace J1939DatalinkDiagnosticTool.ViewModel.Playback
{
    public class PlaybackModuleGraphViewModel : ViewModelBase
    {
        private readonly IPlaybackService playbackService;
        private List<SnapshotModule> dataSeries;
        private RelayCommand viewActivatedCommand;
        private ObservableCollection<PlaybackModuleGraphDataChannelViewModel> channelViewModels;
        private string startSelectTime;
        private string endSelectTime;
        private double startSelectTicks;
        private double endSelectTicks;

        public bool IsDataAvailable => DataSeries != null && DataSeries.Count > 0;
        public ObservableCollection<IChartSeriesViewModel> ChartSeries { get; private set; }
        public List<SnapshotModule> DataSeries
        {
            get => dataSeries;
            // Stores a new list made by ToList, so later edits to the caller's list do not show
            // here; null stays null.
            set => Set(ref dataSeries, value?.ToList());
        }
        public ObservableCollection<PlaybackModuleGraphDataChannelViewModel> ChannelViewModels
        {
            get => channelViewModels;
            set => Set(ref channelViewModels, value);
        }
        public RelayCommand ViewActivatedCommand => viewActivatedCommand ?? (viewActivatedCommand = new RelayCommand(OnViewActivated));
        public string StartSelectTime { get => startSelectTime; set => Set(ref startSelectTime, value); }
        public string EndSelectTime { get => endSelectTime; set => Set(ref endSelectTime, value); }
        public double StartSelectTicks
        {
            get => startSelectTicks;
            internal set
            {
                // The value is cut to whole ticks and passed to the formatter in seconds, e.g.
                // 25,000,000 ticks is 2.5 seconds; the end selection converts the same way.
                StartSelectTime = TimeStampFormatting.FormatTimeStamp(TimeSpan.FromTicks((long)value).TotalSeconds, true);
                startSelectTicks = value;
                RaisePropertyChanged("StartSelectTime");
            }
        }
        public double EndSelectTicks
        {
            get => endSelectTicks;
            internal set
            {
                EndSelectTime = TimeStampFormatting.FormatTimeStamp(TimeSpan.FromTicks((long)value).TotalSeconds, true);
                endSelectTicks = value;
                RaisePropertyChanged("EndSelectTime");
            }
        }
        public PlaybackModuleGraphViewModel(IPlaybackService playbackService)
        {
            this.playbackService = playbackService;
            this.playbackService.PlaybackStateChanged += PlaybackService_PlaybackStateChanged;
            DataSeries = new List<SnapshotModule>();
        }

        private void PlaybackService_PlaybackStateChanged(object sender, EventArgs e)
        {
            if (!playbackService.InPlaybackMode)
            {
                CleanupChannels();
            }
        }

        private void CleanupChannels()
        {
            // CheckBeginInvokeOnUI clears at once when called on the UI thread and queues the work
            // otherwise, so the bound collections change only on that thread.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                DataSeries?.Clear();
                ChannelViewModels?.Clear();
            });
        }

        private void OnViewActivated()
        {
            // Data loads once per session. Later activations only re-raise IsDataAvailable, which
            // is computed and raises no change notification of its own.
            if (dataSeries == null || dataSeries.Count == 0)
            {
                SetupChannelViewModels();
                LoadChartSeries();
            }
            RaisePropertyChanged(() => IsDataAvailable);
        }

        private void LoadChartSeries()
        {
            // The private setter raises nothing, so the change notification at the end is what
            // makes the view see the new collection.
            ChartSeries = new ObservableCollection<IChartSeriesViewModel>();
            foreach (PlaybackModuleGraphDataChannelViewModel element in channelViewModels)
            {
                // Each channel gets its own y axis id, which is its position in the list as text,
                // so the third channel uses "2".
                FastLineRenderableSeries fastLineRenderableSeries = new FastLineRenderableSeries
                {
                    AntiAliasing = false,
                    IsDigitalLine = true,
                    SeriesColor = element.SeriesColor,
                    StrokeThickness = 2,
                    YAxisId = channelViewModels.IndexOf(element).ToString()
                };

                ChartSeries.Add(new ChartSeriesViewModel(element.ChannelDataSeries, fastLineRenderableSeries));
            }

            RaisePropertyChanged(() => ChartSeries);
        }

        private void SetupChannelViewModels()
        {
            if (ChannelViewModels != null && ChannelViewModels.Count > 0)
            {
                return;
            }

            // The collection must exist before the loop, because each module add locks on it and
            // appends to it.
            ChannelViewModels = new ObservableCollection<PlaybackModuleGraphDataChannelViewModel>();

            foreach (SnapshotModule module in playbackService.Modules)
            {
                AddModuleAndModuleDataToDataSeries(module);
            }

            RaisePropertyChanged(() => DataSeries);
        }

        private void AddModuleAndModuleDataToDataSeries(SnapshotModule module)
        {
            lock (channelViewModels)
            {
                // Invoke runs synchronously on the UI dispatcher, so a module's channel and its
                // points exist by the time this returns.
                DispatcherHelper.UIDispatcher.Invoke(() =>
                {
                    // SingleOrDefault throws on two matches, and this check keeps one entry per
                    // address and channel pair. A repeated module reuses its existing channel for
                    // its samples.
                    if (DataSeries.SingleOrDefault(o => o.SourceAddress == module.SourceAddress && o.Channel == module.Channel) == null)
                    {
                        AddModuleToDataSeries(module);
                    }

                    PlaybackModuleGraphDataChannelViewModel channelViewModel = ChannelViewModels.SingleOrDefault(o => o.Ecu.SourceAddress == module.SourceAddress && o.Ecu.Channel == module.Channel);

                    if (channelViewModel == null)
                    {
                        return;
                    }

                    // Samples match on a module id that puts the channel above the address byte,
                    // e.g. channel 2 and address 0x17 give (2 << 8) | 0x17 = 535.
                    var list = playbackService.ModulesData.FindAll(data => data.ModuleId == ((module.Channel << 8) | module.SourceAddress));

                    foreach (var data in list)
                    {
                        AppendDataSeriesValue(data.CurrentDateTimeTicks, data, channelViewModel.ChannelDataSeries);
                    }
                });
            }
        }

        private void AppendDataSeriesValue(Int64 xValueNew, SnapshotModuleData ecu, IXyDataSeries<Int64, UInt64> dataseries)
        {
            // An OutOfMemoryException from Append is caught, so that point is dropped and loading
            // continues.
            try
            {
                // X is ticks since the recording start, e.g. a sample at 31,000,000 with a start
                // of 1,000,000 plots at 30,000,000, three seconds in.
                Int64 xValue = xValueNew - playbackService.StartTimestamp;
                dataseries.Append(xValue, ecu.MessageTimeStampDelta);
            }
            catch (OutOfMemoryException)
            {

            }
        }

        private void AddModuleToDataSeries(SnapshotModule module)
        {
            DataSeries.Add(module);
            // Colors wrap by channel count, so after the last color the next channel reuses the
            // first. The x range covers the whole recording, e.g. start 1,000,000 and end
            // 51,000,000 give 0 to 50,000,000.
            PlaybackModuleGraphDataChannelViewModel channelViewModel = new PlaybackModuleGraphDataChannelViewModel(GraphColors.ColorList[channelViewModels.Count % GraphColors.ColorList.Length])
            {
                ChannelName = module.ModuleDescription,
                Ecu = module,
                ChannelUnits = Strings.STR_MESSAGE_DELTA,
                XVisibleRange = new DoubleRange(0, playbackService.EndTimestamp - playbackService.StartTimestamp)
            };

            ChannelViewModels.Add(channelViewModel);
        }
    }
}
