/*
 * Exercises the Mode Builder editor that F8 opens, working on real files in ModeBuilder.CustomDir
 * and GenDir. The constructor clears leftovers, scans the modes, builds a renderer and fills the
 * main window's mode combo through the shell; Dispose clears again. The helpers read private
 * editor fields by name, click buttons by their text and answer modal dialogs from a timer. Saved
 * reloads from disk the definition that carries a given name, so each test can check exactly what
 * a Save wrote.
 */
using System.Windows.Forms;
using App.Text;
using Xunit;
using static DXRenderer.Tests.MainWindowShell;

namespace DXRenderer.Tests;

/// <summary>
/// The Mode Builder as F8 opens it on the D3D12 stand-in, with the main window's mode list. It works
/// in the real custom-modes folder, so every file it makes starts with the prefix and is removed.
/// </summary>
public class ModeBuilderEditorTests : IDisposable
{
    /// <summary>
    /// Every name the tests make starts with this, so CleanUp removes only their definitions in
    /// CustomDir, their generated custom_ files in GenDir, and their registry entries.
    /// </summary>
    const string Prefix = "tooltest_";
    readonly Form main = new Form { Width = 320, Height = 240 };
    readonly MainWindowShell shell = new MainWindowShell();
    readonly DX12Renderer renderer;
    readonly ComboBox modes;
    /// <summary>
    /// Only Open sets this; a test that fails before Open leaves it null, which is why Dispose uses
    /// ?.
    /// </summary>
    ModeBuilderEditor editor = null!;

    public ModeBuilderEditorTests()
    {
        App.Startup.Initialize();
        // Clearing before Scan keeps any tooltest_ file already on disk from being registered as a
        // mode.
        CleanUp();
        ModeBuilder.Scan();
        renderer = new DX12Renderer(main.Handle, 320, 240);
        modes = shell.UseRenderer(renderer);
    }

    public void Dispose()
    {
        editor?.Dispose();
        renderer.Dispose();
        main.Dispose();
        CleanUp();
    }

    static void CleanUp()
    {
        // GetFiles throws on a missing folder, so GenDir is created first.
        Directory.CreateDirectory(ModeBuilder.GenDir);
        foreach (var f in Directory.GetFiles(ModeBuilder.CustomDir, Prefix + "*").Concat(Directory.GetFiles(ModeBuilder.GenDir, "custom_" + Prefix + "*")))
            File.Delete(f);
        // Registrations and titles live in static collections that outlast each test instance, so
        // they are pruned along with the files.
        ModeRegistry.Custom.RemoveAll(n => n.StartsWith(Prefix));
        // ToList copies the keys first, because removing from a Dictionary while enumerating its
        // Keys throws.
        foreach (var n in ModeBuilder.Titles.Keys.Where(n => n.StartsWith(Prefix)).ToList()) ModeBuilder.Titles.Remove(n);
    }

    void Open()
    {
        shell.Key(Keys.F8);
        editor = (ModeBuilderEditor)shell["modeBuilderEditor"]!;
        Assert.True(editor.Visible);
    }

    T F<T>(string name) => Field<T>(editor, name);
    TextBox Camera(string field) => F<Dictionary<string, TextBox>>("camFields")[field];
    void Click(string text) => Find<Button>(editor, text).PerformClick();
    string Status => F<Label>("statusLabel").Text;
    /// <summary>
    /// SingleOrDefault gives null when no definition carries the name, and throws if two files
    /// claim it.
    /// </summary>
    static ModeBuilder.ModeDef? Saved(string name) =>
        ModeBuilder.ListDefs().Where(d => d.Name == name).Select(d => ModeBuilder.LoadDefFile(d.Path)).SingleOrDefault();

    /// <summary>+ New, picking the archetype at that place in the dialog, then the name typed in.</summary>
    void New(string name, int archetype = 0)
    {
        // The + New dialog holds one combo and one button: the index picks the archetype and the
        // button confirms. The name is typed only after the dialog closes.
        AnswerDialog(() => Click("+ New"), dialog =>
        {
            dialog.Controls.OfType<ComboBox>().Single().SelectedIndex = archetype;
            dialog.Controls.OfType<Button>().Single().PerformClick();
        });
        F<TextBox>("nameBox").Text = name;
    }

