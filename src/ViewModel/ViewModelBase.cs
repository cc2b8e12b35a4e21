/*
 * Base for view models that raise PropertyChanged with the given property name so that WPF
 * bindings refresh.
 */
using System.ComponentModel;

namespace dalroren.ViewModel
{
    class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
