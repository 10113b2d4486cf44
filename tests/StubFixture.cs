/*
 * Starts the stand-in sites in-process on a free port and points every request at them, and
 * drives a publisher through its work loop as the program does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using HouseClient;
using SiteStubs;
using Xunit;

namespace Tests
{
    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubFixture>
    {
    }

    public class StubFixture : IDisposable
    {
        public const string User = "agent01";
        public const string Password = "secret01";

        public StubFixture()
        {
            int port = StubServer.FreePort();
            Server = new StubServer(port, User, Password);
            Server.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            HouseGlobal.CurrentUser = new UserInfo { DisplayName = "王经理", Mobile = "13900000000", OICQ = "12345678", Email = "agent@example.com" };
        }

        public StubServer Server { get; private set; }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    public static class Drive
    {
        /// <summary>The example listings the README ships: [0] a sale, [1] a whole rental, both with photos.</summary>
        public static List<HouseData> Examples()
        {
            return Ixtalor.Listings.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example", "listings.xml"));
        }

        public static T Publisher<T>(string password = StubFixture.Password) where T : HousePostBase, new()
        {
            return new T { CurrentSiteUser = new SiteUser { UserName = StubFixture.User, Password = password } };
        }

        /// <summary>Runs the work loop and returns each listing's outcome so far (a captcha may pause it).</summary>
        public static List<HousePostStatus> Run(HousePostBase publisher, HousePostAction action, IList<HouseData> houses, IList<string> ids = null)
        {
            var results = new List<HousePostStatus>();
            publisher.ItemCompleted = (house, status) => results.Add(status);
            publisher.Start(action, houses, ids);
            return results;
        }

        public static List<HousePostStatus> Post(HousePostBase publisher, params HouseData[] houses)
        {
            return Run(publisher, HousePostAction.Post, houses);
        }
    }
}
