/*
 * Modal form for a new recipe. Ok_Click checks and normalizes the input into the public fields,
 * then closes with DialogResult true, and MainWindow reads those fields after ShowDialog. Cancel
 * closes with false and leaves the defaults.
 */
using System.Windows;

namespace WeekPlate
{
    public partial class PromptWindow : Window
    {
        public string TitleValue;
        public string NotesValue;
        public string LinesValue;
        public int DifficultyValue;

        public PromptWindow()
        {
            InitializeComponent();
            // These defaults are what a cancelled dialog reports. Difficulty 2 matches
            // DifficultyBox's initial text.
            TitleValue = string.Empty;
            NotesValue = string.Empty;
            LinesValue = string.Empty;
            DifficultyValue = 2;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only title keeps the dialog open and puts focus back on the
            // title box.
            TitleValue = (TitleBox.Text ?? string.Empty).Trim();
            if (TitleValue.Length == 0)
            {
                MessageBox.Show(this, "Enter a recipe title before saving.", "New recipe",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                TitleBox.Focus();
                return;
            }

            // Notes and ingredient lines are passed on untrimmed.
            NotesValue = NotesBox.Text;
            LinesValue = LinesBox.Text;

            int difficulty;
            // Unparseable input falls back to 2, then the value is clamped to 1–5: "7" becomes 5,
            // "0" becomes 1, "abc" becomes 2.
            if (!int.TryParse(DifficultyBox.Text, out difficulty))
                difficulty = 2;
            if (difficulty < 1) difficulty = 1;
            if (difficulty > 5) difficulty = 5;
            DifficultyValue = difficulty;

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
