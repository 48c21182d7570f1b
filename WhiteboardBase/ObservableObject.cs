using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WhiteboardBase
{
    /// <summary>
    /// Base of the models and services that the views bind to.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Sets the field and raises PropertyChanged when the value really changes.</summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    public class ParamEventArgs<T> : EventArgs
    {
        public ParamEventArgs(T parameter)
        {
            this.Parameter = parameter;
        }

        public T Parameter { get; }
    }

    public delegate void ParamEventHandler<T>(object sender, ParamEventArgs<T> e);
}
