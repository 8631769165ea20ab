/*
 * Stores one dockable as a database row: the row key is the dockable's Id, TabOwnerID links it to
 * its owning tab, and Data holds the dockable as serialized text. The parameterless constructor
 * fills every string with empty so rows can be created before values are assigned.
 */
using Dock.Model.Core;
using TradeApp.Core.Docking;
using System.ComponentModel.DataAnnotations;
using System.Collections.ObjectModel;

namespace TradeApp.Models.Configuration.Layout
{
    internal sealed class DBDocking
    {
        [Key]
        public string ID { get; set; }
        public string TabOwnerID { get; set; }
        public string Data { get; set; }

        public DBDocking()
        {
            this.ID = string.Empty;
            this.TabOwnerID = string.Empty;
            this.Data = string.Empty;
        }

        public DBDocking(IDockable dockable, string tabOwnerID)
        {
            this.ID = dockable.Id;
            this.TabOwnerID = tabOwnerID;
            // A new serializer is built on each call, with the open generic ObservableCollection<>
            // type passed to it.
            DockSerializer serializer = new DockSerializer(typeof(ObservableCollection<>));
            this.Data = serializer.Serialize(dockable);
        }
    }
}
