/*
 * Exercises the Ixrito toolkit controls and helpers without a window. Most tests build a
 * Panel-rooted UiScene, render it with SceneDriver, drive clicks, pointer moves or keys against
 * it, and check the control state or event callbacks that result. Every scene test renders before
 * its first input. The dispatcher, markdown parser, lookup, slider and theme JSON tests call those
 * APIs directly, without a scene.
 */
using Ixrito;
using Ixrito.Markdown;
using SkiaSharp;

namespace BriraBex.Tests.Toolkit;

public sealed class ToolkitTests
{
    /// <summary>
    /// Grid items are held as object, so each column's ValueSelector and Comparer casts back to
    /// Row.
    /// </summary>
    private sealed record Row(string Name, string City, decimal Amount);

    [Fact]
    public void Data_grid_selects_ticks_sorts_and_filters_rows()
    {
        // CanTick turns on row ticking, which the clicks at x = 20 below rely on; the footer
        // starts where the 566-high grid ends.
        var grid = new DataGrid { CanTick = true, Bounds = SKRect.Create(0, 0, 800, 566) };
        grid.Columns.AddRange([
            new DataGridColumn { Id = "name", Header = "Name", ValueSelector = o => ((Row)o).Name },
            new DataGridColumn { Id = "city", Header = "City", ValueSelector = o => ((Row)o).City },
            new DataGridColumn { Id = "amount", Header = "Amount", ValueSelector = o => ((Row)o).Amount.ToString("N2"),
                Comparer = Comparer<object>.Create((a, b) => ((Row)a).Amount.CompareTo(((Row)b).Amount)) },
        ]);
        // Twelve rows: even i is Oakland and odd i is Seattle, with Amount i * 10, so i = 3 gives
        // "Customer 03", Seattle, 30.
        var rows = Enumerable.Range(1, 12).Select(i => new Row($"Customer {i:00}", i % 2 == 0 ? "Oakland" : "Seattle", i * 10m)).ToList();
        grid.Items.AddRange(rows);
        object? selected = null;
        grid.SelectionChanged += o => selected = o;
        var foot = new FootStrip { Bounds = SKRect.Create(0, 566, 800, FootStrip.Height), Grid = grid };
        var root = new Panel { Bounds = SKRect.Create(0, 0, 800, 600) };
        root.Children.Add(grid);
        root.Children.Add(foot);
        var scene = new UiScene { Root = root };
        SceneDriver.Render(scene);

        var rowTop = grid.HeaderHeight;
        // Rows start below the header, so 2.5 row heights down is the middle of the third row,
        // index 2; x = 300 stays clear of the tick area.
        SceneDriver.Click(scene, 300, rowTop + grid.RowHeight * 2.5f);
        Assert.Same(rows[2], selected);

        // Clicks at x = 20 in the first two rows tick them; the render before the asserts lets the
        // footer pick up the new count.
        SceneDriver.Click(scene, 20, rowTop + grid.RowHeight * 0.5f);
        SceneDriver.Click(scene, 20, rowTop + grid.RowHeight * 1.5f);
        SceneDriver.Render(scene);
        Assert.Equal(2, grid.TickedItems.Count);
        Assert.Equal(2, foot.SelectedCount);

        // Only Oakland rows match if "oak" is compared without case, so row 0 is then an Oakland
        // customer; the assert depends on that match.
        grid.SetFilter("city", FilterOperator.Contains, "oak");
        SceneDriver.Render(scene);
        SceneDriver.Click(scene, 300, rowTop + grid.RowHeight * 0.5f);
        Assert.Equal("Oakland", ((Row)selected!).City);
    }

    [Fact]
    public void Frame_dispatcher_runs_posted_work_in_order_on_its_owner_thread()
    {
        var dispatcher = new FrameDispatcher();
        var seen = new List<(int Item, int Thread)>();
        // The for variable i is shared across iterations, so each closure copies it into k to post
        // 0, 1 and 2 rather than the final value.
        var poster = new Thread(() => { for (var i = 0; i < 3; i++) { var k = i; dispatcher.Post(_ => seen.Add((k, Environment.CurrentManagedThreadId)), null); } });
        poster.Start();
        poster.Join();
        // Post only queues the work; none of it runs until Drain is called on the test thread.
        Assert.Empty(seen);
        dispatcher.Drain();
        Assert.Equal([0, 1, 2], seen.Select(s => s.Item));
        Assert.All(seen, s => Assert.Equal(Environment.CurrentManagedThreadId, s.Thread));

        // The continuation after SwitchTo is expected to run through the dispatcher, so the loop
        // keeps draining until the task completes; without draining it would never finish.
        var resumed = Task.Run(async () => { await FrameSwitch.SwitchTo(dispatcher); return Environment.CurrentManagedThreadId; });
        while (!resumed.IsCompleted) { dispatcher.Drain(); Thread.Sleep(1); }
        Assert.Equal(Environment.CurrentManagedThreadId, resumed.Result);
        // A null dispatcher is expected to give an awaitable that is already complete.
        Assert.True(FrameSwitch.SwitchTo(null).IsCompleted);
    }

