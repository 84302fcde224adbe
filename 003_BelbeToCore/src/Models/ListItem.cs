/*
 * One list entry: its nesting level, ordered flag, text, and nested child entries.
 */
using System.Collections.Generic;

namespace BelbeTo.Core.Models;

public class ListItem
{
    public int Level { get; set; }

    public bool IsOrdered { get; set; }

    public string Content { get; set; } = string.Empty;

    public List<ListItem> Children { get; set; } = new List<ListItem>();
}
