using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TorroNix
{
    /// <summary>
    /// This action delegates all execution to the attached Action. Its useful especially for java script actions
    /// </summary>
    public class DelegateAction : IAction, INotifyPropertyChanged
    {
        /// <summary>
        /// Execute and CanExecute may both be null, which gives an enabled action that does
        /// nothing.
        /// </summary>
        public DelegateAction(string name, Action execute = null, Func<bool> canExecute = null)
        {
            this.Name = name;
            this.Execute = execute;
            this.CanExecute = canExecute;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Name of this action. This name is presented to the user.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// This methods is executed if the user triggers this action.
        /// </summary>
        public Action Execute { get; set; }
        /// <summary>
        /// Queries if the execute event can currently be triggered.
        /// </summary>
        public Func<bool> CanExecute {
            get => this._canExecute;
            set
            {
                // Bindings are told to re-read IsEnabled and PerformAction, since both depend on
                // this delegate.
                this._canExecute = value;
                // Inform System that CanExecute / IsEnabled could have changed
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PerformAction)));
            }
        }

        /// <summary>
        /// Calculates if the item can be clicked
        /// </summary>
        public bool IsEnabled => CanExecute == null || CanExecute();

        /// <summary>
        /// Execute the performAction if setup
        /// </summary>
        public void PerformAction()
        {
            if (this.Execute != null)
            {
                // CanExecute is checked again here, so triggering a disabled action does nothing.
                if (CanExecute == null || CanExecute())
                {
                    this.Execute();
                }
            }
        }

        /// <summary>
        /// Separators are not supported. Always false
        /// </summary>
        public bool IsSeparator => false;

        /// <summary>
        /// Child actions can be specified to render actions as submenus
        /// </summary>
        public IEnumerable<IAction> ChildActions { get; set; }


        private Func<bool> _canExecute = null;
        /// <summary>
        /// Helper property for XAML Style triggers, if performaction is configured.
        /// </summary>
        public bool HasAction => this.Execute != null;
    }
}
