/*
 * Carries one arbitrary object in a Freezable dependency property, which lets a resource hand a
 * DataContext to elements that are not in the visual tree.
 */
using System.Windows;

namespace SollaTia.Common
{
    /// <summary>
    /// Proxy class to bind DataContext of DataGrid columns.
    /// </summary>
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// Freezable needs this factory to clone the proxy, so it returns a fresh, empty instance.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public object Data
        {
            get => GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        public readonly static DependencyProperty DataProperty =
            DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
    }
}
