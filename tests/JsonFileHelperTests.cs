/*
 * Checks JsonFileHelper's string-to-string edits: ReplaceJson changes only the value at a key
 * path, and AppendJson adds a separated value unless it is already present.
 */
using System.Collections.Generic;
using Ixdalin.CertificateTool.BisConfigurator.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class JsonFileHelperTests
    {
        [Fact]
        public void ReplaceJsonSetsTheValueAtANestedKeyPath()
        {
            // The path A, URL reaches only the nested URL; the top-level URL and the sibling B
            // must stay as they were.
            var result = JsonFileHelper.ReplaceJson("{\"A\": {\"URL\": \"old\", \"B\": 1}, \"URL\": \"top\"}", new List<string> { "A", "URL" }, "new");

            var json = JObject.Parse(result);
            Assert.Equal("new", (string)json["A"]["URL"]);
            Assert.Equal("top", (string)json["URL"]);
            Assert.Equal(1, (int)json["A"]["B"]);
        }

        [Fact]
        public void AppendJsonAddsTheValueOnlyWhereItIsMissing()
        {
            string Append(string value) => (string)JObject.Parse(JsonFileHelper.AppendJson("{\"Origins\": \"" + value + "\"}", new List<string> { "Origins" }, "https://b", ","))["Origins"];

            // An empty value gets just the new value with no separator, and the next case shows
            // that a match ignores case.
            Assert.Equal("https://b", Append(""));
            Assert.Equal("https://a,HTTPS://B", Append("https://a,HTTPS://B"));
            Assert.Equal("https://a,https://b", Append("https://a"));
        }
    }
}
