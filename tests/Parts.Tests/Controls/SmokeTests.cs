using BrisalioControls;
using Xunit;

namespace Parts.Tests.Controls
{
    public class SmokeTests
    {
        [Fact]
        public void CalculatorLoadsItsImages()
        {
            using (var c = new uc_Calculator()) Assert.NotEmpty(c.Controls);
        }
    }
}
