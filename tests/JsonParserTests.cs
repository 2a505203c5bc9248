/*
 * Pins down the types JsonParser.ParseValue returns: objects become Dictionary<string, object>,
 * arrays become List<object>, whole numbers become int, numbers with a fraction or exponent become
 * double, literals become bool or null, and empty or null input gives null.
 */
using System.Collections.Generic;
using Updater.Json;
using Xunit;

namespace Updater.Tests
{
    public class JsonParserTests
    {
        [Fact]
        public void ParsesNestedObjectsAndArrays()
        {
            var data = (Dictionary<string, object>) JsonParser.ParseValue("{\"a\": {\"b\": [1, [2, 3], {\"c\": \"d\"}]}, \"e\": []}");

            var b = (List<object>) ((Dictionary<string, object>) data["a"])["b"];
            Assert.Equal(1, b[0]);
            // Assert.Equal compares lists element by element, so the nested [2, 3] must itself be
            // a List<object> of boxed ints.
            Assert.Equal(new List<object> { 2, 3 }, b[1]);
            Assert.Equal("d", ((Dictionary<string, object>) b[2])["c"]);
            Assert.Empty((List<object>) data["e"]);
        }

        [Fact]
        public void ParsesStringEscapes()
        {
            Assert.Equal("a\"b\\c/d\ne\tf", JsonParser.ParseValue("\"a\\\"b\\\\c\\/d\\ne\\tf\""));
            Assert.Equal("caf\u00e9 A!", JsonParser.ParseValue("\"caf\\u00e9 \\u0041!\""));
        }

        [Fact]
        public void ParsesWholeNumbersAsIntAndFractionsAsDouble()
        {
            var numbers = (List<object>) JsonParser.ParseValue("[42, -7, 1.25, -0.5, 1.5e2, 2.5E-1]");

            // 1.5e2 has no fraction, yet it still comes back as the double 150, so an exponent
            // alone is enough to leave int.
            Assert.Equal(new List<object> { 42, -7, 1.25, -0.5, 150d, 0.25 }, numbers);
        }

        [Fact]
        public void ParsesLiterals()
        {
            Assert.Equal(new List<object> { true, false, 1 }, JsonParser.ParseValue("[true, false, 1]"));
            var data = (Dictionary<string, object>) JsonParser.ParseValue("{\"a\": null, \"b\": 1}");
            Assert.Null(data["a"]);
            Assert.Equal(1, data["b"]);
        }

        [Fact]
        public void NullInsideArrayKeepsTheArrayAndTheKeysAfterIt()
        {
            var data = (Dictionary<string, object>) JsonParser.ParseValue(
                "{\"a\": [null, 1], \"download_url_x86\": \"http://127.0.0.1/u.zip\"}");

            // A null element must not end the array or the object early, because the key after the
            // array still has to be read.
            Assert.Equal(new List<object> { null, 1 }, data["a"]);
            Assert.Equal("http://127.0.0.1/u.zip", data["download_url_x86"]);
        }

        [Fact]
        public void EmptyOrNullInputGivesNull()
        {
            Assert.Null(JsonParser.ParseValue(""));
            Assert.Null(JsonParser.ParseValue(null));
        }
    }
}