    [Fact]
    public void Markdown_parses_the_block_kinds_the_chat_renders()
    {
        // Blank lines separate the seven blocks, while "text line" and "more" are consecutive
        // lines that join into one paragraph with a space; ":-:" marks the second table column as
        // centred.
        var doc = MarkdownParser.Parse("# H1\ntext line\nmore\n\n1. a\n2. b\n\n```py\nprint(1)\n```\n\n> q\n\n***\n\n|x|y|\n|-|:-:|\n|1|2|\n");
        Assert.Equal(["MdHeading", "MdParagraph", "MdList", "MdCodeBlock", "MdBlockquote", "MdThematicBreak", "MdTable"],
            doc.Blocks.Select(b => b.GetType().Name));
        Assert.Equal("text line more", string.Concat(((MdParagraph)doc.Blocks[1]).Inlines.Select(r => r.Text)));
        Assert.Equal(("py", "print(1)"), (((MdCodeBlock)doc.Blocks[3]).Language, ((MdCodeBlock)doc.Blocks[3]).Literal));
        Assert.Equal(MdAlign.Center, ((MdTable)doc.Blocks[6]).Alignments[1]);
        // The two-space indent nests "b" as a list inside item "a", beside the sibling "c".
        var nested = (MdList)Assert.Single(MarkdownParser.Parse("- a\n  - b\n- c").Blocks);
        Assert.Contains(nested.Items[0].Blocks, b => b is MdList);
    }

    [Fact]
    public void A_context_menu_lays_out_its_items_and_a_click_runs_one()
    {
        var root = new Panel { Bounds = SKRect.Create(0, 0, 600, 400) };
        var scene = new UiScene { Root = root };
        var copied = false;
        var copy = new MenuItem { Text = "Copy" };
        copy.Clicked += () => copied = true;
        scene.OpenContextMenu([copy, new MenuItem { Text = "Paste" }], new SKPoint(100, 100));
        SceneDriver.Render(scene, 600, 400);
        var menu = Assert.Single(scene.OpenPopups);
        Assert.Equal(["Copy", "Paste"], scene.PopupItemLabels);
        Assert.True(menu.Bounds.Width > 0 && menu.Bounds.Height > 0);
        // With two items, a point a quarter of the menu height down falls in the first item, Copy;
        // the click then runs it and closes the popup.
        SceneDriver.Click(scene, menu.Bounds.MidX, menu.Bounds.Top + menu.Bounds.Height / 4);
        Assert.True(copied);
        Assert.Empty(scene.OpenPopups);
    }

    [Fact]
    public void A_text_area_takes_focus_from_a_click_and_the_keys_typed()
    {
        var area = new TextArea { Bounds = SKRect.Create(10, 10, 300, 80) };
        var root = new Panel { Bounds = SKRect.Create(0, 0, 400, 200) };
        root.Children.Add(area);
        var scene = new UiScene { Root = root };
        SceneDriver.Render(scene, 400, 200);
        SceneDriver.Click(scene, area);
        foreach (var c in "hi") scene.TextInput(c);
        // Enter between the typed characters is expected to insert a newline, giving "hi\n!".
        scene.KeyDown(new KeyEvent(Key.Enter, KeyModifiers.None));
        scene.TextInput('!');
        Assert.Equal("hi\n!", area.Text);
    }

    [Fact]
    public void A_rich_text_block_copies_a_wrap_line_break_as_its_source_space()
    {
        // A 40-wide box forces "alpha beta" to wrap, so the selection crosses a wrap break rather
        // than a newline in the source.
        var block = new RichTextBlock { Text = "alpha beta", Selectable = true, Bounds = SKRect.Create(10, 10, 40, 80) };
        var root = new Panel { Bounds = SKRect.Create(0, 0, 200, 100) };
        root.Children.Add(block);
        var clipboard = new Clipboard();
        var scene = new UiScene { Root = root, Clipboard = clipboard };
        SceneDriver.Render(scene, 200, 100);
        scene.PointerMove(new SKPoint(block.Bounds.Left + 1, block.Bounds.Top + 1));
        scene.PointerDown(new PointerEvent(new SKPoint(block.Bounds.Left + 1, block.Bounds.Top + 1), PointerButton.Left));
        // Dragging from the top-left to the bottom-right corner selects the whole text before
        // Ctrl+C copies it.
        scene.PointerMove(new SKPoint(block.Bounds.Right - 1, block.Bounds.Bottom - 1));
        scene.PointerUp(new PointerEvent(new SKPoint(block.Bounds.Right - 1, block.Bounds.Bottom - 1), PointerButton.Left));
        scene.KeyDown(new KeyEvent(Key.C, KeyModifiers.Control));
        Assert.Equal("alpha beta", clipboard.Text);
    }

