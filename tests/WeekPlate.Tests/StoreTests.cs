/*
 * Tests the Store against real files. Each test points XDG_DATA_HOME at a fresh temporary folder,
 * builds one or more Store instances, and checks both the in-memory state and what a second Store
 * reads back. The helpers write hand-made primary and backup files before construction, so the
 * recovery tests control exactly what Store finds when it starts. A new Store created after a
 * change proves the value reached disk rather than being held only in memory.
 */
using System;
using System.IO;
using System.Linq;
using WeekPlate.Core;
using Xunit;

namespace WeekPlate.Tests
{
    // Store finds its folder through LocalApplicationData, which is $XDG_DATA_HOME on Linux. The
    // variable is process-wide, so every test lives in this one class and none runs in parallel.
    public class StoreTests : IDisposable
    {
        private readonly string _home;
        private readonly string _primary;
        private readonly string _backup;

        public StoreTests()
        {
            // xUnit builds a new instance of the class for each test, so every test gets its own
            // unique folder and no files from an earlier test can seed it.
            _home = Path.Combine(Path.GetTempPath(), "weekplate-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
            // These are the paths the tests expect Store to use under the data folder. The backup
            // is the same file name with ".bak" appended.
            _primary = Path.Combine(_home, "WeekPlate", "store.xml");
            _backup = _primary + ".bak";
        }

        public void Dispose()
        {
            // The recursive delete removes any store and backup files together with the folder.
            Directory.Delete(_home, true);
        }

        private static string StoreXml(string recipes, string week)
        {
            return "<store><recipes>" + recipes + "</recipes><week>" + week + "</week></store>";
        }

        /// <summary>
        /// A null primary leaves no primary file at all, which is how the missing-file case is set
        /// up. The backup is written every time.
        /// </summary>
        private void WriteFiles(string primary, string backup)
        {
            // The folder has to exist before writing, because no Store has run yet to create it.
            Directory.CreateDirectory(Path.GetDirectoryName(_primary));
            if (primary != null) File.WriteAllText(_primary, primary);
            File.WriteAllText(_backup, backup);
        }

        /// <summary>
        /// This backup is valid: it has a single recipe with id 3 and a cooked Friday. A later
        /// assertion expects the next added id to be 4.
        /// </summary>
        private static readonly string GoodBackup = StoreXml(
            "<recipe id=\"3\" title=\"From backup\" notes=\"\" difficulty=\"2\"><ing name=\"rice\" amount=\"1 cup\" /></recipe>",
            "<day name=\"Friday\" recipeId=\"3\" cooked=\"1\" />");

        [Fact]
        public void FirstStartSeedsRecipesAndWritesTheFile()
        {
            var store = new Store();

            // The seed data has four recipes and all seven days, and only Monday and Wednesday are
            // planned.
            Assert.Equal(4, store.Recipes.Count);
            Assert.Equal(Store.Days.OrderBy(d => d), store.Week.Select(d => d.DayName).OrderBy(d => d));
            Assert.Equal(new[] { "Monday", "Wednesday" },
                store.Week.Where(d => d.RecipeId > 0).Select(d => d.DayName));
            Assert.True(File.Exists(_primary));
            Assert.Null(store.LastStorageError);
        }

        [Fact]
        public void AddRecipeCleansInputAndIsReadBackAfterRestart()
        {
            var store = new Store();
            // The assertions below show the input clean-up. The title is trimmed and difficulty 9
            // is capped to 5. Lines are split on CRLF and on semicolons, then on " - ", so "salt"
            // gets an empty amount. Id 5 follows the four seeded recipes.
            Recipe added = store.AddRecipe("  Pancakes ", "Rest the batter.", "flour - 200 g\r\nsalt;eggs - 2", 9);

            Assert.Equal(5, added.Id);
            Assert.Equal("Pancakes", added.Title);
            Assert.Equal(5, added.Difficulty);
            Assert.Equal(new[] { "flour|200 g", "salt|", "eggs|2" }, added.Lines.Select(l => l.Name + "|" + l.Amount));

            Recipe reloaded = new Store().FindRecipe(added.Id);
            Assert.Equal("Pancakes", reloaded.Title);
            Assert.Equal("Rest the batter.", reloaded.Notes);
            Assert.Equal(3, reloaded.Lines.Count);

            // A title made only of whitespace is rejected with an exception rather than stored.
            Assert.Throws<ArgumentException>(() => store.AddRecipe("   ", "", "", 2));
        }

        [Fact]
        public void AssignPlansTheDayAndClearsTheTickOnlyWhenTheRecipeChanges()
        {
            var store = new Store();
            Assert.True(store.Assign("Friday", 3));
            Assert.Equal(3, new Store().Week.Single(d => d.DayName == "Friday").RecipeId);

            Assert.True(store.ToggleCooked("Friday"));
            // Assigning the same recipe again keeps the tick. Only a different recipe clears it.
            Assert.True(store.Assign("Friday", 3));
            Assert.True(store.Week.Single(d => d.DayName == "Friday").Cooked);
            Assert.True(store.Assign("Friday", 4));
            Assert.False(store.Week.Single(d => d.DayName == "Friday").Cooked);

            // An unknown day name returns false instead of throwing.
            Assert.False(store.Assign("Someday", 3));
        }

        [Fact]
        public void ToggleCookedFlipsAndSavesTheTick()
        {
            var store = new Store();
            Assert.True(store.ToggleCooked("Monday"));
            Assert.True(new Store().Week.Single(d => d.DayName == "Monday").Cooked);
            Assert.True(store.ToggleCooked("Monday"));
            Assert.False(new Store().Week.Single(d => d.DayName == "Monday").Cooked);

            // Tuesday has no planned recipe in the seed, so toggling its tick is refused.
            Assert.False(store.ToggleCooked("Tuesday"));
        }

        [Fact]
        public void ShoppingListMergesIngredientsOfPlannedRecipesOnly()
        {
            var store = new Store();
            // Clearing the seeded plan means only Soup and Stew count toward the list.
            foreach (var day in store.Week) store.Assign(day.DayName, 0);
            var soup = store.AddRecipe("Soup", "", "Onion - 1\ncarrot - 2", 2);
            var stew = store.AddRecipe("Stew", "", " onion  - 2", 2);
            store.AddRecipe("Cake", "", "onion - 9\nsugar - 1 cup", 2);
            store.Assign("Monday", soup.Id);
            store.Assign("Tuesday", stew.Id);

            var list = store.BuildShoppingList();

            // "Onion" and " onion " merge case-insensitively after trimming, and the first
            // spelling is kept. Cake is not planned, so none of its onion or sugar appears.
            Assert.Equal(new[] { "Onion", "carrot" }, list.Select(i => i.Name));
            Assert.Equal("1, 2", list[0].Amounts);
            Assert.Equal(new[] { "Soup", "Stew" }, list[0].FromRecipes);
        }

        [Theory]
        [InlineData("<store><recipes>")]
        [InlineData(null)] // primary missing, e.g. after an interrupted replace
        public void BrokenPrimaryIsRestoredFromTheBackup(string primary)
        {
            WriteFiles(primary, GoodBackup);

            var store = new Store();

            Assert.Equal("From backup", store.Recipes.Single().Title);
            Assert.True(store.Week.Single(d => d.DayName == "Friday").Cooked);
            // After recovery, both files hold exactly the backup text.
            Assert.Equal(GoodBackup, File.ReadAllText(_primary));
            Assert.Equal(GoodBackup, File.ReadAllText(_backup));
            Assert.Equal(4, store.AddRecipe("Next", "", "", 2).Id);
        }

        [Fact]
        public void BothFilesBrokenLeavesThemUnchangedAndRefusesToSave()
        {
            WriteFiles("<store><recipes>", "not xml");

            var store = new Store();

            // With both files unreadable, Store falls back to the four seed recipes, records an
            // error, and refuses to write. Save returns false and AddRecipe returns null.
            Assert.Equal(4, store.Recipes.Count);
            Assert.NotNull(store.LastStorageError);
            Assert.False(store.Save());
            Assert.Null(store.AddRecipe("Lost", "", "", 2));
            Assert.Equal("<store><recipes>", File.ReadAllText(_primary));
            Assert.Equal("not xml", File.ReadAllText(_backup));
        }

        [Theory]
        [InlineData("<recipe id=\"1\" title=\"A\" notes=\"\" difficulty=\"2\"><tag /></recipe>", "")]
        [InlineData("<recipe id=\"1\" title=\"A\" notes=\"\" difficulty=\"2\" /><recipe id=\"1\" title=\"B\" notes=\"\" difficulty=\"2\" />", "")]
        [InlineData("<recipe id=\"1\" title=\"A\" notes=\"\" difficulty=\"2\" />", "<day name=\"Monday\" recipeId=\"2\" cooked=\"0\" />")]
        [InlineData("<recipe id=\"1\" title=\"A\" notes=\"\" difficulty=\"2\" />", "<day name=\"Monday\" recipeId=\"0\" cooked=\"1\" />")]
        [InlineData("<recipe id=\"1\" title=\"A\" notes=\"\" difficulty=\"6\" />", "")]
        [InlineData("<recipe id=\"1\" title=\"A\" notes=\"\" difficulty=\"2\" />", "<day name=\"monday\" recipeId=\"1\" cooked=\"0\" />")]
        public void InvalidPrimaryIsRefusedInFavourOfTheBackup(string recipes, string week)
        {
            // Each case is well-formed XML that breaks a rule: an unknown child element, a
            // duplicate id, a day pointing to a missing recipe, a tick on a day with no recipe,
            // difficulty 6, or a lowercase day name.
            WriteFiles(StoreXml(recipes, week), GoodBackup);

            Assert.Equal("From backup", new Store().Recipes.Single().Title);
        }
    }
}
