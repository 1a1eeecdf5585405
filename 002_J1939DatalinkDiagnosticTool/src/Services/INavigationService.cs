/*
 * Contract for navigating between view-model screens. NavigateTo returns an instance of the
 * requested type, and previous screens are tracked for going back and can be cleared.
 */
using GalaSoft.MvvmLight;
using J1939DatalinkDiagnosticTool.ViewModel;
using System.Collections.Generic;

namespace J1939DatalinkDiagnosticTool.Services
{
  public interface INavigationService
  {
    bool IsBackButtonVisible { get; set; }
    bool IsHome { get; }
    ViewModelBase PreviouslyDisplayedScreen { get; }
    ViewModelBase CurrentlyDisplayedScreen { get; }
    void ClearNavigationHistory();
    ViewModelBase GetPreviousScreen();
    T NavigateTo<T>() where T : ViewModelBase;
    void StopNavigation(List<CommandViewModel> mainAndSubMenuCommands);
  }
}
