/*
 * Tracks which view model is shown and keeps a stack of earlier ones for back navigation. The back
 * button shows on every screen except module statistics, which counts as home. NavigateTo pushes
 * the current screen and switches to one resolved from the service locator; GetPreviousScreen pops
 * the last pushed screen and makes it current again.
 */
using GalaSoft.MvvmLight;
using J1939DatalinkDiagnosticTool.ViewModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace J1939DatalinkDiagnosticTool.Services
{
    internal class NavigationService : INavigationService
    {
        /// <summary>
        /// May hold null: the first NavigateTo pushes the current screen while it is still null.
        /// </summary>
        private ConcurrentStack<ViewModelBase> previousViewModelBaseStack = new ConcurrentStack<ViewModelBase>();

        public bool IsBackButtonVisible { get; set; }

        public ViewModelBase PreviouslyDisplayedScreen { get; private set; }

        public ViewModelBase CurrentlyDisplayedScreen { get; private set; }

        public bool IsHome => this.CurrentlyDisplayedScreen is ModuleStatisticsViewModel;

        /// <summary>
        /// Pops at most one entry. An empty stack or a popped null returns null and leaves the
        /// current and previous screens as they were.
        /// </summary>
        public ViewModelBase GetPreviousScreen()
        {
            ViewModelBase lastScreen = null;

            bool loopComplete = false;
            while (!loopComplete)
            {
                loopComplete = true;
                this.previousViewModelBaseStack.TryPop(out lastScreen);
                if (lastScreen != null)
                {
                    loopComplete = true;
                    this.PreviouslyDisplayedScreen = this.CurrentlyDisplayedScreen;
                    this.CurrentlyDisplayedScreen = lastScreen;
                    this.IsBackButtonVisible = !this.IsHome;
                }
            }

            return lastScreen;
        }

        public void ClearNavigationHistory()
        {
            // Only the back stack and the previous screen are cleared; the current screen and the
            // back button state stay.
            this.previousViewModelBaseStack.Clear();
            this.PreviouslyDisplayedScreen = null;
        }

        public void StopNavigation(List<CommandViewModel> mainAndSubMenuCommands)
        {
            // Finds the menu command whose CommandType equals the type of the current screen and
            // marks it as the current selection.
            var menuItem = mainAndSubMenuCommands.Where(o => o.CommandType == this.CurrentlyDisplayedScreen?.GetType()).FirstOrDefault();
            menuItem.IsCurrentSelection = true;
        }

        public T NavigateTo<T>() where T : ViewModelBase
        {
            // The service locator gives the instance; the previous screen is recorded and pushed
            // onto the back stack.
            var instance = CommonServiceLocator.ServiceLocator.Current.GetInstance<T>();

            this.previousViewModelBaseStack.Push(this.CurrentlyDisplayedScreen);
            this.PreviouslyDisplayedScreen = this.CurrentlyDisplayedScreen;
            this.CurrentlyDisplayedScreen = instance;
            this.IsBackButtonVisible = !this.IsHome;

            return instance;
        }
    }
}
