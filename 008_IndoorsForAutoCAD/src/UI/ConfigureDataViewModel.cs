namespace IndoorsForAutoCAD.UI
{
    using System;
    using System.Windows.Input;
    using Common;

    /// <summary>
    /// The configure dialog: its tabs edit the drawing's layer configuration, which Apply saves
    /// once every tab is valid.
    /// </summary>
    public class ConfigureDataViewModel : IDisposable
    {
        public event EventHandler OnRequestClose;
        private LayerConfiguration _configuration;

        public ConfigureDataViewModel()
        {
            _configuration = LayerConfiguration.Load() ?? new LayerConfiguration();
            UnitBoundaries = new UnitBoundariesViewModel(_configuration);
            UnitNames = new UnitNamesViewModel(_configuration);
        }

        public UnitBoundariesViewModel UnitBoundaries { get; }
        public UnitNamesViewModel UnitNames { get; }

        /// <summary>
        /// Detaches both tabs when the dialog has closed.
        /// </summary>
        public void Dispose()
        {
            UnitBoundaries.Dispose();
            UnitNames.Dispose();
        }

        public ICommand ApplyCommand => new RelayCommand(_ => Apply());
        public ICommand CancelCommand => new RelayCommand(_ => OnRequestClose?.Invoke(this, EventArgs.Empty));

        private void Apply()
        {
            if (!UnitBoundaries.ValidateControl() || !UnitNames.ValidateControl())
                return;

            UnitBoundaries.UpdateConfiguration(ref _configuration);
            UnitNames.UpdateConfiguration(ref _configuration);
            _configuration.Save();
            OnRequestClose?.Invoke(this, EventArgs.Empty);
        }
    }
}
