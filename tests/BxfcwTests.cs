/*
 * BxfcwPost and XJWlmqfPost against their stand-in sites (same site software): sale and rental
 * listings with photos through the posting captcha, a wrong password, a refused listing and a
 * lapsed session.
 */
using System.Collections.Generic;
using System.Linq;
using HouseClient;
using SiteStubs;
using Xunit;

namespace Tests
{
    [Collection("stub")]
    public class BxfcwTests
    {
        readonly StubFixture fx;

        public BxfcwTests(StubFixture fx)
        {
            this.fx = fx;
        }

        /// <summary>Posts as the user does: each prompt gets a wrong code (refused, prompt kept), then 换一张 and the right code.</summary>
        List<HousePostStatus> Post(HousePostBase p, params HouseData[] houses)
        {
            // asked counts prompts. The loop expects exactly one more prompt for each house still
            // waiting, so a second prompt for the same house, or a missing one, fails at the next
            // check.
            int asked = 0;
            p.UserInputImageCode = a =>
            {
                Assert.Equal("请输入发布验证码", a.Title);
                Assert.NotNull(a.Image);
                asked++;
            };
            // The loop reads results again on each pass, so it relies on Drive.Post filling this
            // same list as answers are accepted.
            var results = Drive.Post(p, houses);
            while (results.Count < houses.Length)
            {
                int done = results.Count;
                Assert.Equal(done + 1, asked);
                bool? ok = null;
                string msg = null;
                // The wrong code is whichever of 000000 and 111111 differs from the current code,
                // so it can never match by chance.
                p.InputImageCodeCallback(fx.Server.LastCaptcha == "000000" ? "111111" : "000000", (o, m) => { ok = o; msg = m; });
                Assert.False(ok);
                Assert.Equal("验证码错误", msg);
                // A refused code must add no result, and the prompt stays open for the next
                // answer.
                Assert.Equal(done, results.Count);
                System.Drawing.Image image = null;
                p.ReGetImageCode(i => image = i);
                Assert.NotNull(image);
                // After ReGetImageCode, LastCaptcha holds the code of the new image, which is the
                // one accepted now.
                p.InputImageCodeCallback(fx.Server.LastCaptcha, (o, m) => ok = o);
                Assert.True(ok);
                Assert.Equal(done + 1, results.Count);
            }
            return results;
        }

        /// <summary>The listing stored last in that form's list, checked against the link the publisher reported.</summary>
        static Listing Posted(Site site, string kind, HousePostStatus r, string show)
        {
            // Success is checked first, with the publisher's message, so a refused post fails here
            // rather than at the link check.
            Assert.True(r.Success, r.Message);
            Listing l = site.ListOf(StubFixture.User, kind)[0];
            // The expected link is built from the site's first host, the given show page and the
            // id of the stored listing.
            Assert.Equal("http://" + site.Hosts[0] + "/" + show + "?id=" + l.Id, r.Url);
            return l;
        }

        static void PhotosStored(Site site, Listing l, HouseData h)
        {
            // img holds one path per photo, separated by ';', and every path must be a key of the
            // site's Files.
            string[] img = l["img"].Split(';');
            Assert.Equal(h.AllImages.Count, img.Length);
            Assert.All(img, path => Assert.True(site.Files.ContainsKey(path)));
        }

        void Sale<T, S>(string validity) where T : HousePostBase, new() where S : Site
        {
            S site = fx.Server.Site<S>();
            HouseData h = Drive.Examples()[0];
            Listing l = Posted(site, "out", Post(Drive.Publisher<T>(), h).Single(), "outshow.asp");
            // Twenty field names are read in order and compared with the values expected from the
            // first example house. Only yxq, the 有效期 value, differs between the two publishers.
            Assert.Equal(new[] { "天山区", "人民路", "阳光小区", "人民路100号", "3", "2", "1", "多层", "南北", "120", "100", "2008", "5", "18", "精装", "85", "王经理", "13900000000", validity, h.ContentText },
                new[] { "qx", "jd", "xq", "dz", "shi", "ting", "wei", "lx", "cx", "mj", "symj", "nd", "lc", "zlc", "zx", "jg", "lxr", "sj", "yxq", "bz" }.Select(n => l[n]));
            PhotosStored(site, l, h);
        }

