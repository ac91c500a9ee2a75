using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("VikingCraftingQuickDeposit.Tests.AddOnsLast", "VikingCraftingQuickDeposit.Tests")]

namespace VikingCraftingQuickDeposit.Tests
{
    /// <summary>
    /// An add-on assembly stays loaded once a test loads it, so the add-on tests run after every
    /// other test, which all see the add-ons absent.
    /// </summary>
    public class AddOnsLast : ITestCollectionOrderer
    {
        public const string Collection = "Add-ons";
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) => collections.OrderBy(c => c.DisplayName == Collection);
    }
}
