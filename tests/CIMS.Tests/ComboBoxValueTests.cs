/*
 * Checks that FindUnit and FindState return the entry matching a stored value. For unknown, null
 * or differently cased values they return the last entry, (blank) or other.
 */
using Xunit;

namespace CIMS.Tests
{
    public class ComboBoxValueTests
    {
        [Fact]
        public void StoredUnitsAndStatesFallBackToTheLastEntry()
        {
            Assert.Equal("Gram (g)", ComboBoxValue.FindUnit("g").LongName);
            Assert.Equal("(blank)", ComboBoxValue.FindUnit("lbs").LongName);
            Assert.Equal("(blank)", ComboBoxValue.FindUnit(null).LongName);
            Assert.Equal("liquid", ComboBoxValue.FindState("liquid").ShortName);
            Assert.Equal("other", ComboBoxValue.FindState("Liquid").ShortName);
        }
    }
}
