/*
 * Supplies the list of terminal names for an I/O name control and its browse dialog, drawing on
 * the shared MXLCSession singleton. The constructor hands the activity manager to that session.
 * GetResourcesAsync moves to a background continuation and refreshes the session's terminal cache
 * if the terminals changed. It then reads the filter settings from the instance data, records the
 * session's current system change number for that instance data, and turns the filtered terminals
 * into resources. HaveResourcesChanged later compares against that recorded number, and Browse
 * applies the same filters but groups the terminals by device for a modal dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.MXLC.Browse;

namespace NationalInstruments.MXLC.Runtime
{
    [ExportNameControlProvider]
    [UdrNamespace(MXLCRefnumInformation.Namespace)]
    public class MXLCApplicationNameControlProvider : RuntimeNameControlProviderBase
    {
        private IScheduledActivityManager _activityManager;
        /// <summary>
        /// Every provider instance reads the same singleton, so the terminal cache and change
        /// number are shared rather than per provider.
        /// </summary>
        private MXLCSession _localSession = MXLCSession.Instance;
        
        readonly object _systemChangeLock = new object();
        /// <summary>
        /// Holds the last system change number seen for each instance data; the lock is needed
        /// because GetResourcesAsync writes it from a background continuation.
        /// </summary>
        readonly Dictionary<InstanceDataDictionary, UInt32> _systemChangeNumbers = new Dictionary<InstanceDataDictionary, UInt32>();

        [ImportingConstructor]
        internal MXLCApplicationNameControlProvider(IScheduledActivityManager activityManager)
        {
            _activityManager = activityManager;
            // Passes the activity manager to the session before any resource query can reach it.
            _localSession.InitializeSessionExactlyOnce(_activityManager);
        }

        public override bool HaveResourcesChanged(InstanceDataDictionary instanceData, INameControlTarget target)
        {
            // Reports a change when the terminals changed, or when the recorded number is absent
            // or differs; for example, a recorded 5 against a current 6 gives true, and instance
            // data never queried always gives true.
            return _localSession.HaveTerminalsChanged() || !HasCurrentSystemChangeNumber(instanceData, _localSession.GetSystemChangeNumber());
        }

        public override IEnumerable<string> SupportedUdrNamespaces
        {
            get
            {
                yield return MXLCRefnumInformation.Namespace;
            }
        }

        public override IEnumerable<string> SupportedUdrClasses
        {
            get
            {
                yield return MXLCRefnumInformation.TerminalClassName;
            }
        }

        public override async Task<IEnumerable<IONameControlResource>> GetResourcesAsync(InstanceDataDictionary instanceData, INameControlTarget target)
        {
            var resources = new List<IONameControlResource>();
            // Everything after this await runs on a low-priority background continuation; the
            // following braces only form a scope.
            await _activityManager.ContinueOnBackground(AsyncTaskPriority.Low);
            {
                InternalRefreshTerminalCache(instanceData);

                bool allowFilterByDevice = LookupValue<bool>(instanceData, MXLCRefnumInformation.AllowFilterByDeviceKey, false);
                string filterByDevice = LookupValue<string>(instanceData, MXLCRefnumInformation.FilterByDeviceKey, "");
                bool showAdvanced = LookupValue<bool>(instanceData, MXLCRefnumInformation.ShowAdvancedKey, false);
                // Recording the number here makes HaveResourcesChanged return false for this
                // instance data until the session's number or terminals change.
                SetSystemChangeNumber(instanceData, _localSession.GetSystemChangeNumber());
                List<DeviceInfo> terminalCache = _localSession.GetTerminalCache();
                if (terminalCache.SupportsOnBoardClock())
                {
                    // The on-board clock entry, when supported, comes before every terminal in the
                    // list.
                    resources.Add(new IONameControlResource(MXLCRefnumInformation.OnBoardClock));
                }
                // Each terminal kept by the filter becomes a resource named by its fully qualified
                // name; absent settings default to no advanced terminals, no device filter and an
                // empty device name.
                resources.AddRange(terminalCache.FilterSelect((deviceName, terminal) => new IONameControlResource(terminal.fqName),
                    showAdvanced, allowFilterByDevice, filterByDevice));
            }
            return resources;
        }

        private void InternalRefreshTerminalCache(InstanceDataDictionary instanceData)
        {
            // Refreshes only on a reported change, so repeated queries reuse the existing cache.
            if (_localSession.HaveTerminalsChanged())
            {
                _localSession.RefreshTerminalCache();
            }
        }

        private bool HasCurrentSystemChangeNumber(InstanceDataDictionary instanceData, UInt32 currentChangeNumber)
        {
            lock (_systemChangeLock)
            {
                // ContainsKey guards the indexer, so unknown instance data yields false instead of
                // throwing.
                return _systemChangeNumbers.ContainsKey(instanceData) && _systemChangeNumbers[instanceData] == currentChangeNumber;
            }
        }

        internal void SetSystemChangeNumber(InstanceDataDictionary instanceData, UInt32 newValue)
        {
            lock (_systemChangeLock)
            {
                _systemChangeNumbers[instanceData] = newValue;
            }
        }

        public override string Browse(InstanceDataDictionary instanceData, INameControlTarget target)
        {
            InternalRefreshTerminalCache(instanceData);

            List<DeviceInfo> terminalCache = _localSession.GetTerminalCache();
            // Show only the "fq name"s that are filtered by the browse settings i.e. the "fq name" belongs to a device that
            // shows up under the browse settings or the device name matches the filtered device name.
            // Group the "fq name"s by the device name
            bool allowFilterByDevice = LookupValue<bool>(instanceData, MXLCRefnumInformation.AllowFilterByDeviceKey, false);
            string filterByDevice = LookupValue<string>(instanceData, MXLCRefnumInformation.FilterByDeviceKey, "");
            bool showAdvanced = LookupValue<bool>(instanceData, MXLCRefnumInformation.ShowAdvancedKey, false);
            // Each kept terminal becomes (device, (uqName, fqName)), and grouping on the device
            // gives one group per device holding its unqualified and qualified name pairs.
            var groupByFQTerminal = terminalCache.FilterSelect((deviceName, terminal) => Tuple.Create(deviceName, Tuple.Create(terminal.uqName, terminal.fqName)), showAdvanced, allowFilterByDevice, filterByDevice).GroupBy(tuple => tuple.Item1, tuple => tuple.Item2);
            // Unlike GetResourcesAsync, this path does not record a system change number.
            var dialog = new BrowseDialog(groupByFQTerminal, terminalCache.SupportsOnBoardClock());
            dialog.ShowDialog();
            return dialog.SelectedValue;
        }

        public override NineGridData GetIcon(InstanceDataDictionary instanceData, string selectedResource, NameControlIconSize iconSize, INameControlTarget target)
        {
            // Only Small16x16 selects the 16x16 glyph; every other size uses the 24x24 one.
            return NineGridData.FromUri(ResourceHelpers.MakeResourceUri(typeof(MXLCApplicationNameControlProvider),
                iconSize == NameControlIconSize.Small16x16 ? "Resources/TerminalConstantGlyph_16x16.xml" : "Resources/TerminalControlGlyph_24x24.xml"));
        }

        private static T LookupValue<T>(InstanceDataDictionary instanceData, string instanceKey, T defaultValue = default(T))
        {
            object tempValue;
            // A missing key, a stored null, or a value of another type (such as a string stored
            // where bool is asked) all fall through to the default.
            if (instanceData.TryGetValue(instanceKey, out tempValue) && tempValue is T)
            {
                return (T)tempValue;
            }
            return defaultValue;
        }
    }
}
