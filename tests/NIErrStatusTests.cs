/*
 * Checks which codes SetCode keeps, how the JSON buffer grows, and when the callback given to the
 * constructor runs. The assertions expect a negative code to win over positive codes and zero.
 * They expect a positive code to yield to a later negative one, and SetCode to return whether the
 * stored code changed.
 */
using System;
using Xunit;

namespace NationalInstruments.MXLC.Tests
{
    public class NIErrStatusTests
    {
        [Fact]
        public void WarningsNeverOverrideErrorsAndZeroOverridesNothing()
        {
            using (var status = new NIErrStatus())
            {
                Assert.True(status.SetCode(-5));
                Assert.False(status.SetCode(3));
                Assert.False(status.SetCode(0));
                Assert.Equal(-5, status.GetCode());

                // After Reset the stored code is clear, so a warning can be set again.
                status.Reset();
                Assert.True(status.SetCode(3));
                Assert.False(status.SetCode(0));
                Assert.True(status.SetCode(-1));
                Assert.Equal(-1, status.GetCode());
            }
        }

        [Fact]
        public void JsonLongerThanTheFirstBufferGrowsItAndReadsBackWhole()
        {
            // The wrapper adds 14 characters to the 600, making 614, which overflows a 512
            // capacity and fits in 1024.
            string json = "{\"message\":\"" + new string('x', 600) + "\"}";
            using (var status = new NIErrStatus())
            {
                Assert.True(status.SetJsonBuffer("{}"));
                // internalStatus is read directly to see the buffer size behind SetJsonBuffer.
                Assert.Equal(512u, status.internalStatus.capacity);

                Assert.True(status.SetJsonBuffer(json));
                Assert.Equal(1024u, status.internalStatus.capacity);
                Assert.Equal(json, status.GetJson());
            }
        }

        [Fact]
        public void OnErrorRunsOnDisposeOnlyForANegativeCode()
        {
            NIErrStatus seen = null;
            var warning = new NIErrStatus(status => seen = status);
            warning.SetCode(2);
            // Code 2 is a warning, so disposing must not call the callback.
            warning.Dispose();
            Assert.Null(seen);

            var error = new NIErrStatus(status => seen = status);
            error.SetCode(-2);
            error.Dispose();
            // Same checks that the callback received the disposing instance itself.
            Assert.Same(error, seen);
        }
    }
}
