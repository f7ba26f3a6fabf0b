/*
 * Maps each Category to a lookup key, an emoji and a name key through one fixed table, and keeps a
 * separate emoji list. Lookups scan the table in order.
 */
namespace Until.Models
{
    public static class Categories
    {
        public sealed record Info(Category Value, string Key, string Emoji, string NameKey);

        public static readonly IReadOnlyList<Info> All = new List<Info>
        {
            new(Category.Birthday, "birthday", "🎂", "CAT_BIRTHDAY"),
            new(Category.Anniversary, "anniversary", "💍", "CAT_ANNIVERSARY"),
            new(Category.Holiday, "holiday", "🎉", "CAT_HOLIDAY"),
            new(Category.Travel, "travel", "✈️", "CAT_TRAVEL"),
            new(Category.Work, "work", "💼", "CAT_WORK"),
            new(Category.School, "school", "🎓", "CAT_SCHOOL"),
            new(Category.Personal, "personal", "⭐", "CAT_PERSONAL"),
            new(Category.Sport, "sport", "🏆", "CAT_SPORT"),
            new(Category.Other, "other", "📅", "CAT_OTHER"),
        };

        /// <summary>
        /// Independent of All: these emoji are not tied to any Category entry.
        /// </summary>
        public static readonly string[] Emoji =
        {
            "🎂","🎉","🎁","💍","❤️","👶","🎓","📚",
            "✈️","🏖️","🏔️","🚗","🏠","💼","🚀","💻",
            "📅","⏰","🎄","🎃","🐣","🎆","🥂","🕯️",
            "☀️","❄️","🌸","🌍","🏆","⚽","🏃","🚴",
            "🎮","🎬","🎵","🎤","🎨","📷","🍕","🍰","☕","🐶",
            "🐱","💪","🧘","🌱","🌙","⭐"
        };

        /// <summary>
        /// An unmatched value falls back to the table's last entry, Category.Other, so this never
        /// returns null.
        /// </summary>
        public static Info Of(Category c) =>
            All.FirstOrDefault(i => i.Value == c) ?? All[^1];

        /// <summary>
        /// Matches the key with ordinal, case-sensitive equality; an unknown key gives null instead
        /// of a fallback.
        /// </summary>
        public static Info? FromKey(string key) => All.FirstOrDefault(i => i.Key == key);
    }
}
