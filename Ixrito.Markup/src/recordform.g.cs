namespace Ixrito.Markup;

public sealed record RecordFormTarget
{
    private readonly string text;
    private readonly string collection;
    private readonly bool embedded;
    private readonly string @in;

public RecordFormTarget (string Text, string Collection, bool Embedded, string In)
{
    this.text = Text;
    this.collection = Collection;
    this.embedded = Embedded;
    this.@in = In;
}

    public string Text
    {
        get => text;
        init => text = value;
    }

    public string Collection
    {
        get => collection;
        init => collection = value;
    }

    public bool Embedded
    {
        get => embedded;
        init => embedded = value;
    }

    public string In
    {
        get => @in;
        init => @in = value;
    }

    public void Deconstruct(out string Text, out string Collection, out bool Embedded, out string In)
    {
        Text = this.Text;
        Collection = this.Collection;
        Embedded = this.Embedded;
        In = this.In;
    }
}

public sealed record RecordFormRowRule
{
    private readonly string when;
    private readonly string reads;
    private readonly bool readOnly;

public RecordFormRowRule (string When, string Reads, bool ReadOnly)
{
    this.when = When;
    this.reads = Reads;
    this.readOnly = ReadOnly;
}

    public string When
    {
        get => when;
        init => when = value;
    }

    public string Reads
    {
        get => reads;
        init => reads = value;
    }

    public bool ReadOnly
    {
        get => readOnly;
        init => readOnly = value;
    }

    public void Deconstruct(out string When, out string Reads, out bool ReadOnly)
    {
        When = this.When;
        Reads = this.Reads;
        ReadOnly = this.ReadOnly;
    }
}

public sealed record RecordFormSection
{
    private readonly string label;
    private readonly int span;
    private readonly string kicker;
    private readonly string visibleWhen;
    private readonly bool readOnly;
    private readonly global::System.Collections.Generic.IReadOnlyList<RecordFormField> fields;
    private readonly RecordFormPredicate visibility;

public RecordFormSection (string Label, int Span, string Kicker, string VisibleWhen, bool ReadOnly, global::System.Collections.Generic.IReadOnlyList<RecordFormField> Fields)
{
    this.label = Label;
    this.span = Span;
    this.kicker = Kicker;
    this.visibleWhen = VisibleWhen;
    this.readOnly = ReadOnly;
    this.fields = Fields;
}

    public string Label
    {
        get => label;
        init => label = value;
    }

    public int Span
    {
        get => span;
        init => span = value;
    }

    public string Kicker
    {
        get => kicker;
        init => kicker = value;
    }

    public string VisibleWhen
    {
        get => visibleWhen;
        init => visibleWhen = value;
    }

    public bool ReadOnly
    {
        get => readOnly;
        init => readOnly = value;
    }

    public global::System.Collections.Generic.IReadOnlyList<RecordFormField> Fields
    {
        get => fields;
        init => fields = value;
    }

    public RecordFormPredicate Visibility
    {
        get => visibility;
        init => visibility = value;
    }

    public global::System.Collections.Generic.IReadOnlyList<global::System.Collections.Generic.IReadOnlyList<RecordFormField>> Rows { get
    {
        var rows = new global::System.Collections.Generic.List<global::System.Collections.Generic.List<RecordFormField>>();
        foreach (var field in Fields)
        {
            if (field.Pair && rows.Count > 0)
            {
                rows[^1].Add(field);
            }
            else
            {
                rows.Add([field]);
            }
        }
        return rows;
    } }

    public void Deconstruct(out string Label, out int Span, out string Kicker, out string VisibleWhen, out bool ReadOnly, out global::System.Collections.Generic.IReadOnlyList<RecordFormField> Fields)
    {
        Label = this.Label;
        Span = this.Span;
        Kicker = this.Kicker;
        VisibleWhen = this.VisibleWhen;
        ReadOnly = this.ReadOnly;
        Fields = this.Fields;
    }
}
