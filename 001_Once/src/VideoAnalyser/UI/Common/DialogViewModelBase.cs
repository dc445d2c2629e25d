/*
 * Gives dialog view models property and collection change notifications, and a Close method that
 * asks the application's dialog service to close this instance.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Once.VideoAnalyser.Infrastructure.Logging;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.UI.Core;
 
namespace Once.VideoAnalyser.UI.Common
{
    public class DialogViewModelBase
        : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public ILogger<ViewModelBase> Logger;

        protected bool SetProperty<T>(
            ref T field,
            T value,
            [CallerMemberName] string propertyName = null)
        {
            // An equal value leaves the field untouched, raises no event and returns false.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            return true;
        }

        protected void OnPropertyChanged(
            [CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Raises an Add event whose single changed item is the name argument, which defaults to
        /// the calling member's name.
        /// </summary>
        protected void OnCollectionChanged(
            [CallerMemberName] object name = null)
        {
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, name));
        }

        protected DialogViewModelBase()
        {
            // The logger is typed for ViewModelBase, not for this class.
            Logger = new DefaultLogger<ViewModelBase>();
        }

        ~DialogViewModelBase()
        {
        }

        public void Close()
        {
            // Passes this instance to the shared DialogService held by VideoAnalyserApplication.
            VideoAnalyserApplication.DialogService.CloseDialog(this);
        }
    }
}
