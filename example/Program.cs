/*
 * Composes the plug-in assembly's exports through MEF and drives the provider the way a host would
 * for one placed name control. The control's settings come from key=value arguments. The program
 * prints the supported namespaces and classes. It prints the changed flag before and after reading
 * the resources, then the sources of both icon sizes. With a "browse" argument it also opens the
 * dialog and prints what was chosen.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.MXLC.Runtime;

namespace NationalInstruments.MXLC.Example
{
    /// <summary>
    /// Plays the host's part: composes the plug-in through MEF and calls it as a placed name
    /// control would. Arguments: key=value settings of the control, and "browse" to open the dialog.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var container = new CompositionContainer(new AssemblyCatalog(typeof(MXLCApplicationNameControlProvider).Assembly));
            // The scheduler is registered as an IScheduledActivityManager export before
            // GetExportedValue, which composes the provider on demand, so it is in the container
            // when the provider is built.
            container.ComposeExportedValue<IScheduledActivityManager>(new ScheduledActivityManager());
            // MEF throws here unless exactly one export in the catalog has this contract.
            var provider = container.GetExportedValue<RuntimeNameControlProviderBase>();

            var instanceData = new InstanceDataDictionary();
            // Split with a count of 2 keeps later '=' in the value, so "a=b=c" gives key "a" and
            // value "b=c". Arguments without '=', such as "browse", are skipped, and a repeated
            // key keeps its last value.
            foreach (var setting in args.Where(arg => arg.Contains('=')).Select(arg => arg.Split(new[] { '=' }, 2)))
            {
                bool flag;
                // "true" or "False" become bools, because TryParse ignores case. Anything else
                // stays a string, so "mxlcFilterByDevice=Dev2" stores "Dev2".
                instanceData[setting[0]] = bool.TryParse(setting[1], out flag) ? (object)flag : setting[1];
            }

            Console.WriteLine("Namespaces: " + string.Join(", ", provider.SupportedUdrNamespaces));
            Console.WriteLine("Classes: " + string.Join(", ", provider.SupportedUdrClasses));
            Console.WriteLine("Changed: " + provider.HaveResourcesChanged(instanceData, null));
            // Result blocks until the task finishes, and a failure surfaces as an
            // AggregateException.
            foreach (var resource in provider.GetResourcesAsync(instanceData, null).Result)
            {
                Console.WriteLine("Resource: " + resource.Name);
            }
            // Printed again because reading the resources clears this dictionary's changed flag.
            Console.WriteLine("Changed: " + provider.HaveResourcesChanged(instanceData, null));
            Console.WriteLine("Small icon: " + provider.GetIcon(instanceData, null, NameControlIconSize.Small16x16, null).Source);
            Console.WriteLine("Icon: " + provider.GetIcon(instanceData, null, NameControlIconSize.Medium24x24, null).Source);
            if (args.Contains("browse"))
            {
                // Browse gives null when nothing was chosen, which prints as "(nothing)".
                Console.WriteLine("Browse: " + (provider.Browse(instanceData, null) ?? "(nothing)"));
            }
        }
    }
}
