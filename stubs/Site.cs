/*
 * What every stand-in site shares: its hosts and charset, the listings and files it has stored,
 * and console output of each change, so that a run can be checked field by field.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;

namespace SiteStubs
{
    public abstract class Site
    {
        int nextId = 1000;
        int nextFile = 1;

        public StubServer Server { get; internal set; }
        /// <summary>Lower-case host names this site answers for.</summary>
        public abstract string[] Hosts { get; }
        public virtual Encoding Charset { get { return Encoding.GetEncoding("gb2312"); } }
        /// <summary>Domain of the session cookie; null keeps it to the host that set it.</summary>
        public virtual string CookieDomain { get { return null; } }
        public List<Listing> Listings { get; } = new List<Listing>();
        public Dictionary<string, Upload> Files { get; } = new Dictionary<string, Upload>();

        public abstract void Handle(Req req);

        public Listing Store(string kind, string user, NameValueCollection fields)
        {
            var listing = new Listing { Id = nextId++, Kind = kind, User = user, Fields = new NameValueCollection(fields), Posted = DateTime.Now };
            Listings.Add(listing);
            Print("stored", listing);
            foreach (string name in fields.AllKeys)
            {
                foreach (string value in fields.GetValues(name) ?? new string[0])
                {
                    Console.WriteLine("    {0} = {1}", name, value);
                }
            }
            return listing;
        }

        /// <summary>The user's listings of one kind (any kind for null), newest first.</summary>
        public List<Listing> ListOf(string user, string kind)
        {
            return Listings.Where(l => l.User == user && (kind == null || l.Kind == kind)).OrderByDescending(l => l.Id).ToList();
        }

        public Listing Find(string user, string id)
        {
            return Listings.FirstOrDefault(l => l.User == user && l.Id.ToString() == id);
        }

        public void Delete(Listing listing)
        {
            Listings.Remove(listing);
            Print("deleted", listing);
        }

        public void Refresh(Listing listing)
        {
            listing.Refreshed = DateTime.Now;
            Print("refreshed", listing);
        }

        /// <summary>Keeps an uploaded file and returns the address it is stored under.</summary>
        public string SaveFile(Upload file, string folder)
        {
            string ext = System.IO.Path.GetExtension(file.FileName ?? "");
            string path = folder + (nextFile++) + (string.IsNullOrEmpty(ext) ? ".jpg" : ext.ToLowerInvariant());
            Files[path] = file;
            Console.WriteLine("[{0}] stored file {1} ({2}, {3} bytes)", GetType().Name, path, file.FileName, file.Data.Length);
            return path;
        }

        void Print(string what, Listing listing)
        {
            Console.WriteLine("[{0}] {1} listing {2} ({3}) of {4}", GetType().Name, what, listing.Id, listing.Kind, listing.User);
        }
    }

    public class Listing
    {
        public int Id { get; set; }
        public string Kind { get; set; }
        public string User { get; set; }
        public NameValueCollection Fields { get; set; }
        public DateTime Posted { get; set; }
        public DateTime? Refreshed { get; set; }
        public string this[string name] { get { return Fields[name]; } }
    }

    public class Upload
    {
        public string FileName { get; set; }
        public string ContentType { get; set; }
        public byte[] Data { get; set; }
    }
}
