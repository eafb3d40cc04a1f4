/*
 * Main window of the meal planner: it holds one Store and renders it as a row of day cards, plus a
 * recipe list with a detail pane. Adding a recipe, pinning the selected recipe to the selected
 * day, and clicking a day card to toggle cooked each call the Store. On success the view is
 * rebuilt with Refresh, and on failure the Store's last storage error is shown. The Store builds
 * the shopping list, which is handed to a modal ShopWindow.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WeekPlate.Core;

namespace WeekPlate
{
    public partial class MainWindow : Window
    {
        private readonly Store _store;

        public MainWindow()
        {
            InitializeComponent();
            _store = new Store();
            // Reports any storage error the Store recorded while it was being created, before the
            // window is filled.
            ShowStorageError();
            foreach (string day in Store.Days)
                DayBox.Items.Add(day);
            // Preselects the first day so that Pin_Click has a day to use.
            DayBox.SelectedIndex = 0;
            Refresh();
        }

        private void AddRecipe_Click(object sender, RoutedEventArgs e)
        {
            PromptWindow prompt = new PromptWindow();
            prompt.Owner = this;
            // ShowDialog returns true only when PromptWindow's Ok_Click accepted a non-empty
            // title; Cancel or closing the window skips the save.
            if (prompt.ShowDialog() == true)
            {
                // A null result from AddRecipe signals failure, which is reported through
                // LastStorageError.
                if (_store.AddRecipe(prompt.TitleValue, prompt.NotesValue, prompt.LinesValue, prompt.DifficultyValue) != null)
                    Refresh();
                else
                    ShowStorageError();
            }
        }

        private void Shop_Click(object sender, RoutedEventArgs e)
        {
            ShopWindow shop = new ShopWindow(_store.BuildShoppingList());
            shop.Owner = this;
            shop.ShowDialog();
        }

        private void Pin_Click(object sender, RoutedEventArgs e)
        {
            RecipeRow row = RecipeList.SelectedItem as RecipeRow;
            // Pinning needs both a recipe and a day selected; otherwise the click does nothing.
            if (row == null || DayBox.SelectedItem == null) return;

            if (_store.Assign(DayBox.SelectedItem.ToString(), row.Id))
                Refresh();
            else
                ShowStorageError();
        }

        private void RecipeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RecipeRow row = RecipeList.SelectedItem as RecipeRow;
            if (row == null)
            {
                DetailBox.Text = string.Empty;
                return;
            }
            // The row holds only Id, Title and Summary, so the full recipe is looked up again by
            // Id.
            ShowRecipeDetails(_store.FindRecipe(row.Id));
        }

        /// <summary>
        /// Renders the title, the difficulty, one "- name" line per ingredient with "  (amount)"
        /// appended only when Amount is non-empty, then the notes after a blank line; e.g. Flour
        /// with amount 200 g shows as "- Flour  (200 g)".
        /// </summary>
        private void ShowRecipeDetails(Recipe recipe)
        {
            if (recipe == null)
            {
                DetailBox.Text = string.Empty;
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(recipe.Title);
            sb.AppendLine("Difficulty " + recipe.Difficulty);
            sb.AppendLine();
            for (int i = 0; i < recipe.Lines.Count; i++)
            {
                sb.Append("- ");
                sb.Append(recipe.Lines[i].Name);
                if (!string.IsNullOrEmpty(recipe.Lines[i].Amount))
                {
                    sb.Append("  (");
                    sb.Append(recipe.Lines[i].Amount);
                    sb.Append(")");
                }
                sb.AppendLine();
            }
            if (!string.IsNullOrEmpty(recipe.Notes))
            {
                sb.AppendLine();
                sb.Append(recipe.Notes);
            }
            DetailBox.Text = sb.ToString();
        }

        /// <summary>
        /// Rebuilds the whole view from the Store: day cards are recreated from scratch and the
        /// recipe list gets new row objects, so the previous selection has to be restored by Id
        /// afterwards.
        /// </summary>
        private void Refresh()
        {
            RecipeRow keepSelected = RecipeList.SelectedItem as RecipeRow;
            // Id 0 stands for no selection; the restore step below runs only for positive ids.
            int keepId = keepSelected != null ? keepSelected.Id : 0;

            DayGrid.Children.Clear();
            for (int d = 0; d < Store.Days.Length; d++)
            {
                DayPlan plan = null;
                // Finds this day's plan by a case-insensitive name match; a day with no plan gets
                // no card at all.
                for (int w = 0; w < _store.Week.Count; w++)
                {
                    if (string.Equals(_store.Week[w].DayName, Store.Days[d], StringComparison.OrdinalIgnoreCase))
                    {
                        plan = _store.Week[w];
                        break;
                    }
                }
                if (plan == null) continue;

                // A plan whose recipe can't be found still gets a card, titled "open plate".
                Recipe recipe = _store.FindRecipe(plan.RecipeId);
                Border card = new Border();
                card.Background = (System.Windows.Media.Brush)FindResource("CardBrush");
                card.BorderBrush = (System.Windows.Media.Brush)FindResource("BorderBrush");
                card.BorderThickness = new Thickness(1);
                card.Margin = new Thickness(4, 0, 4, 0);
                card.Padding = new Thickness(8);
                // The day name kept in Tag is what DayCard_Click passes to ToggleCooked.
                card.Tag = plan.DayName;
                card.Cursor = Cursors.Hand;
                card.MouseLeftButtonDown += DayCard_Click;

                StackPanel panel = new StackPanel();
                TextBlock dayLabel = new TextBlock();
                // Shows the first three letters uppercased, e.g. Monday becomes MON; DayName must
                // have at least three characters, or Substring throws.
                dayLabel.Text = plan.DayName.Substring(0, 3).ToUpperInvariant();
                dayLabel.Foreground = (System.Windows.Media.Brush)FindResource("AccentBrush");
                dayLabel.FontSize = 12;
                panel.Children.Add(dayLabel);

                TextBlock title = new TextBlock();
                title.Text = recipe != null ? recipe.Title : "open plate";
                title.TextWrapping = TextWrapping.Wrap;
                title.Margin = new Thickness(0, 6, 0, 6);
                panel.Children.Add(title);

                TextBlock status = new TextBlock();
                status.Text = plan.Cooked ? "cooked" : "planned";
                status.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
                status.FontSize = 11;
                panel.Children.Add(status);

                card.Child = panel;
                DayGrid.Children.Add(card);
            }

            List<RecipeRow> rows = new List<RecipeRow>();
            for (int i = 0; i < _store.Recipes.Count; i++)
            {
                Recipe recipe = _store.Recipes[i];
                RecipeRow row = new RecipeRow();
                row.Id = recipe.Id;
                row.Title = recipe.Title;
                // E.g. a recipe with 3 lines and difficulty 2 reads "3 items  ·  difficulty 2".
                row.Summary = recipe.Lines.Count + " items  ·  difficulty " + recipe.Difficulty;
                rows.Add(row);
            }
            RecipeList.ItemsSource = rows;

            // The new rows are fresh objects, so the old selection is matched by Id and its
            // details redrawn; if no row matches, nothing is selected.
            if (keepId > 0)
            {
                for (int r = 0; r < rows.Count; r++)
                {
                    if (rows[r].Id == keepId)
                    {
                        RecipeList.SelectedItem = rows[r];
                        ShowRecipeDetails(_store.FindRecipe(keepId));
                        break;
                    }
                }
            }
        }

        private void DayCard_Click(object sender, MouseButtonEventArgs e)
        {
            Border card = sender as Border;
            if (card == null) return;

            // Each click flips the cooked flag of that day's plan; the card text switches between
            // "planned" and "cooked" on the Refresh that follows.
            if (_store.ToggleCooked(card.Tag.ToString()))
                Refresh();
            else
                ShowStorageError();
        }

        /// <summary>
        /// Does nothing when LastStorageError is null or empty, which lets the constructor call it
        /// unconditionally.
        /// </summary>
        private void ShowStorageError()
        {
            if (!string.IsNullOrEmpty(_store.LastStorageError))
                MessageBox.Show(_store.LastStorageError, "Week Plate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Display row for RecipeList; Id links a row back to its Recipe in the Store.
    /// </summary>
    public class RecipeRow
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public string Summary { get; set; }
    }
}
