using Xunit;
namespace Tests
{
    [Collection("stub")]
    public class SmokeTests
    {
        [Fact]
        public void ExamplesLoad()
        {
            var houses = Drive.Examples();
            Assert.Equal(2, houses.Count);
            Assert.True(System.IO.File.Exists(houses[0].AllImages[0].LocalImage));
        }
    }
}
