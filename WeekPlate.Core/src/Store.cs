/*
 * Keeps a recipe collection and a seven-day meal plan in memory and persists them as XML in a
 * folder under local application data, with a backup file beside it. The constructor loads the
 * primary file, falls back to the backup, and uses seeded sample data when neither validates or
 * when no file exists yet. AddRecipe, Assign and ToggleCooked change the in-memory lists first,
 * then call Save, and undo their change if Save returns false. Save writes a temporary file and
 * swaps it in so the previous primary becomes the backup. A _canSave flag, shared by the
 * constructor, Save and RestorePrimaryFromBackup, blocks all writes once the files cannot be used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace WeekPlate.Core
{
    /// <summary>
    /// One ingredient line, filled by ParseLines splitting the text at the first " - "; Amount
    /// stays empty when there is no separator.
    /// </summary>
    public class RecipeLine
    {
        public string Name;
        public string Amount;
        public RecipeLine() { Name = string.Empty; Amount = string.Empty; }
    }

    /// <summary>
    /// TryLoad accepts only positive, unique Ids and a Difficulty from 1 to 5; AddRecipe clamps
    /// Difficulty into that range.
    /// </summary>
    public class Recipe
    {
        public int Id;
        public string Title;
        public string Notes;
        public int Difficulty;
        public List<RecipeLine> Lines;

        public Recipe() { Title = string.Empty; Notes = string.Empty; Lines = new List<RecipeLine>(); }
    }

    /// <summary>
    /// When loaded, Cooked may be true only if RecipeId is non-zero.
    /// </summary>
    public class DayPlan
    {
        public string DayName;
        public int RecipeId; // 0 = nothing planned
        public bool Cooked;
        public DayPlan() { DayName = string.Empty; }
    }

    /// <summary>
    /// One merged entry per ingredient name: Amounts joins the raw amounts with ", ", and
    /// FromRecipes holds each contributing title once.
    /// </summary>
    public class ShopItem
    {
        public string Name;
        public string Amounts;
        public List<string> FromRecipes;
        public ShopItem() { Name = string.Empty; Amounts = string.Empty; FromRecipes = new List<string>(); }
    }

    public class Store
    {
        /// <summary>
        /// The only accepted day names in loaded files, and the order in which missing days are
        /// appended.
        /// </summary>
        public static readonly string[] Days = {
            "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday"
        };

        private readonly string _path;
        private readonly string _backupPath;
        /// <summary>
        /// After a load this is one more than the largest recipe id, so new ids do not collide with
        /// loaded ones.
        /// </summary>
        private int _nextRecipeId = 1;
        /// <summary>
        /// Nothing sets this back to true, so once saving is disabled it stays disabled for this
        /// Store's lifetime.
        /// </summary>
        private bool _canSave = true;
        public List<Recipe> Recipes;
        public List<DayPlan> Week;
        /// <summary>
        /// Null until an error occurs, and cleared only by a successful Save.
        /// </summary>
        public string LastStorageError { get; private set; }

        public Store()
        {
            Recipes = new List<Recipe>();
            Week = new List<DayPlan>();
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WeekPlate");
            _path = Path.Combine(folder, "store.xml");
            _backupPath = _path + ".bak";
            try
            {
                Directory.CreateDirectory(folder);
                // With neither file present this is a first run, and the seed data is saved at
                // once so both files get created.
                if (File.Exists(_path) || File.Exists(_backupPath))
                {
                    // If the primary is missing or fails validation, the backup is tried next; only
                    // when both fail does the store fall back to seed data, and saving is then
                    // disabled so neither damaged file gets overwritten.
                    if (!TryLoad(_path))
                    {
                        // A failed TryLoad leaves Recipes and Week untouched because it builds
                        // into local lists, so the backup attempt starts from a clean state.
                        if (!File.Exists(_backupPath) || !TryLoad(_backupPath))
                        {
                            ResetAndSeed();
                            _canSave = false;
                            LastStorageError = "Week Plate could not validate its data files. " +
                                               "They were left unchanged to protect your data.";
                        }
                        else if (!RestorePrimaryFromBackup())
                        {
                            // RestorePrimaryFromBackup has already disabled saving and recorded
                            // the error; the data read from the backup stays in memory.
                            return;
                        }
                    }
                }
                else { ResetAndSeed(); Save(); }
            }
            catch (Exception ex)
            {
                // Saving is disabled before ResetAndSeed, so the seed data can never be written
                // over files that merely could not be reached.
                _canSave = false;
                LastStorageError = "Week Plate could not access its data file. " +
                    "Changes will not be saved. " + ex.Message;
                ResetAndSeed();
            }
        }

        /// <summary>
        /// Linear search; returns null for an unknown id, including 0.
        /// </summary>
        public Recipe FindRecipe(int id)
        {
            foreach (var r in Recipes)
                if (r.Id == id) return r;
            return null;
        }

        /// <summary>
        /// Returns null when saving fails, after removing the recipe and handing its id back; for
        /// example, with the counter at 5 the recipe gets id 5 and the counter becomes 6, and a
        /// failed save puts it back to 5.
        /// </summary>
        public Recipe AddRecipe(string title, string notes, string linesText, int difficulty)
        {
            string cleanTitle = (title ?? string.Empty).Trim();
            if (cleanTitle.Length == 0)
                throw new ArgumentException("A recipe title is required.", "title");
            var r = new Recipe();
            r.Id = _nextRecipeId++;
            r.Title = cleanTitle;
            // Notes are kept as given, untrimmed.
            r.Notes = notes ?? string.Empty;
            r.Difficulty = ClampDifficulty(difficulty);
            r.Lines = ParseLines(linesText);
            Recipes.Add(r);
            if (!Save()) { Recipes.Remove(r); _nextRecipeId--; return null; }
            return r;
        }

        public bool Assign(string dayName, int recipeId)
        {
            var day = FindDay(dayName);
            if (day != null)
            {
                // The previous values are kept so that a failed Save restores the day exactly.
                int oldRecipeId = day.RecipeId;
                bool oldCooked = day.Cooked;
                bool recipeChanged = day.RecipeId != recipeId;
                day.RecipeId = recipeId;
                // Cooked is reset only when the recipe really changes; reassigning the same recipe
                // keeps it. Assigning 0 also clears it, which matches the load rule that an empty
                // day must have cooked="0".
                if (recipeChanged)
                    day.Cooked = false;
                if (!Save())
                {
                    day.RecipeId = oldRecipeId;
                    day.Cooked = oldCooked;
                    return false;
                }
                return true;
            }
            // An unknown day name returns false without saving.
            return false;
        }

        public bool ToggleCooked(string dayName)
        {
            var day = FindDay(dayName);
            // Only a day holding a recipe that still exists can be toggled.
            if (day != null && day.RecipeId > 0 && FindRecipe(day.RecipeId) != null)
            {
                day.Cooked = !day.Cooked;
                // Flipping again restores the previous value after a failed save.
                if (!Save()) { day.Cooked = !day.Cooked; return false; }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks Week in list order, skipping empty days and missing recipes. Keys are trimmed and
        /// compared case-insensitively, and the first spelling seen is kept. For example, "tomato -
        /// 3" on Monday and "Tomato - 2" on Friday become one item "tomato" with Amounts "3, 2".
        /// Amounts are concatenated, not summed, so a recipe planned twice adds its amounts twice
        /// but its title once.
        /// </summary>
        public List<ShopItem> BuildShoppingList()
        {
            var map = new Dictionary<string, ShopItem>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Week.Count; i++)
            {
                var plan = Week[i];
                if (plan.RecipeId <= 0) continue;
                Recipe r = FindRecipe(plan.RecipeId);
                if (r == null) continue;
                for (int j = 0; j < r.Lines.Count; j++)
                {
                    var line = r.Lines[j];
                    string key = line.Name.Trim();
                    if (key.Length == 0) continue;
                    ShopItem item;
                    if (!map.TryGetValue(key, out item))
                    {
                        item = new ShopItem();
                        item.Name = key;
                        map[key] = item;
                    }
                    // Lines without an amount add a title but nothing to Amounts.
                    if (!string.IsNullOrEmpty(line.Amount))
                    {
                        if (item.Amounts.Length > 0) item.Amounts += ", ";
                        item.Amounts += line.Amount;
                    }
                    if (!item.FromRecipes.Contains(r.Title))
                        item.FromRecipes.Add(r.Title);
                }
            }
            var list = new List<ShopItem>();
            // The result is not sorted.
            foreach (var kv in map) list.Add(kv.Value);
            return list;
        }

        public bool Save()
        {
            // An earlier, more specific error message is kept rather than overwritten.
            if (!_canSave)
            {
                if (string.IsNullOrEmpty(LastStorageError))
                    LastStorageError = "Week Plate cannot safely save while its data files are unavailable.";
                return false;
            }
            string tempPath = _path + ".tmp";
            try
            {
                var doc = new XmlDocument();
                var root = doc.CreateElement("store");
                doc.AppendChild(root);

                var recipesEl = doc.CreateElement("recipes");
                root.AppendChild(recipesEl);
                for (int i = 0; i < Recipes.Count; i++)
                {
                    var r = Recipes[i];
                    var el = doc.CreateElement("recipe");
                    el.SetAttribute("id", r.Id.ToString());
                    el.SetAttribute("title", r.Title ?? string.Empty);
                    el.SetAttribute("notes", r.Notes ?? string.Empty);
                    el.SetAttribute("difficulty", r.Difficulty.ToString());
                    for (int j = 0; j < r.Lines.Count; j++)
                    {
                        var ing = doc.CreateElement("ing");
                        ing.SetAttribute("name", r.Lines[j].Name ?? string.Empty);
                        ing.SetAttribute("amount", r.Lines[j].Amount ?? string.Empty);
                        el.AppendChild(ing);
                    }
                    recipesEl.AppendChild(el);
                }

                var weekEl = doc.CreateElement("week");
                root.AppendChild(weekEl);
                for (int i = 0; i < Week.Count; i++)
                {
                    var d = Week[i];
                    var el = doc.CreateElement("day");
                    el.SetAttribute("name", d.DayName ?? string.Empty);
                    el.SetAttribute("recipeId", d.RecipeId.ToString());
                    el.SetAttribute("cooked", d.Cooked ? "1" : "0");
                    weekEl.AppendChild(el);
                }
                // Writing to the temporary path first means a failed write leaves the existing
                // primary file intact.
                doc.Save(tempPath);
                // File.Replace puts the new file in place and moves the old primary to the backup
                // path, so the backup always holds the previous save. On the very first save the
                // temp file is copied to the backup and then moved, so both files exist
                // afterwards.
                if (File.Exists(_path)) File.Replace(tempPath, _path, _backupPath);
                else { File.Copy(tempPath, _backupPath, true); File.Move(tempPath, _path); }
                LastStorageError = null;
                return true;
            }
            catch (Exception ex)
            {
                LastStorageError = "Week Plate could not save your changes. " +
                    "Your previous saved data was kept. " + ex.Message;
                return false;
            }
            finally
            {
                // Removes any leftover temp file; errors here are ignored so they cannot change
                // the result already returned.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Case-insensitive; returns the first matching day or null.
        /// </summary>
        private DayPlan FindDay(string dayName)
        {
            for (int i = 0; i < Week.Count; i++)
                if (string.Equals(Week[i].DayName, dayName, StringComparison.OrdinalIgnoreCase))
                    return Week[i];
            return null;
        }

        /// <summary>
        /// Splits on newline and ';', and Trim removes any trailing '\r'. For example, "eggs -
        /// 3;butter" gives (eggs, 3) and (butter, ""), while "a - b - c" splits at the first
        /// separator into name "a" and amount "b - c".
        /// </summary>
        private static List<RecipeLine> ParseLines(string text)
        {
            var list = new List<RecipeLine>();
            if (string.IsNullOrEmpty(text)) return list;
            var parts = text.Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                string s = p.Trim();
                if (s.Length == 0) continue;
                var line = new RecipeLine();
                int dash = s.IndexOf(" - ", StringComparison.Ordinal);
                if (dash > 0)
                {
                    line.Name = s.Substring(0, dash).Trim();
                    line.Amount = s.Substring(dash + 3).Trim();
                }
                else
                {
                    line.Name = s;
                }
                list.Add(line);
            }
            return list;
        }

        /// <summary>
        /// Appends only the missing days, in Days order, after any existing ones. After Seed this
        /// makes the order Monday, Wednesday, Tuesday, Thursday and so on, not weekday order.
        /// </summary>
        private void EnsureWeek()
        {
            for (int i = 0; i < Days.Length; i++)
            {
                if (FindDay(Days[i]) == null)
                {
                    var d = new DayPlan();
                    d.DayName = Days[i];
                    Week.Add(d);
                }
            }
        }

        /// <summary>
        /// Any structural or value violation, or any exception, returns false. Fields are assigned
        /// only at the very end, so a rejected file changes nothing.
        /// </summary>
        private bool TryLoad(string path)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(path);
                if (doc.DocumentElement == null || doc.DocumentElement.Name != "store") return false;
                var recipes = new List<Recipe>();
                var week = new List<DayPlan>();
                var recipeIds = new HashSet<int>();
                var days = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int nextId = 1;
                var recipeNodes = doc.SelectNodes("/store/recipes/recipe");
                var recipesContainers = doc.SelectNodes("/store/recipes");
                var weekContainers = doc.SelectNodes("/store/week");
                // Exactly one recipes and one week container are required, and the root may hold
                // no other elements. Whitespace and comments are allowed because
                // HasOnlyElementChildren skips non-element nodes.
                if (recipesContainers == null || recipesContainers.Count != 1 ||
                    weekContainers == null || weekContainers.Count != 1 || recipeNodes == null ||
                    !HasOnlyElementChildren(doc.DocumentElement, "recipes", "week") ||
                    !HasOnlyElementChildren(recipesContainers[0], "recipe") ||
                    !HasOnlyElementChildren(weekContainers[0], "day")) return false;
                for (int i = 0; i < recipeNodes.Count; i++)
                {
                    var node = recipeNodes[i] as XmlElement;
                    if (node == null || !HasOnlyElementChildren(node, "ing")) return false;
                    int id, difficulty;
                    // Every attribute must be present, even when empty; ids must be positive and
                    // unique, the title non-blank, and difficulty from 1 to 5.
                    if (!node.HasAttribute("id") || !node.HasAttribute("title") ||
                        !node.HasAttribute("notes") || !node.HasAttribute("difficulty") ||
                        !int.TryParse(node.GetAttribute("id"), out id) || id <= 0 || !recipeIds.Add(id) ||
                        string.IsNullOrWhiteSpace(node.GetAttribute("title")) ||
                        !int.TryParse(node.GetAttribute("difficulty"), out difficulty) ||
                        difficulty < 1 || difficulty > 5) return false;
                    var r = new Recipe { Id = id, Title = node.GetAttribute("title"),
                        Notes = node.GetAttribute("notes"), Difficulty = difficulty };
                    var ingredientNodes = node.SelectNodes("ing");
                    if (ingredientNodes != null)
                        for (int j = 0; j < ingredientNodes.Count; j++)
                        {
                            var ing = ingredientNodes[j] as XmlElement;
                            if (ing == null || !ing.HasAttribute("name") || !ing.HasAttribute("amount") ||
                                string.IsNullOrWhiteSpace(ing.GetAttribute("name"))) return false;
                            r.Lines.Add(new RecipeLine { Name = ing.GetAttribute("name"), Amount = ing.GetAttribute("amount") });
                        }
                    recipes.Add(r);
                    // Tracks the largest id, so ids 2 and 7 give a next id of 8 whatever their
                    // order.
                    if (r.Id >= nextId)
                        nextId = r.Id + 1;
                }

                var dayNodes = doc.SelectNodes("/store/week/day");
                // More than seven day elements can only mean a duplicate or an unknown day, so the
                // file is rejected early.
                if (dayNodes == null || dayNodes.Count > Days.Length) return false;
                for (int i = 0; i < dayNodes.Count; i++)
                {
                    var node = dayNodes[i] as XmlElement;
                    int id;
                    // A non-element node yields an empty name, which then fails the checks below.
                    string name = node == null ? string.Empty : node.GetAttribute("name");
                    // Array.IndexOf requires the exact case used in Days. The recipeId must refer
                    // to a recipe loaded above, cooked must be "0" or "1", and an empty day must
                    // be "0".
                    if (node == null || !node.HasAttribute("name") || !node.HasAttribute("recipeId") ||
                        !node.HasAttribute("cooked") || Array.IndexOf(Days, name) < 0 ||
                        !days.Add(name) ||
                        !int.TryParse(node.GetAttribute("recipeId"), out id) || id < 0 ||
                        (id > 0 && !recipeIds.Contains(id)) ||
                        ((node.GetAttribute("cooked") != "0" && node.GetAttribute("cooked") != "1") ||
                         (id == 0 && node.GetAttribute("cooked") != "0"))) return false;
                    week.Add(new DayPlan { DayName = name, RecipeId = id,
                        Cooked = node.GetAttribute("cooked") == "1" });
                }
                // Days absent from the file are added as empty plans, so Week always ends up with
                // seven entries.
                for (int i = 0; i < Days.Length; i++)
                {
                    if (!days.Contains(Days[i]))
                        week.Add(new DayPlan { DayName = Days[i] });
                }
                Recipes = recipes;
                Week = week;
                _nextRecipeId = nextId;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Ignores text, comment and whitespace nodes and compares element names case-sensitively;
        /// if no names are given, any child element fails the check.
        /// </summary>
        private static bool HasOnlyElementChildren(XmlNode parent, params string[] allowedNames)
        {
            for (XmlNode child = parent.FirstChild; child != null; child = child.NextSibling)
            {
                if (child.NodeType != XmlNodeType.Element) continue;
                bool allowed = false;
                for (int i = 0; i < allowedNames.Length; i++)
                {
                    if (child.Name == allowedNames[i]) { allowed = true; break; }
                }
                if (!allowed) return false;
            }
            return true;
        }

        /// <summary>
        /// Works through a temporary copy so the backup file itself stays in place. Replacing with
        /// a null backup path discards the damaged primary, and any failure disables saving.
        /// </summary>
        private bool RestorePrimaryFromBackup()
        {
            string recoveryPath = _path + ".recovery.tmp";
            try
            {
                File.Copy(_backupPath, recoveryPath, true);
                if (File.Exists(_path)) File.Replace(recoveryPath, _path, null);
                else File.Move(recoveryPath, _path);
                return true;
            }
            catch (Exception ex)
            {
                _canSave = false;
                LastStorageError = "Week Plate recovered your data in memory but could not restore " +
                    "its data file. " + ex.Message;
                return false;
            }
            finally
            {
                try { if (File.Exists(recoveryPath)) File.Delete(recoveryPath); }
                catch (Exception) { }
            }
        }

        private void ResetAndSeed()
        {
            Recipes.Clear();
            Week.Clear();
            // Resetting the counter makes the seeded recipes take ids 1 to 4.
            _nextRecipeId = 1;
            Seed();
            EnsureWeek();
        }

        /// <summary>
        /// For example, 0 becomes 1, 9 becomes 5, and 3 stays 3.
        /// </summary>
        private static int ClampDifficulty(int difficulty)
        {
            if (difficulty < 1) return 1;
            if (difficulty > 5) return 5;
            return difficulty;
        }

        private void Seed()
        {
            var a = AddRaw("Tomato basil pasta", "Boil pasta. Warm tomatoes.", 2,
                "pasta - 200 g\ntomato - 3\nbasil - handful\nolive oil - 2 tbsp");
            var b = AddRaw("Lentil stew", "Simmer 30 minutes.", 1,
                "lentils - 1 cup\ncarrot - 2\nonion - 1\nstock - 500 ml");
            AddRaw("Herb omelette", "Fold, do not flip hard.", 1,
                "eggs - 3\nbutter - 15 g\nchives - pinch");
            AddRaw("Roast chicken tray", "200 C, 45 minutes.", 3,
                "chicken thighs - 4\npotato - 4\nlemon - 1");
            // Monday gets the pasta recipe and Wednesday the stew; EnsureWeek then adds the other
            // five days as empty.
            var monday = new DayPlan(); monday.DayName = "Monday"; monday.RecipeId = a.Id; Week.Add(monday);
            var wednesday = new DayPlan(); wednesday.DayName = "Wednesday"; wednesday.RecipeId = b.Id; Week.Add(wednesday);
        }

        /// <summary>
        /// Unlike AddRecipe, this skips title trimming, validation, clamping and saving; it is used
        /// only by Seed.
        /// </summary>
        private Recipe AddRaw(string title, string notes, int difficulty, string lines)
        {
            var r = new Recipe();
            r.Id = _nextRecipeId++;
            r.Title = title;
            r.Notes = notes;
            r.Difficulty = difficulty;
            r.Lines = ParseLines(lines);
            Recipes.Add(r);
            return r;
        }
    }
}
