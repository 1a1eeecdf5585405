/*
 * A node in a tree of commands for navigation, with a command, a text, a type used as its
 * selection identity, and optional child nodes. Selection is kept exclusive through the MvvmLight
 * Messenger. When a node becomes selected it broadcasts itself, and every registered node whose
 * CommandType differs clears its own selection. Registration happens in the constructor and lasts
 * until UnregisterCommand is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

namespace J1939DatalinkDiagnosticTool.ViewModel
{
    /// <summary>
    /// Aggregates commands in a bindable tree structure.
    /// </summary>
    public class CommandViewModel : ViewModelBase
    {
        #region Fields
        private bool isCurrentSelection;
        private bool showSubCommands;
        private bool isVisible;
        private bool showWarning;
        private ObservableCollection<CommandViewModel> subCommands;
        #endregion
        #region Constructor

        public CommandViewModel(Type commandType, ICommand command, string text)
            : this(commandType, command, text, null)
        {
        }

        /// <summary>
        /// Chains to the main constructor and then sets IsVisible. The other overloads leave it
        /// false, so their ShowSubCommands reads false until IsVisible is set.
        /// </summary>
        public CommandViewModel(Type commandType, ICommand command, string text, bool visible)
            : this(commandType, command, text, null)
        {
            IsVisible = visible;
        }

        public CommandViewModel(Type commandType, ICommand command, string description, List<CommandViewModel> subCommands)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            CommandType = commandType;
            Command = command;
            Description = description;
            // A null list gives an empty collection, so SubCommands is never null after
            // construction.
            SubCommands = new ObservableCollection<CommandViewModel>(subCommands ?? new List<CommandViewModel>());

            // Each node subscribes to every CommandViewModel sent on the default Messenger,
            // including ones it sends itself.
            Messenger.Default.Register<CommandViewModel>(this, OnSelectionChanged);
        }

        #endregion
        #region Properties
        public ObservableCollection<CommandViewModel> SubCommands
        {
            get { return subCommands; }
            private set { Set(ref subCommands, value); }
        }

        public ICommand Command { get; private set; }

        public string Description { get; private set; }

        public Type CommandType { get; private set; }

        public bool IsCurrentSelection
        {
            get { return isCurrentSelection; }
            set
            {
                if (value != this.isCurrentSelection)
                {
                    if (value == true)
                    {
                        // The broadcast happens before the field is set. The sender's own handler
                        // compares equal types and leaves it unchanged, and nodes that share its
                        // CommandType also keep their state. Setting false broadcasts nothing.
                        Messenger.Default.Send(this);
                    }
                    this.isCurrentSelection = value;
                    RaisePropertyChanged(() => IsCurrentSelection);
                }
            }
        }

        public bool ShowSubCommands
        {
            // Returns true only when the node is both expanded and visible. For example,
            // showSubCommands true with isVisible false reads false.
            get { return showSubCommands && isVisible; }
            set { Set(ref showSubCommands, value); }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set
            {                
                // ShowSubCommands reads isVisible, so its bindings are told of the change too.
                if (Set(ref isVisible, value))
                {
                    RaisePropertyChanged(() => ShowSubCommands);
                }
            }
        }

        public bool ShowWarning
        {
            get { return showWarning; }
            set { Set(ref showWarning, value); }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Unregister the CommandViewModel from the messenger. This is only supposed to be called
        /// from the ViewModel that manages CommandViewModels
        /// </summary>
        public void UnregisterCommand()
        {
            // After this call, selection broadcasts from other nodes no longer reach this node.
            Messenger.Default.Unregister<CommandViewModel>(this);
        }

        public override string ToString()
        {
            return string.Format("CommandType={0}, Description='{1}', IsVisible={2}, IsCurrentSelection={3}, ShowSubCommands={4}",
                CommandType.Name, Description, IsVisible, IsCurrentSelection, ShowSubCommands);
        }
        #endregion
        #region Event Handler
        private void OnSelectionChanged(CommandViewModel viewModel)
        {
            // Only nodes of a different CommandType are deselected, so nodes that share a type can
            // be selected together.
            if (viewModel.CommandType != CommandType)
            {
                IsCurrentSelection = false;
            }
        }
        #endregion
    }
}
