/*
 * Builds the provider as the example program does and checks what the composed export reports.
 * ComposeProvider is also used by TerminalTests, so every test works with a provider that went
 * through MEF.
 */
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using NationalInstruments.Core;
using NationalInstruments.ExecutionFramework;
using NationalInstruments.MXLC.Runtime;
using Xunit;

namespace NationalInstruments.MXLC.Tests
{
    public class ProviderTests
    {
        /// <summary>
        /// Composes the provider as the host does: through MEF, handed the host's activity manager.
        /// </summary>
        internal static RuntimeNameControlProviderBase ComposeProvider()
        {
            // The catalog holds only the assembly defining MXLCApplicationNameControlProvider, so
            // no other assembly can supply the export.
            var container = new CompositionContainer(new AssemblyCatalog(typeof(MXLCApplicationNameControlProvider).Assembly));
            // Registered before the export is requested, because composition happens inside
            // GetExportedValue.
            container.ComposeExportedValue<IScheduledActivityManager>(new ScheduledActivityManager());
            return container.GetExportedValue<RuntimeNameControlProviderBase>();
        }

        [Fact]
        public void ComposedProviderNamesItsNamespaceAndClass()
        {
            var provider = ComposeProvider();

            // IsType needs the exact type, so a subclass would fail.
            Assert.IsType<MXLCApplicationNameControlProvider>(provider);
            Assert.Equal(new[] { "MXLC" }, provider.SupportedUdrNamespaces);
            Assert.Equal(new[] { "Terminal" }, provider.SupportedUdrClasses);
        }

        [Fact]
        public void SmallIconIsTheConstantGlyphAndOtherSizesTheControlGlyph()
        {
            var provider = ComposeProvider();
            var instanceData = new InstanceDataDictionary();

            var small = provider.GetIcon(instanceData, null, NameControlIconSize.Small16x16, null);
            var other = provider.GetIcon(instanceData, null, NameControlIconSize.Medium24x24, null);

            // EndsWith skips the scheme and assembly prefix of the URI, leaving just the resource
            // path to compare.
            Assert.EndsWith("Resources/TerminalConstantGlyph_16x16.xml", small.Source.ToString());
            Assert.EndsWith("Resources/TerminalControlGlyph_24x24.xml", other.Source.ToString());
            // Glyph is the XML loaded from the manifest resource, and its root Width confirms the
            // file matches the requested size.
            Assert.Equal("16", small.Glyph.Root.Attribute("Width").Value);
            Assert.Equal("24", other.Glyph.Root.Attribute("Width").Value);
        }
    }
}
