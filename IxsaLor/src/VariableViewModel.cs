/*
 * Wraps a shared variable for the view and exposes a command that writes true into it. The command
 * is built from a captured wrapper around the private IsBooleanButton flag, and that flag is set
 * once in the constructor from the variable's type and write-only setting.
 */
namespace IxsaLor {
    using FrameworkExtensions;
    using System.ComponentModel;
    using System.Windows.Input;

    public class VariableViewModel : INotifyPropertyChanged
    {
        #region Fields

        bool isBooleanButton;

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Constructors

        internal VariableViewModel(ISharedVariable variable)
        {
            Variable = variable;

            // Captured before the command is created, because the command on the next line is
            // constructed from this wrapper.
            IsBooleanButtonProperty = Property.Capture(this, () => IsBooleanButton);
            BooleanButtonCommand    = new Command(StampBool, IsBooleanButtonProperty);
            IsBooleanButton         = Variable.Definition.Type == VariableTypeCode.Boolean && Variable.Definition.IsWriteOnly;
            // IsBooleanButton set to TRUE only if the variable is a write-only boolean.
        }

        #endregion

        #region Properties

        public ISharedVariable Variable              { get; private set; }
        public ICommand        BooleanButtonCommand  { get; private set; }
        Property<bool>         IsBooleanButtonProperty { get; set; }

        #endregion


        #region Properties

        bool IsBooleanButton             {
            get { return isBooleanButton; }
            set
            {
                Property.Set(ref isBooleanButton, value, OnPropertyChanged);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Always writes true, so the button acts as a trigger rather than a toggle.
        /// </summary>
        void StampBool()
        {
            (Variable as SharedVariable<bool>).Value = true;
        }

        /// <summary>
        /// Passed to Property.Set as the callback that raises PropertyChanged with the changed
        /// property's name.
        /// </summary>
        void OnPropertyChanged(string propertyName) => PropertyChanged.Fire(this, propertyName);

        #endregion
    }
}
