using System.Collections.Generic;

/// <summary>
/// A printer paper the head-jar label sheet can be laid out on. The name is what the user picks and
/// what is saved; HeadJarSheetBuilder maps it to the page size.
/// </summary>
public class PaperSpec
{
    public readonly string name;

    public PaperSpec(string name)
    {
        this.name = name;
    }

    /// <summary>The papers offered, in dropdown order.</summary>
    public static List<PaperSpec> All()
    {
        return new List<PaperSpec>
        {
            new PaperSpec("Letter"), new PaperSpec("A4"), new PaperSpec("Legal"),
            new PaperSpec("A3"), new PaperSpec("Tabloid"), new PaperSpec("A5")
        };
    }

    public static PaperSpec Default()
    {
        return All()[0];
    }
}