    [Fact]
    public void TheListShowsTheDefinitionsInTheFolderOpensOneAndTheScanLoadsIt()
    {
        // A hand-written definition with only Name, Title and one object sits beside a file that
        // is not valid JSON. The list must show the first and skip the second without failing.
        File.WriteAllText(Path.Combine(ModeBuilder.CustomDir, Prefix + "listed.json"),
            """{ "Name": "tooltest_listed", "Title": "Listed by hand", "Objects": [ { "Count": 3 } ] }""");
        File.WriteAllText(Path.Combine(ModeBuilder.CustomDir, Prefix + "broken.json"), "{ not a definition");
        Open();

        var list = F<ListBox>("modeList");
        var items = list.Items.Cast<string>().ToList();
        int index = items.FindIndex(i => i.Contains("tooltest_listed"));
        Assert.Contains("Listed by hand", items[index]);   // the title, as the entry's summary
        Assert.DoesNotContain(items, i => i.Contains("broken"));

        // Selecting a list entry loads that definition into the editor's fields.
        list.SelectedIndex = index;
        Assert.Equal("tooltest_listed", F<TextBox>("nameBox").Text);
        Assert.Equal("Listed by hand", F<TextBox>("titleBox").Text);
        Assert.Single(F<ListBox>("objList").Items);
        Assert.Equal("3", F<TextBox>("oCount").Text);

        // The next start's scan registers it as a mode.
        ModeBuilder.Scan();
        Assert.Contains("tooltest_listed", ModeRegistry.Custom);
        Assert.NotNull(ModeBuilder.GeneratedFileFor("tooltest_listed"));
    }

    [Fact]
    public void ANewModeSavedIsRegisteredAddedToTheMainListAndSelected()
    {
        Open();
        string name = Prefix + "new";
        New(name, 2);
        var archetypes = F<ComboBox>("archetypeBox");
        Assert.Equal((string)archetypes.Items[2], archetypes.Text);
        Assert.NotEmpty(F<ListBox>("objList").Items);
        F<TextBox>("titleBox").Text = "Made in a test";
        string asked = "";
        // A second + New with unsaved edits asks first. Answering No closes the prompt and keeps
        // the edits.
        AnswerDialog(() => Click("+ New"), dialog => { asked = dialog.Text; dialog.DialogResult = DialogResult.No; });
        Assert.Equal("Mode Builder", asked);   // the discard prompt; No keeps the edits
        Assert.Equal("Made in a test", F<TextBox>("titleBox").Text);
        // The count is taken before Save so the new mode's place, at index count, can be checked.
        int count = renderer.ModeCount;

        // Save writes the definition and the generated file, registers the mode with the renderer,
        // appends it to the main combo, and selects it there and in the renderer.
        Click("Save");
        Assert.StartsWith("registered", Status);
        Assert.Equal("Made in a test", Saved(name)!.Title);
        Assert.Equal(File.ReadAllText(ModeBuilder.GeneratedFileFor(name)!), F<TextBox>("genBox").Text);
        Assert.Contains(name, ModeRegistry.Custom);
        Assert.Contains(name, (string)F<ListBox>("modeList").SelectedItem);
        Assert.Equal(count + 1, renderer.ModeCount);
        Assert.Equal(name, renderer.CurrentModeKey);
        Assert.Equal(count + 1, modes.Items.Count);
        Assert.EndsWith(name, (string)modes.Items[count]);
        Assert.Equal(count, modes.SelectedIndex);

        // Saving again updates the mode: the main window's list keeps one entry for it.
        Click("Save");
        Assert.StartsWith("updated", Status);
        Assert.Equal(count + 1, modes.Items.Count);
    }

    [Fact]
    public void ObjectsAreAddedEditedAndRemoved()
    {
        Open();
        string name = Prefix + "objects";
        New(name);
        var objects = F<ListBox>("objList");
        int n = objects.Items.Count;

        // Add appends the new object at index n.
        Click("Add");
        Assert.Equal(n + 1, objects.Items.Count);
        objects.SelectedIndex = n;
        var shapes = F<ComboBox>("oShape");
        shapes.SelectedIndex = shapes.Items.Count - 1;
        F<TextBox>("oCount").Text = "7";
        F<Dictionary<string, TextBox>>("bindBoxes")[StringTable.StringResource604()].Text = "0.5";
        // Changing the selection commits the typed edits to the object selected before.
        objects.SelectedIndex = 0;   // the typed edits stay with the object they were made in
        Click("Save");
        var added = Saved(name)!.Objects[n];
        Assert.Equal((string)shapes.Items[shapes.Items.Count - 1], added.Shape);
        Assert.Equal(7, added.Count);
        Assert.Equal("0.5", added.Bind[StringTable.StringResource604()]);

        // Removing the first object moves the added one from index n to n - 1.
        objects.SelectedIndex = 0;
        Click("Remove");
        Assert.Equal(n, objects.Items.Count);
        Click("Save");
        var saved = Saved(name)!;
        Assert.Equal(n, saved.Objects.Count);
        Assert.Equal(7, saved.Objects[n - 1].Count);
    }

