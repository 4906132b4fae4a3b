/*
 * Exercises the markup layer: it checks the shipped patterns against the structural rules, loads
 * JSON contracts into a MainView and a RecordForm, projects a form document onto entity fields,
 * and checks the C# source emitted for connector clients. UI tests size the root, render a
 * UiScene, and feed it clicks, typed characters and key presses before reading the view or form
 * state. Contacts supplies cell values, search matching and summaries for the main view.
 */
using Ixrito;
using Ixrito.Markup;
using SkiaSharp;

namespace BriraBex.Tests.Markup;

public sealed class MarkupTests
{
    private sealed record Contact(string Name, string Email, string City);

    /// <summary>
    /// Cell maps the three known keys to Contact fields and returns null for any other key or row
    /// type. Matches accepts every row for an empty search; otherwise it does a case-insensitive
    /// substring test on the name, so "gr" keeps "Grace Hopper" and drops "Ada Lovelace". Derived
    /// always returns null.
    /// </summary>
    private sealed class Contacts : IMainViewRecords
    {
        public string? Cell(object row, string key) => row is Contact c ? key switch
        {
            "name" => c.Name, "email" => c.Email, "city" => c.City, _ => null,
        } : null;
        public bool Matches(object row, string search) =>
            search.Length == 0 || ((Contact)row).Name.Contains(search, StringComparison.OrdinalIgnoreCase);
        public string? Derived(string token, IReadOnlyList<object> rows) => null;
        public string? Summary(object row) => ((Contact)row).Email;
    }

    private static void Render(UiScene scene, UiElement root, int width, int height, int passes = 4)
    {
        // The root's bounds are set to the full render size on every call. The default of four
        // passes applies unless a caller passes another count.
        root.Bounds = SKRect.Create(0, 0, width, height);
        SceneDriver.Render(scene, width, height, passes);
    }

    /// <summary>
    /// Sends each character as its own text input event, the way key-by-key typing arrives.
    /// </summary>
    private static void Type(UiScene scene, string text) { foreach (var c in text) scene.TextInput(c); }

    [Fact]
    public void Every_shipped_pattern_loads_without_structural_problems()
    {
        // The shipped list must include entity-main-view. Each of the five names below is then
        // checked against the component names, the markup names and the shipped pattern names
        // together.
        Assert.Contains("entity-main-view", PatternLibrary.PatternNamesShipped);
        foreach (var name in new[] { "entity-main-view", "entity-main-form", "settings", "canvas-workbench", "page" })
        {
            var problems = PatternRules.Structural(PatternLibrary.LoadPattern(name),
                ComponentLibrary.Names.Concat(ComponentLibrary.MarkupNames).ToList(), PatternLibrary.PatternNamesShipped);
            Assert.Empty(problems);
        }
    }

    [Fact]
    public void Main_view_lists_records_and_search_narrows_them()
    {
        // The contract has two columns, with name kept and given twice the width of city, and a
        // blade titled by the row's name, showing its email.
        const string json = """
        { "plural": "Contacts", "singular": "contact", "searchHint": "Search contacts",
          "columns": [ { "key": "name", "label": "Name", "width": "2*", "keep": true }, { "key": "city", "label": "City", "width": "*" } ],
          "blade": { "title": "{name}", "sections": [ { "label": "Details", "kind": "pairs", "fields": [ { "label": "Email", "key": "email" } ] } ] } }
        """;
        var view = MainView.Load(json, new Contacts());
        var scene = new UiScene { Root = view };
        view.Show([new Contact("Ada Lovelace", "ada@example.com", "London"), new Contact("Grace Hopper", "grace@example.com", "Arlington")]);
        Render(scene, view, 1200, 640);
        Assert.Empty(view.Problems);
        Assert.Equal(2, view.List.Items.Count);

        // Focusing the search box, typing "gr" and pressing Enter applies the search. A re-render
        // then leaves only Grace Hopper.
        SceneDriver.Click(scene, view.Strip.Search);
        Type(scene, "gr");
        scene.KeyDown(new KeyEvent(Key.Enter, KeyModifiers.None));
        Render(scene, view, 1200, 640);
        Assert.Equal("Grace Hopper", ((Contact)Assert.Single(view.List.Items)).Name);
    }

