/*
 * Saves and restores the tape's per-window layout through LayoutDBContext: the symbol layout, link
 * ID, symbol filter, tab titles, user settings and column widths, visibility and order. Keys are
 * built by GetPropertyID, so each window's entries stay separate. Loading reads every value with a
 * fallback for a missing or unparsable entry, then tries to resolve the saved symbol against the
 * matching exchange; if the symbols are not loaded yet, _symbolLayout stays pending for
 * OnSymbolsLoaded. Column changes made by the user also write the global column config through
 * OnColumnsLayoutChanged.
 */
using System;
using System.Globalization;
using TradeApp.Core.Configuration.Contexts;
using TradeApp.Core.Enums;
using TradeApp.Models.Configuration;
using TradeApp.Models.Configuration.TradeTape;
using TradeApp.TradingSystem.Interfaces;
using TradeApp.Windows.TradeTape.Enums;
using Braroro.Utils;

namespace TradeApp.ViewModels.Docking.Documents
{
    internal sealed partial class TradeTapeViewModel
    {
        private void OnColumnsLayoutChanged(object sender, EventArgs e)
        {
            UpdateGlobalColumnsConfig();
        }

        public override void SaveToDB(LayoutDBContext context)
        {
            // When no symbol is resolved yet, the pending layout from the last load is saved again
            // so the saved choice is not lost.
            SymbolLayout symbolLayout = Symbol != null ? new SymbolLayout(Symbol) : _symbolLayout;

            if (symbolLayout != null)
                context.WindowConfig.Add(new DBSettingItem(GetPropertyID("SymbolLayout"), symbolLayout.ToString()));

            // Null text values are stored as empty strings so each key is always written.
            context.WindowConfig.Add(new DBSettingItem(GetPropertyID("LinkedSenderID"), LinkedSenderID ?? string.Empty));
            context.WindowConfig.Add(new DBSettingItem(GetPropertyID("SymbolFilterType"), SymbolFilterType.AsString()));

            context.WindowConfig.Add(new DBSettingItem(GetPropertyID("TabBaseAssetTitle"), TabBaseAssetTitle ?? string.Empty));
            context.WindowConfig.Add(new DBSettingItem(GetPropertyID("TabQuoteAssetTitle"), TabQuoteAssetTitle ?? string.Empty));
            context.WindowConfig.Add(new DBSettingItem(GetPropertyID("SymbolTypeTitle"), SymbolTypeTitle ?? string.Empty));

            UserSettings.SaveToDB(context, Id);
            SaveColumnsToDB(context);
        }

        public override void LoadFromDB(LayoutDBContext context)
        {
            DBSettingItem settingItem = context.Find<DBSettingItem>(GetPropertyID("SymbolLayout"));
            // A missing entry leaves no pending layout, so nothing is restored later.
            _symbolLayout = settingItem == null ? null : new SymbolLayout(settingItem.Data);

            settingItem = context.Find<DBSettingItem>(GetPropertyID("LinkedSenderID"));
            LinkedSenderID = settingItem != null ? settingItem.Data : string.Empty;

            settingItem = context.Find<DBSettingItem>(GetPropertyID("SymbolFilterType"));
            // A missing or unparsable filter falls back to All.
            SymbolFilterType = settingItem == null ? SymbolFilterType.All : settingItem.Data.FromString<SymbolFilterType>(SymbolFilterType.All);

            _ = context.Find<DBSettingItem>(GetPropertyID("SymbolTitle"));

            settingItem = context.Find<DBSettingItem>(GetPropertyID("TabBaseAssetTitle"));
            // A blank stored title keeps the current value, which the constructor set through
            // UpdateTabTitle.
            TabBaseAssetTitle = string.IsNullOrWhiteSpace(settingItem?.Data) ? TabBaseAssetTitle : settingItem.Data;

            settingItem = context.Find<DBSettingItem>(GetPropertyID("TabQuoteAssetTitle"));
            TabQuoteAssetTitle = string.IsNullOrWhiteSpace(settingItem?.Data) ? TabQuoteAssetTitle : settingItem.Data;

            settingItem = context.Find<DBSettingItem>(GetPropertyID("SymbolTypeTitle"));
            SymbolTypeTitle = string.IsNullOrWhiteSpace(settingItem?.Data) ? SymbolTypeTitle : settingItem.Data;

            // The user settings are replaced by the loaded ones before the symbol is restored,
            // because RestoreSymbolFromLayout calls RecalcLong on UserSettings.
            UserSettings = TradeTapeUserConfig.LoadFromDB(context, Id);
            LoadColumnsFromDB(context);

            if (_symbolLayout != null)
            {
                IExchange exchange = TradingSystem.TradingCore.ExchangeStorage.GetRelatedExchange(_symbolLayout.Exchange);

                // When GetRelatedExchange returns a different exchange, the layout is re-targeted
                // to it so both this restore and OnSymbolsLoaded look there.
                if (exchange != null && exchange.Type != _symbolLayout.Exchange)
                    _symbolLayout.Exchange = exchange.Type;

                if (exchange != null)
                    RestoreSymbolFromLayout(exchange);
            }
        }

        private void SaveColumnsToDB(LayoutDBContext context)
        {
            // The order is stored as comma-separated column type names, with width and visibility
            // under per-type keys.
            context.WindowConfig.Add(new DBSettingItem(GetPropertyID("ColumnsOrder"), string.Join(',', Array.ConvertAll(Columns.Columns, c => c.Type.ToString()))));

            foreach (TradeTapeColumn column in Columns.Columns)
            {
                // Widths are written with the invariant culture so the invariant-culture parse in
                // LoadColumnsFromDB reads the same digits in any locale.
                context.WindowConfig.Add(new DBSettingItem(GetPropertyID("ColumnWidth" + column.Type.ToString()), column.Width.ToString(CultureInfo.InvariantCulture)));
                context.WindowConfig.Add(new DBSettingItem(GetPropertyID("ColumnVisible" + column.Type.ToString()), column.IsVisible.ToString()));
            }
        }

        private void LoadColumnsFromDB(LayoutDBContext context)
        {
            // IsLoading stays set while the stored values are applied, and Recalculate runs once
            // after the order is applied.
            Columns.IsLoading = true;

            foreach (TradeTapeColumn column in Columns.Columns)
            {
                // Width and visibility are applied only when the entry exists and parses;
                // otherwise the column keeps its cloned global value.
                if (context.Find<DBSettingItem>(GetPropertyID("ColumnWidth" + column.Type.ToString())) is DBSettingItem widthItem
                    && int.TryParse(widthItem.Data, NumberStyles.Integer, CultureInfo.InvariantCulture, out int width))
                    Columns.SetWidth(column.Type, width);

                if (context.Find<DBSettingItem>(GetPropertyID("ColumnVisible" + column.Type.ToString())) is DBSettingItem visibleItem
                    && bool.TryParse(visibleItem.Data, out bool visible))
                    Columns.SetVisible(column.Type, visible);
            }

            DBSettingItem orderItem = context.Find<DBSettingItem>(GetPropertyID("ColumnsOrder"));
            if (orderItem != null)
            {
                var parsed = new System.Collections.Generic.List<TradeTapeColumnType>();
                // Names that do not parse as TradeTapeColumnType are dropped, and empty segments
                // are skipped, so a stored list with one unknown name still applies the rest in
                // order.
                foreach (string name in orderItem.Data.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (Enum.TryParse(name, out TradeTapeColumnType type))
                        parsed.Add(type);
                }

                Columns.ApplyOrder(parsed);
            }

            Columns.IsLoading = false;
            Columns.Recalculate();
        }
    }
}
