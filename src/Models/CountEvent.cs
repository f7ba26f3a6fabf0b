/*
 * A mutable event with usable defaults, and a Clone that copies it either as a new event or as the
 * same one.
 */
namespace Until.Models
{
    public sealed class CountEvent
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; } = "";
        public string Emoji { get; set; } = "📅";
        public Category Category { get; set; }
        public int Gradient { get; set; }
        /// <summary>
        /// Evaluated at construction, so the default is thirty days after that day's midnight.
        /// </summary>
        public DateTime Date { get; set; } = DateTime.Today.AddDays(30);
        public bool AllDay { get; set; } = true;
        public Repeat Repeat { get; set; }
        public string Note { get; set; } = "";
        public List<int> Reminders { get; set; } = new();
        public int? SinceYear { get; set; }
        public DateTime? StartDate { get; set; }            // stored start; null = derived
        public DateTime Created { get; set; } = DateTime.Now;
        public bool Pinned { get; set; }
        public string? Holiday { get; set; }                // holiday rule key; when set, the event repeats
        public string? Image { get; set; }

        public CountEvent Clone(bool fresh = true)
        {
            // MemberwiseClone is shallow. Strings are immutable, but the Reminders list would be
            // shared, so the next line gives the copy its own list.
            var c = (CountEvent)MemberwiseClone();
            c.Reminders = new List<int>(Reminders);
            // A fresh copy gets a new id, a new creation time and is unpinned; with fresh false it
            // keeps the original identity.
            if (fresh) { c.Id = Guid.NewGuid().ToString("N"); c.Created = DateTime.Now; c.Pinned = false; }
            return c;
        }
    }
}
