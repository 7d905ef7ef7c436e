// Stand-in for the Prism library: named content regions and navigation between views.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Prism.Regions
{
    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string viewName);
    }

    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        private static readonly Dictionary<string, ContentControl> Regions = new Dictionary<string, ContentControl>();
        private readonly Func<string, object> _viewFactory;

        public RegionManager(Func<string, object> viewFactory)
        {
            _viewFactory = viewFactory;
        }

        public static string GetRegionName(DependencyObject obj) => (string)obj.GetValue(RegionNameProperty);

        public static void SetRegionName(DependencyObject obj, string value) => obj.SetValue(RegionNameProperty, value);

        public void RequestNavigate(string regionName, string viewName)
        {
            ContentControl control;
            lock (Regions)
            {
                control = Regions[regionName];
            }
            // Every call puts a new object from the factory into the control's Content, unlike
            // Prism, which can reuse a view already in the region.
            Action show = () => control.Content = _viewFactory(viewName);
            if (control.Dispatcher.CheckAccess())
            {
                show();
            }
            else
            {
                control.Dispatcher.Invoke(show);
            }
        }

        private static void OnRegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as ContentControl;
            if (control != null && e.NewValue is string name)
            {
                lock (Regions)
                {
                    Regions[name] = control;
                }
            }
        }
    }
}