        [Fact]
        public void BxfcwPostsSaleWithPhotos() { Sale<BxfcwPost, BxfcwSite>("30"); }

        // XJWlmqfPost has no branch for the 有效期： row, so it goes as the form left it.
        [Fact]
        public void WlmqfPostsSaleWithPhotos() { Sale<XJWlmqfPost, WlmqfSite>(""); }

        [Fact]
        public void BxfcwPostsWholeRentalWithPhotosOnTheRentForm()
        {
            var site = fx.Server.Site<BxfcwSite>();
            HouseData h = Drive.Examples()[1];
            // The whole rental is stored in the hack list and shown through show.asp. ss carries
            // the ticked facilities joined with commas.
            Listing l = Posted(site, "hack", Post(Drive.Publisher<BxfcwPost>(), h).Single(), "show.asp");
            Assert.Equal(new[] { "沙依巴克区", "幸福花园", "2500", "80", "2012", "3", "6", "床,空调,热水器,宽带" },
                new[] { "qx", "xq", "zj", "mj", "nd", "lc", "zlc", "ss" }.Select(n => l[n]));
            PhotosStored(site, l, h);
        }

        [Fact]
        public void WlmqfPostsSharedRentalWithPhotosAndWholeRentalOnTheOtherForm()
        {
            // XJWlmqfPost sends 合租 to adduserhack.asp (with photos) and 整租 to adduserhz.asp (without).
            var site = fx.Server.Site<WlmqfSite>();
            // Both houses come from the rental example, and only shared is switched to 合租. whole
            // must therefore be a separate object to keep the example's rent type.
            HouseData shared = Drive.Examples()[1], whole = Drive.Examples()[1];
            shared.RentData.RentType = RentType.Hezu;
            // Both houses go in one run, and results follow the order in which the houses were
            // passed.
            var results = Post(Drive.Publisher<XJWlmqfPost>(), shared, whole);
            Listing l = Posted(site, "hack", results[0], "show.asp");
            Assert.Equal("2012", l["nd"]);
            PhotosStored(site, l, shared);
            l = Posted(site, "hz", results[1], "hzshow.asp");
            Assert.Equal(new[] { "我有房", "沙依巴克区", "友好路", "友好路20号", "幸福花园", "3", "2500", whole.ContentText, null },
                new[] { "zk", "qx", "jd", "dz", "xq", "lc", "zj", "sm", "img" }.Select(n => l[n]));
        }

        [Fact]
        public void WrongPasswordIsReportedAsLoginFailure()
        {
            // Counts are summed over both sites because they share the fixture. An equal sum
            // afterwards shows that neither site stored a listing.
            int before = fx.Server.Site<BxfcwSite>().Listings.Count + fx.Server.Site<WlmqfSite>().Listings.Count;
            foreach (HousePostBase p in new HousePostBase[] { Drive.Publisher<BxfcwPost>("wrong"), Drive.Publisher<XJWlmqfPost>("wrong") })
            {
                HousePostStatus r = Post(p, Drive.Examples()[0]).Single();
                Assert.False(r.Success);
                Assert.Equal("用户名或密码不正确", r.Message);
            }
            Assert.Equal(before, fx.Server.Site<BxfcwSite>().Listings.Count + fx.Server.Site<WlmqfSite>().Listings.Count);
        }

        [Fact]
        public void RefusedListingAndLapsedSessionReportTheSitesAlert()
        {
            var site = fx.Server.Site<BxfcwSite>();
            var p = Drive.Publisher<BxfcwPost>();
            HouseData h = Drive.Examples()[0];
            // An empty AreaName makes the site refuse the listing with its 所在小区 alert.
            h.AreaName = "";
            int before = site.Listings.Count;
            HousePostStatus r = Post(p, h).Single();
            Assert.False(r.Success);
            Assert.Equal("请填写所在小区！", r.Message);
            // EndSessions drops the server's sessions while p keeps its old one. The next post
            // therefore meets the lapsed-session alert and reports it as the failure.
            fx.Server.EndSessions();
            r = Post(p, Drive.Examples()[0]).Single();
            Assert.False(r.Success);
            Assert.Equal("您还没有登录或登录已超时，请重新登录！", r.Message);
            Assert.Equal(before, site.Listings.Count);
        }
    }
}
