/*
 * Gives view models a region manager and event aggregator, both filled by Unity property injection
 * after the object is constructed.
 */
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Unity;

namespace AudioOutputPlugin.ViewModels
{
    class BaseViewModel : BindableBase
    {
        [DependencyAttribute]
        public IRegionManager RegionManager
        {
            get;
            set;
        }
        [DependencyAttribute]
        public IEventAggregator Aggregator
        {
            get;
            set;
        }
    }
}
