/*
 * Stores one tab document of a workspace as a database row, keyed by the tab's Id and linked to
 * its workspace through WorkspaceID. The caller supplies its position among the workspace's tabs
 * and whether it is the active one.
 */
using System.ComponentModel.DataAnnotations;
using TradeApp.ViewModels.Docking.Documents;

namespace TradeApp.Models.Configuration.Layout
{
    internal sealed class DBTabDocument
    {
        [Key]
        public string ID { get; set; }
        public string WorkspaceID { get; set; }
        public string Title { get; set; }
        public int Order { get; set; }
        public bool IsActive { get; set; }
        public bool IsGroup { get; set; }

        public DBTabDocument()
        {
            this.ID = string.Empty;
            this.WorkspaceID = string.Empty;
            this.Title = string.Empty;
        }

        public DBTabDocument(TabDocumentViewModel tab, string workspaceID, bool isActive, int order)
        {
            this.ID = tab.Id;
            this.WorkspaceID = workspaceID;
            this.Title = tab.Title;
            this.Order = order;
            this.IsActive = isActive;
            // True for a TabGroupViewModel or any subclass of it, so restoring code can tell group
            // tabs from plain document tabs.
            this.IsGroup = tab is TabGroupViewModel;
        }
    }
}
