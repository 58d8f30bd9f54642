using System.ComponentModel;

namespace norvilor.BTApp.Frontend.ViewModel.Base
{
    /// <summary>
    /// Base of all view models: raises property changes for the bindings.
    /// </summary>
    public abstract class VMBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
