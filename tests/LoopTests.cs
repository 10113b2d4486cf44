/*
 * The work loop of HousePostBase as the program drives it, through real publishers against the
 * stub sites: one login for the whole list, each failure ending only its own listing.
 */
using System.Linq;
using System.Net;
using HouseClient;
using SiteStubs;
using Xunit;

namespace Tests
{
    [Collection("stub")]
    public class LoopTests
    {
        readonly StubFixture fixture;

        public LoopTests(StubFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void OneLoginServesTheListAndARefusedListingLetsTheRestGoOn()
        {
            // The site and its login counter are shared, so the counter is read before acting and
            // only the increase is checked.
            var site = fixture.Server.Site<WlmqSite>();
            var houses = Drive.Examples();
            var refused = Drive.Examples()[0];
            refused.AreaName = "";
            // Putting the refused copy at index 1 makes the expected outcomes true, false, true.
            houses.Insert(1, refused);
            int logins = site.Logins;
            bool completed = false;
            var publisher = Drive.Publisher<WlmqPost>();
            // The flag shows that Completed fired once the loop ended, even though one listing
            // failed.
            publisher.Completed = () => completed = true;

            var results = Drive.Post(publisher, houses.ToArray());

            Assert.Equal(new[] { true, false, true }, results.Select(r => r.Success));
            Assert.False(string.IsNullOrEmpty(results[1].Message));
            // Exactly one login serves all three listings.
            Assert.Equal(logins + 1, site.Logins);
            Assert.True(completed);
        }

        [Fact]
        public void FailedLoginEndsEachListingWithItsMessage()
        {
            var results = Drive.Post(Drive.Publisher<WlmqPost>("wrong"), Drive.Examples().ToArray());

            Assert.Equal(2, results.Count);
            Assert.All(results, r => Assert.False(r.Success));
            // The single failed login ends both listings with the same message.
            Assert.Equal(results[0].Message, results[1].Message);
            Assert.False(string.IsNullOrEmpty(results[0].Message));
        }

        [Fact]
        public void ListingsTheSiteLeavesUnansweredEachEndAsNoAnswer()
        {
            IWebProxy saved = WebRequest.DefaultWebProxy;
            // A proxy on a port nobody listens on leaves every request unanswered; the finally
            // block restores the shared proxy for the other tests.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + StubServer.FreePort());
            try
            {
                var results = Drive.Post(Drive.Publisher<BxfcwPost>(), Drive.Examples().ToArray());

                Assert.Equal(2, results.Count);
                Assert.All(results, r => Assert.Equal(StringResource.NoAnswer, r.Message));
            }
            finally
            {
                WebRequest.DefaultWebProxy = saved;
            }
        }
    }
}
