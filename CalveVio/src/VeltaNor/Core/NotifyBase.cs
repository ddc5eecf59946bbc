/*
 * Base class for change-notifying objects; OnPropertyChanged raises PropertyChanged, defaulting
 * the property name to the calling member through CallerMemberName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VeltaNor.Core
{
    public abstract class NotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
