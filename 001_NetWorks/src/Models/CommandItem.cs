/*
 * A named command with search tags, the words StaticConstraintValidator accepts as typed prefixes.
 */
using System.Collections.Generic;

namespace NetWorks.Models;

public class CommandItem
{
    public string Title { get; set; } = "";
    public List<string> Tags { get; set; } = new();
}
