/*
 * Shows the shopping list as read-only rows: each ShopItem becomes a name plus a detail line of
 * its amounts and the recipes it comes from.
 */
using System.Collections.Generic;
using System.Windows;
using WeekPlate.Core;

namespace WeekPlate
{
    public partial class ShopWindow : Window
    {
        public ShopWindow(List<ShopItem> items)
        {
            InitializeComponent();
            List<ShopRow> rows = new List<ShopRow>();
            for (int i = 0; i < items.Count; i++)
            {
                ShopItem item = items[i];
                ShopRow row = new ShopRow();
                row.Name = item.Name;
                string fromLine = string.Join(", ", item.FromRecipes);
                // The amounts and separator are dropped when Amounts is empty; e.g. "200 g" from
                // Pancakes and Crepes gives "200 g  ·  Pancakes, Crepes", and with no amounts just
                // "Pancakes, Crepes".
                row.Detail = (string.IsNullOrEmpty(item.Amounts) ? string.Empty : item.Amounts + "  ·  ") + fromLine;
                rows.Add(row);
            }
            ShopList.ItemsSource = rows;
        }
    }

    public class ShopRow
    {
        public string Name { get; set; }
        public string Detail { get; set; }
    }
}
