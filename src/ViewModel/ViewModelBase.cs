/*
 * The base of every view model: a display name, property change notification for the bindings
 * (raised from the comms threads too) and disposal through the virtual OnDispose.
 */
using System;
using System.ComponentModel;

namespace NimbusConfigurator.ViewModel
{
    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        public string DisplayName { get; protected set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string sPropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(sPropertyName));
        }

        public void Dispose()
        {
            OnDispose();
        }

        protected virtual void OnDispose()
        {
        }
    }
}
