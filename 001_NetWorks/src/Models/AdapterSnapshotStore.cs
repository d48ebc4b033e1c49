/*
 * The contents of adapter-snapshots.json: one history per adapter.
 */
using System.Collections.Generic;

namespace NetWorks.Models;

public class AdapterSnapshotStore
{
    public List<AdapterHistory> Adapters { get; set; } = new();
}
