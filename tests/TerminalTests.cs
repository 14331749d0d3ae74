/*
 * Each test writes a terminals file, points the NIMXLC_TERMINALS variable at it and reads
 * resources through a freshly composed provider. xUnit builds a new instance of the class per
 * test, so each test gets its own temp file, and Dispose deletes that file. The tests cover
 * filtering by settings, change tracking per settings dictionary, and keeping the last list when
 * the file cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NationalInstruments.ExecutionFramework;
using Xunit;

namespace NationalInstruments.MXLC.Tests
{
    /// <summary>
    /// Points the driver stand-in at a terminals file of its own. The session is one per process,
    /// so every test that points at or edits that file stays in this class, and so runs serially.
    /// </summary>
    public class TerminalTests : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file with a unique name.
        /// </summary>
        private readonly string _terminalsFile = Path.GetTempFileName();
        private readonly RuntimeNameControlProviderBase _provider = ProviderTests.ComposeProvider();

        public TerminalTests()
        {
            // The variable is process-wide and set before any read, which is why the tests that
            // depend on it stay in this one class.
            Environment.SetEnvironmentVariable("NIMXLC_TERMINALS", _terminalsFile);
        }

        public void Dispose()
        {
            File.Delete(_terminalsFile);
        }

        private IEnumerable<string> Resources(InstanceDataDictionary instanceData)
        {
            return _provider.GetResourcesAsync(instanceData, null).Result.Select(resource => resource.Name);
        }

        [Fact]
        public void ListsPublicTerminalsByDeviceUnderTheInstanceSettings()
        {
            // The expected results show that resources are sorted by device, and that the clock
            // comes first. Public terminals always appear and advanced ones only with
            // mxlcShowAdvanced. Internal ones never appear, and the comment line and Dev3's bare
            // line add nothing.
            File.WriteAllText(_terminalsFile,
                "# comment\nDev2 0 PFI0:public RTSI0:advanced ai/SampleClock:internal\nDev1 1 PFI1:public\nDev3 0\n");

            Assert.Equal(new[] { "OnboardClock", "/Dev1/PFI1", "/Dev2/PFI0" }, Resources(new InstanceDataDictionary()));
            Assert.Equal(new[] { "OnboardClock", "/Dev1/PFI1", "/Dev2/PFI0", "/Dev2/RTSI0" },
                Resources(new InstanceDataDictionary { { "mxlcShowAdvanced", true } }));
            // The device filter applies only when mxlcAllowFilterByDevice is also set.
            Assert.Equal(new[] { "OnboardClock", "/Dev2/PFI0" },
                Resources(new InstanceDataDictionary { { "mxlcAllowFilterByDevice", true }, { "mxlcFilterByDevice", "Dev2" } }));
            // An empty device name filters nothing out.
            Assert.Equal(new[] { "OnboardClock", "/Dev1/PFI1", "/Dev2/PFI0" },
                Resources(new InstanceDataDictionary { { "mxlcAllowFilterByDevice", true }, { "mxlcFilterByDevice", "" } }));
        }

        [Fact]
        public void EachInstanceLearnsOfAnEditUntilItReadsAgain()
        {
            File.WriteAllText(_terminalsFile, "Dev1 0 PFI0:public\n");
            var first = new InstanceDataDictionary();
            var second = new InstanceDataDictionary();

            // A dictionary that has never read counts as changed.
            Assert.True(_provider.HaveResourcesChanged(first, null));
            Resources(first);
            Resources(second);
            Assert.False(_provider.HaveResourcesChanged(first, null));

            File.WriteAllText(_terminalsFile, "Dev1 0 PFI0:public PFI1:public\n");
            // After an edit every dictionary reports a change, and reading with first clears only
            // first's flag, so second still reports true.
            Assert.True(_provider.HaveResourcesChanged(first, null));
            Assert.Equal(new[] { "/Dev1/PFI0", "/Dev1/PFI1" }, Resources(first));
            Assert.False(_provider.HaveResourcesChanged(first, null));
            Assert.True(_provider.HaveResourcesChanged(second, null));
        }

        [Fact]
        public void AnUnreadableFileKeepsTheTerminalsReadBefore()
        {
            File.WriteAllText(_terminalsFile, "Dev1 0 PFI0:public\n");
            var instanceData = new InstanceDataDictionary();
            Resources(instanceData);

            File.Delete(_terminalsFile);

            // A missing file is not a change, and the list read before is returned unchanged.
            Assert.False(_provider.HaveResourcesChanged(instanceData, null));
            Assert.Equal(new[] { "/Dev1/PFI0" }, Resources(instanceData));
        }
    }
}
