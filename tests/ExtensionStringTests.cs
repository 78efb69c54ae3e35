/*
 * Checks CCHelper's two conversions between a string dictionary and its key=value text. A
 * dictionary makes the trip out and back unchanged, malformed text is refused with a non-empty
 * reason, and an empty dictionary gives false and a null text.
 */
using System.Collections.Concurrent;
using System.Linq;
using CALBEREL.Atlas.TeamDesk;
using Xunit;

namespace CALBEREL.Atlas.TeamDesk.Tests
{
    /// <summary>
    /// The key=value;... text that every Extensions column of the database holds.
    /// </summary>
    public class ExtensionStringTests
    {
        [Fact]
        public void DictionaryRoundTripsThroughItsText()
        {
            var source = new ConcurrentDictionary<string, string>();
            source.TryAdd("TimeZoneInfoID", "UTC");
            source.TryAdd("AgentBusy", "30");

            Assert.True(CCHelper.TryGetStringFromDictionary(source, out string text, out _));
            // Doubled and trailing separators are tolerated on the way back.
            Assert.True(CCHelper.TryGetDictionaryFromString(text + ";;", out var back, out _));
            // ConcurrentDictionary has no fixed enumeration order, so both sides are sorted by key
            // before their pairs are compared.
            Assert.Equal(source.OrderBy(p => p.Key), back.OrderBy(p => p.Key));
        }

        /// <summary>
        /// These cover a second '=' in one pair, a key with no '=', a repeated key and empty text.
        /// </summary>
        [Theory]
        [InlineData("a=b=c")]
        [InlineData("lonekey")]
        [InlineData("a=1;a=2")]
        [InlineData("")]
        public void MalformedTextIsRejectedWithAReason(string a_text)
        {
            Assert.False(CCHelper.TryGetDictionaryFromString(a_text, out _, out string reason));
            Assert.NotEmpty(reason);
        }

        [Fact]
        public void EmptyDictionaryHasNoText()
        {
            Assert.False(CCHelper.TryGetStringFromDictionary(new ConcurrentDictionary<string, string>(), out string text, out _));
            Assert.Null(text);
        }
    }
}
