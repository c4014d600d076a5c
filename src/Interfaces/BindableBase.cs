using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IDEA.MVVM
{
    /// <summary>
    /// Base of the application's bindable models: raises PropertyChanged when a property takes a
    /// new value.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
