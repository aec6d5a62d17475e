using System.Linq;
using CALLATIA.ClipGenerator.Engine;

namespace CALLATIA.ClipGenerator.Engine.Tests
{
    public class EngineTests
    {
        [Fact]
        public void SplitPipedVariablesGivesEachAlternativeWithTheFullName()
        {
            var alternatives = EngineExtensions.SplitPipedVariables("TITLE|NAME").ToList();

            Assert.Equal(new[] { "TITLE", "NAME" }, alternatives.Select(a => a.IsolatedVariable));
            Assert.All(alternatives, a => Assert.Equal("TITLE|NAME", a.VariableFull));
            Assert.Empty(EngineExtensions.SplitPipedVariables(""));
        }
    }
}
