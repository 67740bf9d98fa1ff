/*
 * An ID and display name pair whose ToString returns the name.
 */
namespace LorsaNo.Models
{
    public sealed class SimpleItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;

        public override string ToString() => Name;
    }
}
