// Stand-in for LethalLevelLoader (the optional level loader): the items it knows, each with where it
// came from. The host fills the list.
using System.Collections.Generic;

namespace LethalLevelLoader;

public enum ContentType { Vanilla, Custom }

public class ExtendedItem
{
    public Item Item { get; set; }
    public ContentType ContentType { get; set; }
    public string ModName { get; set; }
}

public static class PatchedContent
{
    public static List<ExtendedItem> ExtendedItems { get; } = new List<ExtendedItem>();
}
