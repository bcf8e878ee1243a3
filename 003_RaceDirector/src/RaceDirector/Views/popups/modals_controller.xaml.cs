/*
 * Shows a dialog that captures a controller button for one action and warns when that button is
 * already bound to a different action on the same device. The constructor takes the action's
 * display name from its ActionNameAttribute. If the current binding already has a button, it shows
 * that binding; otherwise it starts listening for a press right away. Every assignment to
 * PressedButton reruns the conflict check against the supplied bindings, which updates HasConflict
 * and the conflicting action's name for the view. Reset clears the binding and listens again, and
 * Confirm closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using static RaceDirector.Classes.DirectInputManager;
using Action = RaceDirector.Classes.DirectInputManager.Action;

namespace RaceDirector.Views.popups
{
    public partial class Modals_Controller : Window, INotifyPropertyChanged
    {
        private readonly Action _action;
        private readonly ControllerBinding _originalBinding;
        /// <summary>
        /// Never null after construction, because a null argument is replaced by an empty list.
        /// </summary>
        private readonly List<ControllerBinding>? _deviceButtonActions;
        private string _actionName;
        public string ActionName
        {
            get => _actionName;
            set
            {
                _actionName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActionName)));
            }
        }
        public event PropertyChangedEventHandler? PropertyChanged;

        private ControllerBinding? _pressedButton;
        public ControllerBinding? PressedButton
        {
            get => _pressedButton;
            set
            {
                _pressedButton = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PressedButton)));
                // The conflict state is recomputed on every change, including a change to null,
                // which simply clears the flags.
                CheckForConflict();
            }
        }

        private bool _hasConflict;
        public bool HasConflict
        {
            get => _hasConflict;
            set
            {
                _hasConflict = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasConflict)));
            }
        }

        private string? _conflictingActionName;
        public string? ConflictingActionName
        {
            get => _conflictingActionName;
            set
            {
                _conflictingActionName = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConflictingActionName)));
            }
        }

        private Action? _conflictingAction;
        public Action? ConflictingAction
        {
            get => _conflictingAction;
            set
            {
                _conflictingAction = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConflictingAction)));
            }
        }

        public Modals_Controller(Action action, ControllerBinding? currentBinding, List<ControllerBinding>? deviceButtonActions = null)
        {
            InitializeComponent();
            _action = action;
            _originalBinding = currentBinding;
            _deviceButtonActions = deviceButtonActions ?? new List<ControllerBinding>();
            // Every Action value passed in must carry an ActionNameAttribute on its enum field,
            // because indexing [0] throws when the attribute is missing.
            ActionName = ((ActionNameAttribute)_action.GetType().GetField(_action.ToString()).GetCustomAttributes(typeof(ActionNameAttribute), false)[0]).ActionName;
            SourceInitialized += OnModalSourceInitialized;
            Loaded += OnModalLoaded;
            // A binding without a button counts as unbound, so detection starts as soon as the
            // dialog is built.
            if (currentBinding?.Button != null)
            {
                PressedButton = currentBinding;
            }
            else
            {
                StartButtonDetection();
            }
        }

        private void OnModalSourceInitialized(object sender, EventArgs e)
        {
            if (Owner != null)
            {
                // Takes the owner's size and position so the modal covers the owner window
                // exactly.
                Width = Owner.ActualWidth;
                Height = Owner.ActualHeight;
                Left = Owner.Left;
                Top = Owner.Top;
            }
        }

        private void OnModalLoaded(object sender, RoutedEventArgs e)
        {
            if (Owner != null) return;
        }

        private void Close(object sender, ExecutedRoutedEventArgs e)
        {
            // The result is marked false only when nothing was captured, so closing with a button
            // shown does not mark it as declined.
            if (PressedButton == null) DialogResult = false;
            Close();
        }

        private void Confirm(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Reset(object sender, RoutedEventArgs e)
        {
            StartButtonDetection();
        }

        private async void StartButtonDetection()
        {
            // Clearing first resets the shown button and any conflict warning while waiting. The
            // awaited detection result then replaces it and triggers a fresh conflict check.
            PressedButton = null;
            PressedButton = await DetectButtonAll(_action);
        }

        private void CheckForConflict()
        {
            HasConflict = false;
            ConflictingAction = null;
            ConflictingActionName = null;
            if (PressedButton == null || _deviceButtonActions == null || _deviceButtonActions.Count == 0) return;
            // A conflict needs the same device Guid and the same button but a different action, so
            // rebinding an action to its own button is not flagged. Only the first match is
            // reported.
            var conflict = _deviceButtonActions.FirstOrDefault(b => b.Action != _action && b.Button == PressedButton.Button && b.Guid == PressedButton.Guid);
            if (conflict != null)
            {
                HasConflict = true;
                ConflictingAction = conflict.Action;
                var fieldInfo = conflict.Action.GetType().GetField(conflict.Action.ToString());
                if (fieldInfo != null)
                {
                    var actionNameAttr = (ActionNameAttribute?)fieldInfo.GetCustomAttributes(typeof(ActionNameAttribute), false).FirstOrDefault();
                    // Falls back to the enum member's name when the conflicting action has no
                    // ActionNameAttribute.
                    ConflictingActionName = actionNameAttr?.ActionName ?? conflict.Action.ToString();
                }
            }
        }
    }
}
