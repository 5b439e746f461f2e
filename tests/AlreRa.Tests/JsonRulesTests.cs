/*
 * Checks that CollectionClearingContractResolver makes PopulateObject replace collections that
 * already hold items; by default Json.NET adds to them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Syvatec.Forms.Helpers;
using Xunit;

namespace AlreRa.Tests
{
    public class JsonRulesTests
    {
        class Holder
        {
            /// <summary>
            /// The starting items "old" and 1 show the difference: without the resolver they would
            /// remain in front of the new ones.
            /// </summary>
            public List<string> Items { get; set; } = new List<string> { "old" };
            public HashSet<int> Codes { get; set; } = new HashSet<int> { 1 };
        }

        [Fact]
        public void PopulatingReplacesCollectionsInsteadOfAppending()
        {
            var holder = new Holder();
            var settings = new JsonSerializerSettings { ContractResolver = new CollectionClearingContractResolver() };
            JsonConvert.PopulateObject("{\"Items\":[\"new\"],\"Codes\":[2,3]}", holder, settings);
            Assert.Equal(new[] { "new" }, holder.Items);
            Assert.Equal(new[] { 2, 3 }, holder.Codes);
        }
    }
}