    [Fact]
    public void Record_form_enables_save_once_its_rule_holds_and_raises_save()
    {
        const string json = """
        { "label": "Contact", "saveRule": "A contact needs a name.",
          "tabs": [ { "label": "General", "kind": "fields",
                      "sections": [ { "label": "Identity", "fields": [ { "key": "name", "label": "Name", "control": "TextBox", "width": 280, "required": true } ] } ] } ] }
        """;
        // create: true loads the form for a new record. Its only field, name, is required, and the
        // save rule text explains that rule.
        var form = RecordForm.Load(json, create: true);
        var root = form.Frame.Root;
        var scene = new UiScene { Root = root };
        var saves = 0;
        form.Frame.SaveRequested += () => saves++;
        // The width is applied to the frame before the first render, at the same 1100 used for
        // rendering.
        form.Frame.ApplyWidth(1100);
        Render(scene, root, 1100, 640);
        // The form cannot be saved while the required name is empty.
        Assert.False(form.CanSave);

        SceneDriver.Click(scene, form.Field("name")!);
        Type(scene, "Ada");
        Render(scene, root, 1100, 640);
        Assert.Equal("Ada", form.ValueOf("name"));
        Assert.True(form.CanSave);
        // The save button is found in the frame's "footer" component, and one click must raise
        // SaveRequested exactly once.
        SceneDriver.Click(scene, form.Frame.Frame.Component("footer")!.Component!.Find<Button>("saveButton")!);
        Assert.Equal(1, saves);
    }

    [Fact]
    public void A_control_whose_bindings_are_all_empty_projects_under_its_own_name()
    {
        // The box's only binding, text, is empty, so the field is named after the control itself:
        // "itemNameBox" is projected as "itemName".
        var box = new MarkupNode { Type = "TextBox", Name = "itemNameBox" };
        box.Bindings["text"] = "";
        var form = new FormDocument { Root = new MarkupNode { Type = "StackPanel", Children = { box } } };
        Assert.Equal("itemName", Assert.Single(FormEntityProjection.Project(form, "Item").Fields).Attribute.Name);
    }

    /// <summary>
    /// Wraps one endpoint in a connector document named Shop and returns the emitted source, so
    /// tests can look for exact substrings.
    /// </summary>
    private static string EmitClient(ConnectorEndpoint endpoint) => ConnectorEmitter.Emit(
        new ConnectorDocument { Name = "Shop", BaseUrl = "https://shop.example", Endpoints = { endpoint } }, "ShopConnector", "Gen").Source;

    [Fact]
    public void A_connector_client_encodes_its_query_values()
    {
        var source = EmitClient(new ConnectorEndpoint { Path = "/search", Parameters = { new EndpointParameter { Name = "q", In = "query" } } });
        // Query values are built into "name=value" pairs, with the value passed through
        // Uri.EscapeDataString.
        Assert.Contains("query.Add(\"q=\" + global::System.Uri.EscapeDataString($\"{q}\"));", source);
    }

    [Fact]
    public void A_connector_client_escapes_parameters_named_like_keywords()
    {
        var source = EmitClient(new ConnectorEndpoint { OperationId = "list", Path = "/events/{event}", Parameters =
            { new EndpointParameter { Name = "event", In = "path" }, new EndpointParameter { Name = "default", In = "query" } } });
        // Parameters named event and default keep their names with an @ prefix. The optional query
        // parameter becomes a nullable string defaulting to default.
        Assert.Contains("List(string @event, string? @default = default, CancellationToken cancel = default)", source);
        Assert.Contains("$\"/events/{@event}\"", source);
    }

    [Fact]
    public void A_connector_client_parameter_never_takes_a_name_its_method_declares_itself()
    {
        var source = EmitClient(new ConnectorEndpoint { OperationId = "find", Path = "/find/{url}", Parameters =
            { new EndpointParameter { Name = "url", In = "path" }, new EndpointParameter { Name = "cancel", In = "query" } } });
        // A path parameter named url and a query parameter named cancel would collide with the
        // method's own url local and CancellationToken cancel, so both take a trailing underscore.
        Assert.Contains("Find(string url_, string? cancel_ = default, CancellationToken cancel = default)", source);
        Assert.Contains("var url = BaseUrl + $\"/find/{url_}\";", source);
    }

    [Fact]
    public void A_connector_client_keeps_every_line_of_a_summary_in_its_doc_comment()
    {
        var source = EmitClient(new ConnectorEndpoint { Path = "/items", Summary = "Lists the items.\nNewest first." });
        // The first summary line is prefixed with the verb and path. Each later line gets its own
        // indented /// line, joined by Environment.NewLine.
        Assert.Contains("    /// <summary>GET /items — Lists the items." + Environment.NewLine + "    /// Newest first.</summary>", source);
    }

    [Fact]
    public void A_contract_without_its_required_names_is_refused()
    {
        // ThrowsAny accepts any exception type, so only the refusal itself is asserted, not its
        // kind.
        Assert.ThrowsAny<Exception>(() => MainView.Load("""{ "columns": [] }""", new Contacts()));
        Assert.ThrowsAny<Exception>(() => RecordForm.Load("""{ "tabs": [] }""", create: true));
    }
}
