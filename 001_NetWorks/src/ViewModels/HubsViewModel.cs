/*
 * DataContext of HubsView: the hub list the tiles and rows bind to. HubsView refills the same
 * collection from HubRegistryService whenever hubs are installed, deleted or saved.
 */
using System.Collections.ObjectModel;
using NetWorks.Models;

namespace NetWorks.ViewModels
{
    public class HubsViewModel
    {
        public ObservableCollection<HubDefinition> Hubs { get; } = new();
    }
}
