/*
 * Tests the Domino library's translation, settings, option and database calls, and the domino8.exe
 * host, mostly against the shared workplace under Root. The constructor calls Ensure and
 * initializes translation before each test. Many tests then change the process-wide Nls.System and
 * option state, so some changed values are reset or removed before a test ends. The editor tests
 * reach private fields and handlers of NlsForm by reflection through Field and Call. Settings that
 * the form and query store go to XML files under defaults/forms, and the tests read them back from
 * there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Domino.Run;
using Xunit;
using static Domino.Tests.TestWorkplace;

namespace Domino.Tests
{
    public class DominoTests
    {
        public DominoTests()
        {
            Ensure();
            DOMINO8.NLS_Initialize();
        }

        /// <summary>
        /// Marks text the way the library expects for parts that are not to be translated; such
        /// parts become numbered placeholders in the entry name and come back unchanged in the
        /// result.
        /// </summary>
        static string U(string name)
        {
            return Nls.UntranslatedString(name);
        }

        [Fact]
        public void HostWritesWhatTheLibraryGives()
        {
            // A fresh directory keeps this workplace, with its kz country and main database, apart
            // from the shared Root workplace.
            string wp = NewDir();
            Write(Path.Combine(wp, "workplace.xml"), "<workplace lang=\"ru\" country=\"kz\"><databases>" +
                "<database id=\"main\" server=\"db1\" description=\"Main base\" scheme=\"SHOP\"/></databases></workplace>");
            Write(Path.Combine(wp, "dictionaries", "ru", "base.ru.xml"), Dictionary);
            Write(Path.Combine(wp, "sft", "a.txt"), "a");
            string home = Path.Combine(wp, "home");
            Directory.CreateDirectory(home);

            // The options argument gives 14.100 = 14 × 65536 + 100 = 917604 and 14.101 = 917605,
            // plus bad, which is only logged to workplace.log; the other two numbers in the
            // expected list don't come from this argument.
            RunExe("domino8.exe", "project workplace=" + wp + " database=main options=14.100,14.101,bad Сохранить Новое Нет" + U("x"), home);
            string log = File.ReadAllText(Path.Combine(home, "domino8.log"));
            Assert.Contains("options: 917604,917605,58327056,58327062", log);
            Assert.Contains("database: True Main base SHOP Data Source=db1 True", log);
            Assert.Contains("sft: " + Path.Combine(wp, "sft"), log);
            Assert.Contains("country: kz 26738706", log);
            // A known phrase is translated, an unknown one comes back as given, and the marked
            // tail is joined back as written.
            Assert.Contains("Сохранить => Save", log);
            Assert.Contains("Новое => Новое", log);
            Assert.Contains("Нет" + U("x") + " => Нетx", log);
            Assert.Contains("bad command line option \"bad\"", File.ReadAllText(Path.Combine(wp, "log", "workplace.log")));

            // No statistics: the unknown phrase is not added, so /nls finds no entries and returns.
            File.Delete(Path.Combine(wp, "dictionaries", "ru", "base.ru.xml"));
            // The host appends to its log, so the old log is deleted to leave only this run's
            // lines.
            File.Delete(Path.Combine(home, "domino8.log"));
            RunExe("domino8.exe", "project workplace=" + wp + " database=nosuch /nls Новое", home);
            log = File.ReadAllText(Path.Combine(home, "domino8.log"));
            // An id missing from workplace.xml still counts as a defined database, but the name,
            // scheme and connection string stay empty and no database object is made.
            Assert.Contains("database: True    False", log);
            Assert.Contains("Новое => Новое", log);
        }

        [Fact]
        public void TranslationWithContextsPersonalDictionaryAndPublishing()
        {
            Assert.Equal("Save", DOMINO8.Translate("Сохранить"));
            // Context 10 has its own translation; context 5 has none and falls back to the
            // default.
            Assert.Equal("Store", DOMINO8.Translate("Сохранить", 10));
            Assert.Equal("Save", DOMINO8.Translate("Сохранить", 5));
            Assert.Equal("File (a.txt)", DOMINO8.Translate("Файл (" + U("a.txt") + ")"));
            // Whitespace around the text is kept, and the marked part goes back into the
            // translated pattern.
            Assert.Equal(" File (b)\n", DOMINO8.Translate(" Файл (" + U("b") + ")\n"));
            Assert.Equal("Line\none", DOMINO8.Translate("Строка"));
            Assert.Equal("Нет (x)", DOMINO8.Translate("Нет (" + U("x") + ")"));
            // Even an untranslated phrase gets an entry under its pattern name with an access
            // time, which NLS_Save then writes to nls_statistic.xml in the home folder.
            Assert.True(Nls.System.Entries["Нет ({0})"].AccessTime(Nls.Context.UnknownContext) > DateTime.MinValue);

            Nls.Entry entry = Nls.System.Entries["Сохранить"];
            // Changing the working translation takes effect at once and is written to the user's
            // personal dictionary, not to the base one.
            Assert.True(entry.ChangeOperatingTranslation(Nls.Context.UnknownContext, "Saved"));
            Assert.Equal("Saved", DOMINO8.Translate("Сохранить"));
            string personal = Path.Combine(Root, "dictionaries", "ru", "tester.personal.ru.xml");
            Assert.Contains("v=\"Saved\"", File.ReadAllText(personal));

            DOMINO8.NLS_Save();
            Assert.Contains("n=\"Нет ({0})\"", File.ReadAllText(Path.Combine(Root, "home", "nls_statistic.xml")));

            // A text that the file can't hold stops the publication: the base file and the
            // personal texts stay as they were, and the error is kept.
            string baseFile = Path.Combine(Root, "dictionaries", "ru", "base.ru.xml");
            string before = File.ReadAllText(baseFile);
            Nls.System.CreateEntry("Бит").DefaultTranslation.LoadDictionaryTranslation(Nls.DictionaryType.PersonalDictionary, "\u0001");
            DOMINO8.NLS_Publicate();
            Assert.NotEqual(string.Empty, Nls.Error);
            Assert.Equal(before, File.ReadAllText(baseFile));
            Assert.Equal("Saved", entry.DefaultTranslation.OperatingTranslation);
            // The entry that can't be written is removed so that the next publication can succeed.
            Nls.System.Entries.Remove("Бит");

            DOMINO8.NLS_Publicate();
            Assert.Contains("n=\"Сохранить\" v=\"Saved\"", File.ReadAllText(baseFile));
            // Publishing moves the personal text into the base translation and clears the working
            // one.
            Assert.Null(entry.DefaultTranslation.OperatingTranslation);
            Assert.Equal("Saved", entry.DefaultTranslation.BaseTranslation);

            // These values come from the shared workplace, not from the kz one built in
            // HostWritesWhatTheLibraryGives.
            Assert.Equal("am", DOMINO8.CountryName);
            Assert.Equal(28573698, DOMINO8.CountryIndex);
        }

        [Fact]
        public void OriginalNameAndResultRoundTrip()
        {
            StringBuilder prefix, postfix;
            List<string> names;
            // Each marked part becomes the next numbered placeholder and goes into names; leading
            // and trailing whitespace moves into prefix and postfix.
            string name = Nls.OriginalToName("  Copy " + U("a") + " to " + U("b c") + "\t\n", out prefix, out postfix, out names);
            Assert.Equal("Copy {0} to {1}", name);
            Assert.Equal("  ", prefix.ToString());
            Assert.Equal("\t\n", postfix.ToString());
            Assert.Equal(new[] { "a", "b c" }, names);
            // Placeholders may be reordered, a doubled backslash becomes one, and {2}, which has
            // no third name, is left as written.
            Assert.Equal("  b c <- a\\x {2}\t\n", Nls.TranslationToResult("{1} <- {0}\\\\x {2}", prefix, postfix, names));
            Assert.Equal("  Copy a to b c\t\n", Nls.OriginalToOriginal("  Copy " + U("a") + " to " + U("b c") + "\t\n"));

            // A non-breaking space is not trimmed like other whitespace, so the text stays whole
            // and yields no names.
            Assert.Equal("a " + '\u00A0' + "b", Nls.OriginalToName("a " + '\u00A0' + "b", out prefix, out postfix, out names));
            Assert.Empty(names);
            // A brace pair without a number is not a placeholder.
            Assert.Equal("{x}", Nls.TranslationToResult("{x}", new StringBuilder(), new StringBuilder(), new List<string>()));
        }

        [Fact]
        public void EntryRules()
        {
            var entry = new Nls.Entry("e");
            entry.DefaultTranslation.LoadDictionaryTranslation(Nls.DictionaryType.BaseDictionary, "base");
            // A second base load for the same translation is ignored, so the first value, base,
            // stays.
            entry.DefaultTranslation.LoadDictionaryTranslation(Nls.DictionaryType.BaseDictionary, "later");
            entry.CreateDictionaryTranslations(10).LoadDictionaryTranslation(Nls.DictionaryType.BaseDictionary, "ctx");
            Assert.Equal("base", entry.GetTranslation(0));
            Assert.Equal("ctx", entry.GetTranslation(10));
            // When a dictionary type is given, a context without its own translation yields an
            // empty string instead of the default.
            Assert.Equal(string.Empty, entry.GetTranslation(5, Nls.DictionaryType.BaseDictionary));

            entry.DefaultTranslation.LoadDictionaryTranslation(Nls.DictionaryType.PersonalDictionary, "mine");
            // A personal text outranks the base text.
            Assert.Equal("mine", entry.GetTranslation(0));
            entry.DefaultTranslation.Publicate();
            Assert.Equal("mine", entry.DefaultTranslation.BaseTranslation);
            Assert.Null(entry.DefaultTranslation.OperatingTranslation);
        }

        /// <summary>
        /// Reads a private instance field by name; with a wrong name GetField returns null and the
        /// GetValue call throws.
        /// </summary>
        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Invokes a private instance method by name, so handlers run without the form being shown.
        /// </summary>
        static void Call(object o, string name, params object[] args)
        {
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args);
        }

        /// <summary>
        /// Gives the names of the entries the form lists, in row order, so an index found here
        /// addresses the same table row.
        /// </summary>
        static List<string> Rows(NlsForm form)
        {
            return Field<List<Nls.Entry>>(form, "entries").Select(e => e.Name).ToList();
        }

        [Fact]
        public void DictionaryEditor()
        {
            // Translating first gives this entry access statistics, which the access filter below
            // depends on.
            DOMINO8.Translate("Открыть");
            string query = Path.Combine(Root, "defaults", "forms", "nls_query.xml");
            using (var form = new NlsForm())
            {
                var table = Field<DataGridView>(form, "Table");
                // Each filter change is saved to nls_query.xml at once, as the file checks show.
                Field<ComboBox>(form, "TranslateConditionBox").SelectedIndex = 1;
                Assert.DoesNotContain("Открыть", Rows(form));
                Assert.Contains("n=\"TranslateCondition\" v=\"1\"", File.ReadAllText(query));
                Field<ComboBox>(form, "TranslateConditionBox").SelectedIndex = 2;
                Field<ComboBox>(form, "ContextConditionBox").SelectedIndex = 1;
                Assert.Contains("Закрыть", Rows(form));
                Assert.DoesNotContain("Открыть", Rows(form));
                Field<ComboBox>(form, "ContextConditionBox").SelectedIndex = 0;
                // Access filter 1 lists only entries that have statistics: once those are cleared
                // below, the row drops out.
                Field<ComboBox>(form, "AccessConditionBox").SelectedIndex = 1;
                Assert.Contains("Открыть", Rows(form));
                Assert.DoesNotContain("Закрыть", Rows(form));
                Assert.Contains("n=\"AccessCondition\" v=\"1\"", File.ReadAllText(query));

                int row = Rows(form).IndexOf("Открыть");
                // Column 3 holds the editable translation; pushing a value changes the translation
                // and writes the personal dictionary.
                Call(form, "OnCellValuePushed", table, new DataGridViewCellValueEventArgs(3, row) { Value = "Open it" });
                Assert.Equal("Open it", DOMINO8.Translate("Открыть"));
                Assert.Contains("v=\"Open it\"", File.ReadAllText(Path.Combine(Root, "dictionaries", "ru", "tester.personal.ru.xml")));

                Field<ComboBox>(form, "ContextConditionBox").SelectedIndex = 2;
                row = Rows(form).IndexOf("Открыть");
                // A click on column 2 toggles the entry's context translations: the first click
                // creates them for context 0 and the second removes them.
                Call(form, "Table_CellContentClick", table, new DataGridViewCellEventArgs(2, row));
                Assert.True(Nls.System.Entries["Открыть"].HasContextTranslations(0));
                Call(form, "Table_CellContentClick", table, new DataGridViewCellEventArgs(2, row));
                Assert.False(Nls.System.Entries["Открыть"].HasContextTranslations(0));

                Call(Field<Button>(form, "ClearStatisticButton"), "OnClick", EventArgs.Empty);
                Assert.False(Nls.System.Entries["Открыть"].HasStatistic(0));
                Assert.DoesNotContain("Открыть", Rows(form));
                // The filters go back to 0 because they persist in nls_query.xml and would
                // otherwise carry over into later forms and tests.
                Field<ComboBox>(form, "AccessConditionBox").SelectedIndex = 0;
                Field<ComboBox>(form, "ContextConditionBox").SelectedIndex = 0;

                // The publish button writes the edited text into the base dictionary.
                Call(Field<Button>(form, "PublicateButton"), "OnClick", EventArgs.Empty);
                Assert.Contains("n=\"Открыть\" v=\"Open it\"", File.ReadAllText(Path.Combine(Root, "dictionaries", "ru", "base.ru.xml")));

                // The column and form widths set here are found in translate_editor.xml once the
                // form is disposed, and a new form restores them.
                table.Columns[1].Width = 222;
                form.Width = 900;
                Call(form, "OnResizeEnd", EventArgs.Empty);
            }
            Assert.Contains("n=\"EntryName.width\" v=\"222\"", File.ReadAllText(Path.Combine(Root, "defaults", "forms", "translate_editor.xml")));
            using (var form = new NlsForm())
            {
                Assert.Equal(222, Field<DataGridView>(form, "Table").Columns[1].Width);
                Assert.Equal(900, form.Width);
            }
        }

        [Fact]
        public void QueryKeepsItsFiltersWhenTheStoredContextIsOutOfRange()
        {
            CfgObject config = CfgObject.Create("nls_query");
            // Context 3 is out of range while the current context is 0, so only the context filter
            // falls back to 0; the other two filters keep their stored values, and the file still
            // holds them.
            config.SetProp("ContextCondition", "3");
            config.SetProp("TranslateCondition", "1");
            config.SetProp("AccessCondition", "4");
            Nls.ChangeCurrentCtx(0);
            var query = new NlsQuery();
            Assert.Equal(0, query.ContextConditionIndex);
            Assert.Equal(1, query.TranslateConditionIndex);
            Assert.Equal(4, query.AccessConditionIndex);
            Assert.Contains("n=\"AccessCondition\" v=\"4\"", File.ReadAllText(config.FullName));
            // Reset so that the stored filters don't carry over into later tests.
            query.TranslateConditionIndex = 0;
            query.AccessConditionIndex = 0;
        }

        [Fact]
        public void CfgObjectReadsItsFileWhenMade()
        {
            // Only p elements are read: the q entry counts as missing, and both it and the empty
            // value read back as an empty string.
            Write(Path.Combine(Root, "defaults", "forms", "reload.xml"),
                "<reload><p n=\"width\" v=\"640\"/><p n=\"empty\" v=\"\"/><q n=\"other\" v=\"1\"/></reload>");
            CfgObject config = CfgObject.Create("reload");
            Assert.Equal(640, config.GetLong("width"));
            Assert.Equal(string.Empty, config.GetProp("empty"));
            Assert.Equal(string.Empty, config.GetProp("other"));
            config.SetProp("name", "x");
            // Saving writes the properties that were read together with the new one.
            config.Save();
            string text = File.ReadAllText(config.FullName);
            Assert.Contains("<p n=\"width\" v=\"640\" />", text);
            Assert.Contains("<p n=\"name\" v=\"x\" />", text);
        }

        [Fact]
        public void OptionsAndUid()
        {
            // Option 58327056 is granted at startup here; ResetOptions returns to the startup set,
            // dropping options granted since then and restoring startup ones that were revoked.
            Assert.True(DOMINO8.IsOptionGranted(58327056));
            DOMINO8.GrantOption(7, true);
            Assert.True(DOMINO8.IsOptionGranted(7));
            DOMINO8.GrantOption(7, false);
            Assert.False(DOMINO8.IsOptionGranted(7));
            DOMINO8.GrantOption(9, true);
            DOMINO8.GrantOption(58327056, false);
            DOMINO8.ResetOptions();
            Assert.False(DOMINO8.IsOptionGranted(9));
            Assert.True(DOMINO8.IsOptionGranted(58327056));
            DOMINO8.GrantOption(8, true);
            // Granting an option later does not add it to the startup set.
            Assert.DoesNotContain(8, Option.System.StartupOptions);

            // An index is first part × 65536 + second part: 14 × 65536 + 100 = 917604; a third
            // part adds nothing (1.2.3 gives 65538), and a negative first part gives −1 × 65536 +
            // 5.
            Assert.Equal(917604, Uid.ParseIndex("14.100"));
            Assert.Equal(65538, Uid.ParseIndex("1.2.3"));
            Assert.Equal(-65536 + 5, Uid.ParseIndex("-1.5"));
            int index;
            // A single part, letters, and 40000, for which 40000 × 65536 would pass int.MaxValue,
            // are all rejected, and a failed parse leaves index at 0.
            Assert.False(Uid.TryParseIndex("14", out index));
            Assert.False(Uid.TryParseIndex("40000.1", out index));
            Assert.False(Uid.TryParseIndex("a.b", out index));
            Assert.Equal(0, index);
        }

        [Fact]
        public void DatabaseInfo()
        {
            WorkplaceDatabaseInfo db = Workplace.GetDatabaseInfo("main");
            Assert.Equal("db1", db.Server);
            Assert.Equal("Main base", db.Description);
            Assert.Equal("SHOP", db.SchemeName);
            // The connection string is Data Source= followed by the server.
            Assert.Equal("Data Source=db1", Workplace.ConnectionString(db.Server));
            // An unknown id throws instead of giving null.
            Assert.Throws<ArgumentException>(() => Workplace.GetDatabaseInfo("nosuch"));

            // The test process has no database= argument.
            Assert.False(DOMINO8.IsDatabaseDefined);
            Assert.Null(DOMINO8.Database);
            Assert.Equal(string.Empty, DOMINO8.DatabaseName);
            Assert.Equal(string.Empty, DOMINO8.DatabaseConnectionString);
            // Setting the database parameter makes the password lookup use the main database; the
            // parameter is removed afterwards so other tests again see no database argument.
            Startup.System.Params["database"] = "main";
            Assert.Equal("pw", DOMINO8.DatabasePassword);
            Startup.System.Params.Remove("database");
        }
    }
}
