/*
 * Keeps the layout autosave flag and moves it to and from an EF Core DbContext as one string
 * setting. SaveToDB queues a DBSettingItem that holds the bool's text, and LoadFromDB finds that
 * item again by the same key. Both sides build the key through GetPropertyID, so the key format
 * must stay in step between them.
 */
using Microsoft.EntityFrameworkCore;
using TradeApp.Core.Interfaces;

namespace TradeApp.Models.Configuration.App
{
    /// <summary>
    /// Contains logic the layouts of different app part
    /// </summary>

    internal sealed class LayoutConfig : IDBSettings
    {
        #region Fields

        bool isAutosaveEnabled = true;

        #endregion

        #region Properties
        public bool IsAutosaveEnabled
        {
            get => isAutosaveEnabled;
            set => isAutosaveEnabled = value;
        }
        #endregion

        #region IDBSettings

        /// <summary>
        /// Only the first argument is used, so GetPropertyID(nameof(IsAutosaveEnabled)) gives
        /// "LayoutConfig.IsAutosaveEnabled"; an empty array throws IndexOutOfRangeException.
        /// </summary>
        public string GetPropertyID(params object[] properties)
        {
            return $"{nameof(LayoutConfig)}.{properties[0]}";
        }

        public void SaveToDB(DbContext context)
        {
            // Add only marks the item for insertion in the context; the caller must save the
            // context for it to be stored.
            context.Add(new DBSettingItem(GetPropertyID(nameof(IsAutosaveEnabled)), IsAutosaveEnabled.ToString()));
        }
         
        public void LoadFromDB(DbContext context)
        {
            var find = context.Find<DBSettingItem>(GetPropertyID(nameof(IsAutosaveEnabled)));
            // Falls back to true when no row exists or the text does not parse, so only stored
            // text that parses as false, such as "False", turns autosave off.
            IsAutosaveEnabled = find == null || !bool.TryParse(find.Data, out var value) || value;
        }
        #endregion

        #region IDbData

        public void Dispose()
        {
        }

        #endregion

        #region Internal methods

        internal void InitializeDefault()
        {
            IsAutosaveEnabled = true;
        }

        #endregion
    }
}
