/*
 * Plain data holder for a media entry's file name, date, size, thumbnail and ID, all kept as
 * strings.
 */
namespace DorriTor
{
    public class MediaItem
    {
        public string Filename { get; set; }

        public string Date { get; set; }

        public string Size { get; set; }

        public string Thumbnail { get; set; }

        public string ID { get; set; }
    }
}
