/*
 * Empty view model with only a parameterless constructor, no members.
 */
using GalaSoft.MvvmLight;
using J1939DatalinkDiagnosticTool.Services;

namespace J1939DatalinkDiagnosticTool.ViewModel.Playback
{
    public class PlaybackViewModel : ViewModelBase
    {
        public PlaybackViewModel()
        {
        }
    }
}
