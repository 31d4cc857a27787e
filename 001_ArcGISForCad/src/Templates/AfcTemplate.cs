/*
 * Describes one template by name, location and description, with an optional thumbnail that is
 * frozen when possible.
 */
using System.Windows.Media.Imaging;

namespace ArcGISForCad.Templates
{
    public class AfcTemplate : ITemplate
    {
        public string Name { get; }

        public string Location { get; }

        public string Description { get; }

        public BitmapImage Thumbnail { get; }

        public AfcTemplate(string name, string location, string description)
        {
            Name = name;
            Location = location;
            Description = description;
        }

        public AfcTemplate(string name, string location, string description, BitmapImage thumbnail) : this(name, location,
            description)
        {
            if (thumbnail == null)
            {
                return;
            }

            Thumbnail = thumbnail;
            // Freezing makes the WPF bitmap read-only so it can be used from threads other than
            // its creator's. A null thumbnail leaves Thumbnail null.
            if (!Thumbnail.IsFrozen && Thumbnail.CanFreeze)
            {
                Thumbnail.Freeze();
            }
        }
    }
}
