/*
 * Reads a listings file: an XML list of HouseData. Photo paths may be relative to the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using HouseClient;

namespace Ixtalor
{
    public static class Listings
    {
        public static List<HouseData> Load(string path)
        {
            List<HouseData> houses;
            using (var stream = File.OpenRead(path))
            {
                houses = (List<HouseData>)new XmlSerializer(typeof(List<HouseData>)).Deserialize(stream);
            }
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (HouseData house in houses)
            {
                foreach (HouseImage image in house.AllImages)
                {
                    image.LocalImage = Path.Combine(folder, image.LocalImage);
                }
            }
            return houses;
        }
    }
}
