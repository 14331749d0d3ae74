// Stand-in for the host application's framework (NationalInstruments.ExecutionFramework): only the
// members the plug-in calls, so that it builds and runs outside the host.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using NationalInstruments.Core;

namespace NationalInstruments.ExecutionFramework
{
    /// <summary>
    /// Exports a name-control provider under the contract the host imports.
    /// </summary>
    public class ExportNameControlProviderAttribute : ExportAttribute
    {
        public ExportNameControlProviderAttribute() : base(typeof(RuntimeNameControlProviderBase))
        {
        }
    }

    public class UdrNamespaceAttribute : Attribute
    {
        public UdrNamespaceAttribute(string udrNamespace)
        {
        }
    }

    /// <summary>
    /// The settings of one placed name control.
    /// </summary>
    public class InstanceDataDictionary : Dictionary<string, object>
    {
    }

    public interface INameControlTarget
    {
    }

    public class IONameControlResource
    {
        public IONameControlResource(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public enum NameControlIconSize
    {
        Small16x16,
        Medium24x24
    }

    public abstract class RuntimeNameControlProviderBase
    {
        public abstract IEnumerable<string> SupportedUdrNamespaces { get; }
        public abstract IEnumerable<string> SupportedUdrClasses { get; }
        public abstract bool HaveResourcesChanged(InstanceDataDictionary instanceData, INameControlTarget target);
        public abstract Task<IEnumerable<IONameControlResource>> GetResourcesAsync(InstanceDataDictionary instanceData, INameControlTarget target);
        public abstract string Browse(InstanceDataDictionary instanceData, INameControlTarget target);
        public abstract NineGridData GetIcon(InstanceDataDictionary instanceData, string selectedResource, NameControlIconSize iconSize, INameControlTarget target);
    }
}