    [Fact]
    public void DuplicateAndSaveAsSaveCopiesUnderNewNames()
    {
        Open();
        string name = Prefix + "first";
        New(name);
        Click("Save");

        F<TextBox>("titleBox").Text = "Copied with its edits";
        // Duplicate keeps the current unsaved edits under a name that starts with the original; it
        // only marks the editor dirty.
        Click("Duplicate");
        string copy = F<TextBox>("nameBox").Text;
        Assert.StartsWith(name, copy);
        Assert.Null(Saved(copy));   // nothing is written until Save
        Assert.True(F<bool>("dirty"));
        Click("Save");
        Assert.Equal("Copied with its edits", Saved(copy)!.Title);
        Assert.NotNull(Saved(name));

        F<TextBox>("titleBox").Text = "Saved as";
        // Save As writes under a new name, leaves the copy as it was, and switches the renderer to
        // the new mode.
        Click("Save As");
        string third = F<TextBox>("nameBox").Text;
        Assert.StartsWith(copy, third);
        Assert.Equal("Saved as", Saved(third)!.Title);
        Assert.NotEqual("Saved as", Saved(copy)!.Title);
        Assert.Equal(third, renderer.CurrentModeKey);
    }

    [Fact]
    public void DeleteRemovesTheDefinitionOnlyWhenConfirmed()
    {
        Open();
        string name = Prefix + "deleted";
        New(name);
        Click("Save");

        // The answer to the confirmation decides the outcome: No keeps everything, while Yes
        // removes the definition, its generated file and its list entry.
        AnswerDialog(() => Click("Delete"), dialog => dialog.DialogResult = DialogResult.No);
        Assert.NotNull(Saved(name));

        AnswerDialog(() => Click("Delete"), dialog => dialog.DialogResult = DialogResult.Yes);
        Assert.Null(Saved(name));
        Assert.Null(ModeBuilder.GeneratedFileFor(name));
        Assert.DoesNotContain(F<ListBox>("modeList").Items.Cast<string>(), i => i.Contains(name));
    }

    [Fact]
    public void FailedBuildsShowTheLogsLastLineAndTheGeneratorTabSavesEditedText()
    {
        Open();
        string name = Prefix + "generated";
        New(name);
        Camera("pos").Text = "(1";   // passes the expression check, but the shader does not compile
        // The count is taken before the failing Save to show the main combo does not grow.
        int count = renderer.ModeCount;
        Click("Save");
        Assert.Contains("RegisterRuntimeMode failed for " + name, Status);   // the log's last line
        Assert.False(renderer.HasMode(name));
        Assert.Equal(count, modes.Items.Count);

        Camera("pos").Text = "1";
        Click("Save");
        // Tab 1 holds the generated text box, which is filled by the successful Save above.
        All(editor).OfType<TabControl>().Single().SelectedIndex = 1;
        var text = F<TextBox>("genBox");
        // A trailing "(" makes the shader fail, so reloading reports an error naming the mode.
        text.Text += "(";
        Click("Generate from editor");
        Assert.Contains("ReloadCurrentModeShader failed for " + name, Status);

        // With the "(" gone and a comment added, the text compiles. The generated file then holds
        // exactly the box's text, and the main combo keeps the mode at index count.
        text.Text = text.Text.TrimEnd('(') + "// edited";
        Click("Generate from editor");
        Assert.StartsWith("Generated", Status);
        Assert.Equal(text.Text, File.ReadAllText(ModeBuilder.GeneratedFileFor(name)!));
        Assert.Equal(name, renderer.CurrentModeKey);
        Assert.Equal(count, modes.SelectedIndex);
    }

    [Fact]
    public void SaveRefusesAnInvalidExpressionAndACollidingName()
    {
        // The file name differs from the Name inside it, so a collision is found by the Name, and
        // the status names the file that holds it.
        File.WriteAllText(Path.Combine(ModeBuilder.CustomDir, Prefix + "other.json"),
            """{ "Name": "tooltest_taken", "Objects": [ {} ] }""");
        Open();
        New(Prefix + "invalid");
        // "1;2" fails the expression check, so neither the definition nor a generated file is
        // written.
        Camera("pos").Text = "1;2";
        Click("Save");
        Assert.StartsWith("Cannot save: ", Status);
        Assert.Null(Saved(Prefix + "invalid"));
        Assert.Null(ModeBuilder.GeneratedFileFor(Prefix + "invalid"));

        // Clearing the camera field removes the expression error, leaving the name clash as the
        // only reason to refuse.
        Camera("pos").Text = "";
        F<TextBox>("nameBox").Text = Prefix + "taken";
        Click("Save");
        Assert.Contains(Prefix + "other.json", Status);
        Assert.Single(ModeBuilder.ListDefs(), d => d.Name == Prefix + "taken");
        Assert.False(renderer.HasMode(Prefix + "taken"));
    }
}
