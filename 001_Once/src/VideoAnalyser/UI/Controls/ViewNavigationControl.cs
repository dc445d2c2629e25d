/*
 * Keeps a stack of views in which only the top one is shown, inside a Grid that the constructor
 * creates. ShowView turns a name into a view type, notifies the outgoing view model, then creates
 * and pushes the new view. GoBack and GoBackToRootView pop views through RemoveView and show the
 * new top. Each navigation raises OnViewChangedEventHandler. CurrentView is two-way bindable: a
 * change from outside runs ShowView, and the overide flag keeps the control's own writes from
 * starting another navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Threading;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Enums;
using Once.VideoAnalyser.Infrastructure.Events;
using Once.VideoAnalyser.Infrastructure.Logging;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.ViewModels;
using Once.VideoAnalyser.UI.Views.Draw;
using Once.VideoAnalyser.UI.Views.LiveAnalysis;
using Once.VideoAnalyser.UI.Views.Main;
using CoachBoardModel = Once.CoachBoard.UI.ViewModels;
using AlraLiaViewModel = Once.CoachBoard.UI.Common.ViewModelBase;
using OnceViewModel = Once.VideoAnalyser.UI.Common.ViewModelBase;

namespace Once.VideoAnalyser.UI.Controls
{
    public class ViewNavigationControl : UserControl
    {
        /// <summary>
        /// The current view
        /// </summary>
        public static readonly StyledProperty<string> CurrentViewProperty =
            AvaloniaProperty.RegisterAttached<ViewNavigationControl, string>("CurrentView",
                typeof(ViewNavigationControl), string.Empty, false, BindingMode.TwoWay);

        public string CurrentView
        {
            get => GetValue(CurrentViewProperty);
            set => SetValue(CurrentViewProperty, value);
        }
        /// <summary>
        /// Carries the data contexts of the view being left and of the view now on top.
        /// </summary>
        public EventHandler OnViewChangedEventHandler;

        /// <summary>
        /// Set in Init from the Grid built by the constructor. If Init is given a control that is
        /// not a Panel, this is null: views are still tracked on the stack but never displayed.
        /// </summary>
        private Panel _container;
        /// <summary>
        /// The last element is the visible view. The first is the root, which GoBack and
        /// GoBackToRootView never pop because both stop at one element.
        /// </summary>
        private List<Control> _viewStack;
        public ViewNavigationControl()
        {
            var gridContainer = new Grid();
            Content = gridContainer;
            Init(gridContainer);

            Initialized += ViewNavigationControl_Initialized;

            // Changed is the static observable for the property, so it fires for every instance,
            // and the handler filters by sender.
            CurrentViewProperty.Changed.Subscribe(OnCurrentViewPropertyChanged);


        }
        /// <summary>
        /// Raised around the control's own writes to CurrentView and cleared right after, so it
        /// only suppresses the synchronous change notification those writes produce.
        /// </summary>
        private bool overide = false;
        /// <summary>
        /// Treats the new string as a view name for ShowView. ShowView sets CurrentView again with
        /// overide raised, so this handler does not recurse.
        /// </summary>
        private void OnCurrentViewPropertyChanged(AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Sender == this &&
                !overide)
            {
                if (e.NewValue is string currentView)
                {
                    ShowView(currentView);
                }
            }
        }

        /// <summary>
        /// Copies the parent's data context once, at initialization. Later changes to the parent's
        /// context are not followed.
        /// </summary>
        private void ViewNavigationControl_Initialized(object sender, EventArgs e)
        {
            if (Parent != null)
            {
                DataContext = Parent.DataContext;
            }
        }

        /// <summary>
        /// Replaces the stack with an empty list, so calling this again drops the history without
        /// disposing any view.
        /// </summary>
        public void Init(Control container)
        {
            _container = container as Panel;
            _viewStack = new List<Control>();
        }

        /// <summary>
        /// Only the view whose data context matches the top's gets OnNavigatedFrom, plus either a
        /// save or the movement-settings write. Any removed view with one of the two base view
        /// models is disposed. The stack must not be empty, because Last throws on an empty list.
        /// </summary>
        private void RemoveView(Control view)
        {
            if (view == null)
            {
                return;
            }

            // GoBack and GoBackToRootView always pass the top view, so this is true for both of
            // them.
            var last = _viewStack?.Last()?.DataContext == view.DataContext;

            if (view.DataContext is OnceViewModel viewModelBase)
            {
                if (last)
                {
                    viewModelBase.OnNavigatedFrom();

                    // Runs the save on the thread pool without awaiting it, so navigation carries
                    // on while the save is in progress.
                    Task.Run(VideoAnalyserApplication.AnalysisRepo.SaveNow);
                }
                viewModelBase.Dispose();
            }
            else if (view.DataContext is AlraLiaViewModel coachBoardVM)
            {
                if (last)
                {
                    if (coachBoardVM is CoachBoard.UI.Views.CoachBoard.CoachBoardViewModel coachBoardVm)
                    {
                        AppSettings.SaveMovementSettings(coachBoardVm.MovementPathDisplay);
                    }
                    coachBoardVM.OnNavigatedFrom();
                }
                coachBoardVM.Dispose();
            }

            _viewStack?.Remove(view);
        }

        /// <summary>
        /// Returns null while only the root view (or nothing) is on the stack, and also when the
        /// top data context is not a OnceViewModel.
        /// </summary>
        public OnceViewModel GetCurrentViewModel()
        {
            if (_viewStack == null)
            {
                return null;
            }

            if (_viewStack.Count < 2)
            {
                return null;
            }

            var currentView = _viewStack.Last();

            return currentView?.DataContext as OnceViewModel;
        }

        /// <summary>
        /// Returns at once when only the root remains. The actual pop is posted to the UI thread,
        /// so the caller returns before it happens.
        /// </summary>
        public void GoBack(object parameters = null)
        {
            if (_viewStack == null || _viewStack.Count < 2)
            {
                return;
            }

            VideoAnalyserApplication.DialogService?.CloseDialog();

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Checked again because another navigation may have popped views between posting
                // this callback and running it.
                if (_viewStack.Count < 2)
                {
                    return;
                }

                var lastView = _viewStack.Last();

                RemoveView(lastView);

                if (_container != null)
                {
                    _container.Children.Clear();

                    // Posted to run after the current callback. If the window three levels above
                    // the container is full screen, it is set back to maximized.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        var parent = _container.Parent?.Parent?.Parent;

                        if (parent != null && (_container.Parent?.Parent?.Parent is Window &&
                                               _container.Parent?.Parent?.Parent is Window &&
                            _container.Parent?.Parent?.Parent is Window window &&
                            window.WindowState == WindowState.FullScreen
                        ))
                        {
                            if (_container.Parent?.Parent?.Parent is not Window window1)
                            {
                                return;
                            }

                            window1.WindowState = WindowState.Maximized;
                        }
                    });

                    _container.Children.Add(_viewStack.Last());
                }

                // Passes by reference so SetParameter can replace a null parameter before
                // OnNavigatedTo receives it.
                SetParameter(lastView, _viewStack.Last(), ref parameters);

                (_viewStack.Last().DataContext as OnceViewModel)?.OnNavigatedTo(parameters);

                var type = _viewStack.Last().GetType();
                // Drops the last four characters of the type name, for example DrawView becomes
                // Draw, which is the form ShowView accepts.
                var currentView = type.Name[..^4];

                var eventArgs = new OnViewChangedEventArgs()
                {
                    PreviousView = lastView?.DataContext,
                    CurrentView = _viewStack?.Last()?.DataContext
                };

                OnViewChangedEventHandler?.Invoke(this, eventArgs);

                lastView = null;

                // Updates the bound CurrentView without ShowView running again and pushing a
                // duplicate view.
                overide = true;

                CurrentView = currentView;

                overide = false;
            });
        }

        /// <summary>
        /// Changes the parameter only when going from DrawViewModel to LiveAnalysisViewModel with
        /// no parameter given, in which case it becomes ViewType.DrawView. In every other case the
        /// value is left as it was.
        /// </summary>
        private static void SetParameter(Control fromView, Control toView, ref object parameter)
        {
            if (fromView.DataContext is DrawViewModel && toView.DataContext is LiveAnalysisViewModel)
            {
                if (parameter == null)
                {
                    parameter = ViewType.DrawView;
                }
            }
        }

        /// <summary>
        /// Runs synchronously rather than through the dispatcher. It pops every view except the
        /// root, each through RemoveView, and does not write CurrentView.
        /// </summary>
        public void GoBackToRootView(object parameters = null)
        {
            if (_viewStack == null || _viewStack.Count < 2)
            {
                return;
            }

            (_viewStack?.LastOrDefault()?.DataContext as OnceViewModel)?.DialogService?.CloseDialog();
            // Captured before popping, so the event reports the view that was on top.
            var previousView = _viewStack?.LastOrDefault()?.DataContext;

            while (_viewStack?.Count() > 1)
            {
                RemoveView(_viewStack.Last());
            }

            _container?.Children.Clear();
            _container?.Children.Add(_viewStack.Last());

            (_viewStack.Last().DataContext as OnceViewModel)?.OnNavigatedTo(parameters);

            var type = _viewStack.Last().GetType();
            var currentView = type.Name[..^4];

            var eventArgs = new OnViewChangedEventArgs()
            {
                PreviousView = previousView,
                CurrentView = _viewStack?.Last()?.DataContext
            };

            OnViewChangedEventHandler?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Calls Refresh on the top view model, assigns the same data context again, moves the same
        /// control to the end of the stack and re-adds it to the panel. If the top is a MainView
        /// with a module navigation control, the nested control then rebuilds its own top view.
        /// </summary>
        public void RefreshView()
        {
            if (_viewStack == null || _viewStack.Count < 1)
            {
                return;
            }
            var toView = _viewStack.Last();

            ViewNavigationControl childViewNavigationControl = null;
            if (toView is MainView mainView && mainView.DataContext is MainViewModel mainViewModel)
            {
                if(mainView.moduleNavigationControl != null)
                {
                    childViewNavigationControl = mainView.moduleNavigationControl;
                }
            }

            (_viewStack.Last().DataContext as OnceViewModel)?.Refresh();

            var viewModel = _viewStack.Last().DataContext;

            var refreshedView = _viewStack.Last();

            refreshedView.DataContext = viewModel;

            _viewStack.Remove(refreshedView);
            _viewStack.Add(refreshedView);

            _container?.Children.Clear();
            _container?.Children.Add(_viewStack.Last());

            childViewNavigationControl?.RefreshChildView();
        }

        /// <summary>
        /// Unlike RefreshView, this creates a new instance of the top view's type with its
        /// parameterless constructor. It gives the new instance the old data context and puts it in
        /// place of the top of the stack.
        /// </summary>
        private void RefreshChildView()
        {
            if (_viewStack == null || _viewStack.Count < 1)
            {
                return;
            }
            var dataContext = _viewStack?.Last()?.DataContext;
            if(dataContext is OnceViewModel onceViewModel)
            {
                onceViewModel.Refresh();
            }

            if (dataContext is AlraLiaViewModel alraLiaViewModel)
            {
                alraLiaViewModel.Refresh();
            }

            // If the created object is not a Control, the stack and the panel are left untouched.
            if (Activator.CreateInstance(_viewStack.Last().GetType()) is not Control refreshedChildView)
            {
                return;
            }

            refreshedChildView.DataContext = dataContext;

            _viewStack.Remove(_viewStack.Last());
            _viewStack.Add(refreshedChildView);

            _container?.Children.Clear();
            _container?.Children.Add(_viewStack.Last());
        }
        /// <summary>
        /// Type.GetType alone finds only assembly-qualified names or types in the calling assembly
        /// and the core library. The loop then tries each loaded assembly with the plain name, and
        /// null means none of them matched.
        /// </summary>
        public static Type GetType(string typeName)
        {
            var type = Type.GetType(typeName);
            if (type != null) return type;
            
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName);
                if (type != null)
                    return type;
            }
            return null;
        }

        /// <summary>
        /// CurrentView is set before the name is resolved, so an unknown name still updates the
        /// bound value and then returns without navigating. Two names map to fixed types. Any other
        /// name builds a namespace path, for example Draw gives
        /// Once.VideoAnalyser.UI.Views.Draw.DrawView.
        /// </summary>
        public async void ShowView(string viewName, object parameters = null)
        {
            overide = true;

            CurrentView = viewName;

            overide = false;
            if (CurrentView == "CoachBoard")
            {
                new DefaultLogger<ViewNavigationControl>().LogToRemote("ViewNavigationControl.ShowView." + viewName, "");
            }

            Type viewType;

            if (CurrentView == "CoachBoard")
            {
                viewType = Type.GetType(typeof(CoachBoard.UI.Views.CoachBoard.CoachBoardView).AssemblyQualifiedName);
            }
            else if (CurrentView == "CoachBoardProjects")
            {
                viewType = typeof(CoachBoard.CoachBoardProjectsView);
            }
            else
            {
                viewType = Type.GetType($"Once.VideoAnalyser.UI.Views.{viewName}.{viewName}View");
            }

            if (viewType == null)
            {
                return;
            }

            // Read before the dispatcher callback so the event gets the data context that was on
            // top when the call started.
            var previousView = _viewStack?.LastOrDefault()?.DataContext;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The outgoing view is notified but stays on the stack, so GoBack can return to it
                // later.
                if (_viewStack != null && _viewStack.Count > 0)
                {
                    VideoAnalyserApplication.DialogService?.CloseDialog();

                    var lastView = _viewStack?.LastOrDefault()?.DataContext;
                    if (lastView is CoachBoard.UI.Views.CoachBoard.CoachBoardViewModel coachBoardVm)
                    {
                        AppSettings.SaveMovementSettings(coachBoardVm.MovementPathDisplay);
                    }
                    (lastView as OnceViewModel)?.OnNavigatedFrom();
                    (lastView as AlraLiaViewModel)?.OnNavigatedFrom();
                }

                Control view;
                if (CurrentView == "CoachBoard")
                {
                    // Here parameters must be a List<object> whose first element is passed to the
                    // constructor; a null parameters value makes ElementAt throw.
                    view = Activator.CreateInstance(viewType, (parameters as List<object>).ElementAt(0) as CoachBoardModel.CommonViewModel) as Control;
                }
                else {
                    view = Activator.CreateInstance(viewType) as Control;
                }

                _viewStack?.Add(view);

                if (_container != null)
                {
                    _container.Children.Clear();
                    _container.Children.Add(view);
                }

                var viewModel = (_viewStack?.Last())?.DataContext as OnceViewModel;

                // OnNavigatedTo runs only when parameters is not null, whereas GoBack calls it
                // even with null.
                if (parameters != null)
                {
                    if (CurrentView != "CoachBoard")
                    {
                        viewModel?.OnNavigatedTo(parameters);
                    }
                    else {
                        (_viewStack?.Last()?.DataContext as AlraLiaViewModel)?.OnNavigatedTo(parameters);
                    }
                }

                var type = _viewStack?.Last().GetType();

                var currentView = type?.Name[..^4];

                var eventArgs = new OnViewChangedEventArgs()
                {
                    PreviousView = previousView,
                    CurrentView = ((Control)view)?.DataContext
                };

                OnViewChangedEventHandler?.Invoke(this, eventArgs);

                // Puts keyboard focus on the newly shown view.
                _viewStack?.Last()?.Focus();
            });
        }

    }
}
