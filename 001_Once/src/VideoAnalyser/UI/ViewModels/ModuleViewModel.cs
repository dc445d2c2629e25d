/*
 * Describes one module entry: a notifying title, view type and view name, plus an optional
 * availability check.
 */
using System;
using Once.VideoAnalyser.UI.Common;

namespace Once.VideoAnalyser.UI.ViewModels
{
    public class ModuleViewModel : ViewModelBase
    {
        private string title;
        private ViewType type;
        private Func<bool> isAvailableInProduct;
        private string viewName;

        public string Title { get => title; set { title = value; OnPropertyChanged(nameof(Title)); } }
        public ViewType Type { get => type; set { type = value; OnPropertyChanged(nameof(Type)); } }
        /// <summary>
        /// With no delegate the module counts as available; otherwise the delegate is invoked on
        /// every read, so the result can change over time.
        /// </summary>
        public bool IsAvailableInProduct => isAvailableInProduct == null || isAvailableInProduct.Invoke();

        public string ViewName { get => viewName; set { viewName = value; OnPropertyChanged(nameof(ViewName)); } }

        public ModuleViewModel()
        {

        }

        public ModuleViewModel(Func<bool> isAvailableInProduct)
        {
            // A null argument is replaced by an always-true check, giving the same result as the
            // parameterless constructor.
            this.isAvailableInProduct = isAvailableInProduct ?? (() => true);
        }
    }
}