    /// <summary>
    /// In-memory clipboard that stores whatever the scene passes to SetText, so the test can read
    /// it back.
    /// </summary>
    private sealed class Clipboard : IClipboard
    {
        public string? Text;
        public string? GetText() => Text;
        public void SetText(string text) => Text = text;
    }

    [Fact]
    public void A_command_added_once_all_fit_again_gets_its_own_button()
    {
        // At 80 wide, the two labelled buttons are expected not to fit, which moves at least one
        // into OverflowedItems.
        var bar = new CommandBar { Bounds = SKRect.Create(0, 0, 80, 40) };
        bar.PrimaryItems.AddRange([new CommandBarItem { Name = "a", Text = "Alpha" }, new CommandBarItem { Name = "b", Text = "Beta" }]);
        var root = new Panel { Bounds = SKRect.Create(0, 0, 600, 100) };
        root.Children.Add(bar);
        var scene = new UiScene { Root = root };
        SceneDriver.Render(scene, 600, 100);
        Assert.NotEmpty(bar.OverflowedItems);
        string? invoked = null;
        bar.ItemInvoked += key => invoked = key;
        bar.PrimaryItems.Add(new CommandBarItem { Name = "c", Text = "Gamma" });
        // Widening to 600 and rendering again lays out all three items; Children[2] is then taken
        // to be Gamma's button.
        bar.Bounds = SKRect.Create(0, 0, 600, 40);
        SceneDriver.Render(scene, 600, 100);
        Assert.Empty(bar.OverflowedItems);
        SceneDriver.Click(scene, bar.Children[2]);
        Assert.Equal("c", invoked);
    }

    [Fact]
    public void A_lookup_drops_an_id_set_in_code_once_the_user_picks_a_row()
    {
        var box = new LookupBox();
        box.Rows.AddRange([new Dictionary<string, object> { ["_id"] = "A" }, new Dictionary<string, object> { ["_id"] = "B" }]);
        // The id set in code is followed by a user pick of row B at index 1; once that row is
        // removed, SelectedId must be null rather than fall back to "A".
        box.SelectedId = "A";
        box.SelectedIndex = 1;
        box.Rows.RemoveAt(1);
        Assert.Null(box.SelectedId);
    }

    [Fact]
    public void A_range_slider_takes_a_range_above_its_default_upper_value()
    {
        var slider = new RangeSlider { Minimum = 200, Maximum = 500 };
        slider.LowerValue = 250;
        slider.UpperValue = 400;
        slider.LowerValue = 250;
        // Assigning lower, then upper, then lower again must keep 400, so the later LowerValue set
        // leaves the upper bound alone.
        Assert.Equal((250f, 400f), (slider.LowerValue, slider.UpperValue));
    }

    [Fact]
    public void A_segmented_control_draws_after_its_selected_last_item_is_removed()
    {
        var control = new SegmentedControl { Bounds = SKRect.Create(10, 10, 300, 32) };
        control.Items.AddRange(["Day", "Week", "Month"]);
        control.SelectedIndex = 2;
        // Index 2 no longer exists among the two items that remain; the test passes as long as
        // Render completes without throwing.
        control.Items.RemoveAt(2);
        var root = new Panel { Bounds = SKRect.Create(0, 0, 400, 100) };
        root.Children.Add(control);
        SceneDriver.Render(new UiScene { Root = root }, 400, 100);
    }

    [Fact]
    public void A_theme_preset_file_with_a_mistyped_field_is_skipped()
    {
        Assert.False(ThemeJson.TryDeserializePreset("""{ "Name": 7 }""", out _));
        // A number for Name and a string for KeyBlur are type mismatches that must make parsing
        // fail, while a preset produced by SerializePreset must parse.
        Assert.False(ThemeJson.TryDeserializePreset("""{ "Name": "Mine", "Dark": { "Shadow": { "Rest": { "KeyBlur": "8" } } } }""", out _));
        Assert.True(ThemeJson.TryDeserializePreset(ThemeJson.SerializePreset("Mine", ThemeData.Dark(), ThemeData.Light()), out _));
    }
}
