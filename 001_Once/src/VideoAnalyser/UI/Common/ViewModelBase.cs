/*
 * Base for page view models. It exposes the application's navigation and dialog services, raises
 * property and collection change events, and tracks an IsModified flag that OnPropertyChanged
 * sets. The navigation hooks, Refresh, Dispose and Clone are virtual, so subclasses can add their
 * own behaviour.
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
    public class ViewModelBase
        : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #region Services
        /// <summary>
        /// Read once from VideoAnalyserApplication when the view model is constructed, so a later
        /// change of the static service is not seen here.
        /// </summary>
        public NavigationService NavigationService { get; } = VideoAnalyserApplication.NavigationService;
        public DialogService DialogService { get; } = VideoAnalyserApplication.DialogService;
        #endregion

        public ILogger<ViewModelBase> Logger;

        public virtual string Title => string.Empty;

        /// <summary>
        /// OnPropertyChanged sets this to true and nothing in this class resets it. SetProperty
        /// raises its event without touching it.
        /// </summary>
        public bool IsModified { get; set; } // draw update needed

        /// <summary>
        /// name of current View
        /// </summary>
        public string CurrentView { get; } = "?";

        /// <summary>
        /// Returns false and raises nothing when the value equals the field by the default
        /// comparer, e.g. setting 5 over 5.
        /// </summary>
        protected bool SetProperty<T>(
            ref T field,
            T value,
            [CallerMemberName] string propertyName = null)
        {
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
            IsModified = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected void OnCollectionChanged(
            [CallerMemberName] object name = null)
        {
            // The event reports an Add whose single changed item is the name argument.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, name));
        }

        /// <summary>
        /// control navigation handler
        /// </summary>
        /// <param name="parameters">additional parameters</param>
        public virtual void OnNavigatedTo(object parameters = null)
        {
        }

        /// <summary>
        /// control navigate away handler
        /// </summary>
        public virtual void OnNavigatedFrom()
        {
        }

        public ViewModelBase()
        {
            Logger = new DefaultLogger<ViewModelBase>();
        }

        /// <summary>
        /// force a UI refresh
        /// by calling property event
        /// </summary>
        public virtual void Refresh()
        {
            // A null property name tells bound views that all properties changed, and the call
            // also sets IsModified.
            OnPropertyChanged(null);
        }

        public virtual void Dispose() {
        }

        /// <summary>
        /// A shallow copy; view models with state of their own override it.
        /// </summary>
        public virtual object Clone() => MemberwiseClone();
    }
}
