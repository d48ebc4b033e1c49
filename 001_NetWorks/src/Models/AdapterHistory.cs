/*
 * The recorded states of one adapter: the first state NetWorks saw and the recent ones, newest first.
 */
using System.Collections.Generic;

namespace NetWorks.Models;

public class AdapterHistory
{
    public string AdapterId { get; set; } = "";
    public string Name { get; set; } = "";
    public AdapterSnapshot? FirstSeen { get; set; }
    public List<AdapterSnapshot> Recent { get; set; } = new();
}
