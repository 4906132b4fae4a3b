/*
 * Drives the chat application through a test host that types into fields, clicks controls,
 * switches rail pages and polls with Until while asynchronous work settles, then checks the
 * transcript, dialogs and stored data. Most tests build their own ChatHost in a using block, so
 * each starts from fresh state. One test passes the Mongo fixture's connection string so the host
 * also writes to a remote store. Sends, saves and reloads finish asynchronously, so their results
 * are read inside Until rather than straight after the keystroke or click. The last two tests
 * build a single control with explicit bounds and call it directly, with no host.
 */
using Ixrito;
using Ixrito.Chat;
using Ixrito.Chat.Storage;
using SkiaSharp;

namespace BriraBex.Tests.ChatUi;

/// <summary>
/// A named xUnit collection keeps these tests from running in parallel with other test classes in
/// the same collection.
/// </summary>
[Collection("process environment")]
public sealed class ChatUiTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    [Fact]
    public void A_message_typed_in_the_chat_pane_streams_its_answer_into_the_transcript_and_is_stored()
    {
        using var chat = new ChatHost();
        var pane = chat.Bench.ActivePane;

        chat.Type(pane.ComposerForTest, "Where is container MSCU 1234567?", enter: true);
        // Two entries means both the question and the reply are in. Waiting for IsStreaming to
        // clear as well makes sure the reply text is complete before it is compared.
        chat.Until(() => pane.Transcript.Count == 2 && !pane.IsStreaming);
        // Index 1 is the reply, which quotes the question back. Trim drops any whitespace around
        // the streamed text.
        Assert.Equal("You asked: \"Where is container MSCU 1234567?\".", pane.Transcript[1].Text.Trim());
        // Sending empties the composer, ready for the next message.
        Assert.Equal("", pane.ComposerForTest.Text);

        // The session is stored after the answer has streamed, so the test waits again until both
        // the host and the bench list exactly one session.
        chat.Until(() => chat.Sessions.Count == 1 && chat.Bench.SessionsForTest.Count == 1);
        // The session is reloaded from the store and turned back into a transcript, so the next
        // assertion checks the round trip.
        var stored = chat.Store.LoadSessionAsync(chat.Sessions[0].Id).GetAwaiter().GetResult()!.ToTranscript();
        // The sequences are compared element by element, so every role and text must match, in the
        // same order.
        Assert.Equal(pane.Transcript.Select(m => (m.Role, m.Text)), stored.Select(m => (m.Role, m.Text)));
    }

    [Fact]
    public void A_message_sent_in_the_pane_of_a_chat_with_its_remote_is_in_the_remote_store_without_a_further_sync()
    {
        // With the fixture's connection string the host also has a remote store, which is read
        // directly below.
        using var chat = new ChatHost(mongo.ConnectionString);
        var pane = chat.Bench.ActivePane;

        chat.Type(pane.ComposerForTest, "Which trips leave the Long Beach yard today?", enter: true);
        chat.Until(() => pane.Transcript.Count == 2 && !pane.IsStreaming);
        // The list pattern [var session] matches only when exactly one session exists. The
        // condition also needs that session to hold both messages, so the poll runs until the
        // remote write has landed, with no sync call from the test.
        chat.Until(() => chat.RemoteStore.ListSessionsAsync().GetAwaiter().GetResult() is [var session]
            && chat.RemoteStore.LoadSessionAsync(session.Id).GetAwaiter().GetResult()!.Messages.Count == 2);
    }

    [Fact]
    public void Clear_resets_the_transcript_without_a_model_call_and_an_unknown_command_goes_to_the_model()
    {
        using var chat = new ChatHost();
        var pane = chat.Bench.ActivePane;
        chat.Type(pane.ComposerForTest, "First question", enter: true);
        chat.Until(() => pane.Transcript.Count == 2 && !pane.IsStreaming);
        // Completions counts model calls made so far. The value kept here shows whether the
        // commands below reach the model.
        var calls = chat.Completions;

        chat.Type(pane.ComposerForTest, "/clear", enter: true);
        // /clear empties the transcript at once, with no Until. The call count staying the same
        // shows the model was never asked.
        Assert.Empty(pane.Transcript);
        Assert.Equal("", pane.ComposerForTest.Text);
        Assert.Equal(calls, chat.Completions);

        // A slash command the pane does not handle is sent like any other message: it appears
        // verbatim as the first entry and costs exactly one more model call.
        chat.Type(pane.ComposerForTest, "/containers", enter: true);
        chat.Until(() => pane.Transcript.Count == 2 && !pane.IsStreaming);
        Assert.Equal("/containers", pane.Transcript[0].Text);
        Assert.Equal(calls + 1, chat.Completions);
    }

    [Fact]
    public void An_agent_is_created_with_a_name_and_refused_without_one()
    {
        using var chat = new ChatHost();
        chat.Navigate("Agents");
        chat.Click(chat.Shell.Agents.NewAgentButtonForTest);
        // Assert.Single and Assert.IsType fail unless New agent opened exactly one dialog and that
        // dialog hosts the agent editor.
        var dialog = Assert.IsType<Dialog>(Assert.Single(chat.Scene.OpenDialogs));
        var editor = Assert.IsType<ChatAgentEditor>(dialog.Content);
        var save = dialog.Buttons.Single(b => b.Text == "Save");

        // Saving with an empty name keeps the dialog open, shows the editor's validation label and
        // stores no agent.
        chat.Click(save);
        Assert.Single(chat.Scene.OpenDialogs);
        Assert.Contains(editor.Children.OfType<Label>(), l => l.Text == "An agent needs a name.");
        Assert.Empty(chat.Agents);

        chat.Type(editor.Name, "Yard planner");
        chat.Click(save);
        // Once a name is typed, Save closes the dialog and stores exactly one agent. Both happen
        // asynchronously, hence the wait.
        chat.Until(() => chat.Scene.OpenDialogs.Count == 0 && chat.Agents.Count == 1);
        Assert.Equal("Yard planner", chat.Agents[0].Name);
        // The agents page card list is also checked through Until, so it is not required to update
        // in the same step as the store.
        chat.Until(() => chat.Shell.Agents.CardsForTest.Any(c => c.AgentNameForTest == "Yard planner"));
    }

    [Fact]
    public void A_workflow_agent_step_picks_its_agent_from_the_stored_agents()
    {
        using var chat = new ChatHost();
        // The agent is written straight to the store, not through the UI. The module is therefore
        // reloaded, and its task polled to completion, before the workflow editor looks for
        // agents.
        chat.Store.SaveAgentAsync(ChatAgentData.Create("yard", "Yard planner", DateTime.UtcNow)).GetAwaiter().GetResult();
        var reload = chat.Module.LoadAsync();   // the rail enters the module again
        chat.Until(() => reload.IsCompleted);
        chat.Navigate("Workflows");
        var workflows = chat.Shell.Workflows;
        chat.Click(workflows.Library.NewButtonForTest);

        // Adding an Agent step should turn the inspector's detail slot into a picker. Its items
        // must be exactly the stored agent names, which here is the single agent saved above.
        workflows.Canvas.AddNode(WorkflowStepKind.Agent, new SKPoint(100, 100));
        chat.Until(() => workflows.Inspector.DetailIsPickerForTest);
        Assert.Equal(["Yard planner"], workflows.Inspector.DetailPickerForTest.Items);
    }

    [Fact]
    public void A_new_workflow_is_saved_with_the_description_typed_before_its_first_save()
    {
        using var chat = new ChatHost();
        chat.Navigate("Workflows");
        var workflows = chat.Shell.Workflows;
        chat.Click(workflows.Library.NewButtonForTest);
        // The description is typed while the workflow has never been saved. The final assertion
        // checks that it survives that first save.
        chat.Type(workflows.Inspector.WorkflowDescriptionFieldForTest, "Echoes the amount");

        chat.Click(workflows.SaveButtonForTest);
        chat.Until(() => workflows.StatusText == "Saved");
        Assert.Equal("Echoes the amount", Assert.Single(chat.Store.ListWorkflowsAsync().GetAwaiter().GetResult()).Description);
    }

    [Fact]
    public void A_workflow_renamed_twice_from_its_library_row_keeps_the_name_typed_last()
    {
        using var chat = new ChatHost();
        chat.Navigate("Workflows");
        var workflows = chat.Shell.Workflows;
        chat.Click(workflows.Library.NewButtonForTest);
        // The Output node gives the new workflow something on its canvas before it is saved.
        workflows.Canvas.AddNode(WorkflowStepKind.Output, new SKPoint(100, 100));
        chat.Click(workflows.SaveButtonForTest);
        chat.Until(() => workflows.StatusText == "Saved");
        // The stored workflow's id is used to find its library row for the renames.
        var id = Assert.Single(chat.Store.ListWorkflowsAsync().GetAwaiter().GetResult()).Id;

        // Each pass waits until the store holds the new name before starting the next rename, so
        // the second name must not be overwritten by the first.
        foreach (var name in new[] { "Gate check", "Gate check two" })
        {
            // Rename is raised from the row's context menu item, not clicked on screen. The !
            // asserts that the row has a context menu.
            workflows.Library.RowForTest(id).ContextMenu!.Single(i => i.Text == "Rename").RaiseClickedForTest();
            var dialog = Assert.IsType<Dialog>(Assert.Single(chat.Scene.OpenDialogs));
            // Clicking the dialog content focuses its text field. Ctrl+A then selects the current
            // name so the typed characters replace it rather than being appended.
            chat.Click(dialog.Content!);
            chat.Scene.KeyDown(new KeyEvent(Key.A, KeyModifiers.Control));
            foreach (var c in name) chat.Scene.TextInput(c);
            chat.Click(dialog.Buttons.Single(b => b.Text == "Rename"));
            chat.Until(() => chat.Store.ListWorkflowsAsync().GetAwaiter().GetResult().Single().Name == name);
        }
    }

    [Fact]
    public void An_account_added_after_the_spark_form_has_editable_name_and_url()
    {
        using var chat = new ChatHost();
        chat.Navigate("Settings");
        var settings = chat.Shell.Settings;
        Assert.False(settings.BaseUrl.IsEnabled);   // the built-in Spark account opens read-only

        // The add-account control is hit at the midpoint of its bounds through the scene, as a
        // pointer click would be.
        SceneDriver.Click(chat.Scene, settings.AddAccountBoundsForTest.MidX, settings.AddAccountBoundsForTest.MidY);
        Assert.Equal("New account", settings.EditorTitle);
        // A newly added account opens with both its display name and its base URL editable.
        Assert.True(settings.DisplayName.IsEnabled && settings.BaseUrl.IsEnabled);
    }

    [Fact]
    public void Test_connection_with_a_malformed_base_url_shows_the_failure_on_the_form()
    {
        using var chat = new ChatHost();
        chat.Navigate("Settings");
        var settings = chat.Shell.Settings;
        SceneDriver.Click(chat.Scene, settings.AddAccountBoundsForTest.MidX, settings.AddAccountBoundsForTest.MidY);

        // The port is not a number, so the URL cannot be parsed. The expected probe text says
        // there is no URL to test rather than reporting a connection failure.
        chat.Type(settings.BaseUrl, "http://localhost:port");
        chat.Click(settings.TestConnection);
        chat.Until(() => settings.ProbeTextForTest == "· no URL to test");
    }

    [Fact]
    public void A_runner_picked_in_the_agent_editor_shows_its_own_refusal()
    {
        // The editor is built on its own with fixed bounds and no host, so the selection change
        // below is checked right away without Until.
        var editor = new ChatAgentEditor { Bounds = SKRect.Create(0, 0, 600, 700) };
        // The last field of each runner is its refusal text. The first runner's is empty and it is
        // the one selected, so no refusal shows yet.
        editor.SetRunners([new("local", "This Mac", "Sees /srv.", ""), new("yard", "Yard box", "Sees /yard.", "Yard box cannot reach /srv/app.")], "local");
        Assert.False(editor.RefusalShownForTest);

        // Selecting the second runner shows that runner's own refusal text, word for word.
        editor.Runner.SelectedIndex = 1;
        Assert.True(editor.RefusalShownForTest);
        Assert.Equal("Yard box cannot reach /srv/app.", editor.RefusalTextForTest);
    }

    [Fact]
    public void Scoping_the_home_draft_to_a_project_places_the_link_folders_button()
    {
        var home = new ChatHomePage { Bounds = SKRect.Create(0, 0, 1280, 800) };
        home.ShowScopeOptions([("yard", "Yard")], []);
        // Layout runs after the scope options are set, so the page's controls have bounds before
        // the project is scoped.
        home.Layout();

        home.ScopeToProject("yard");
        Assert.Equal("Yard", home.ProjectLabel);
        // A width above zero shows the link-folders button has been placed by the scoping.
        Assert.True(home.LinkFoldersButtonForTest.Bounds.Width > 0);
    }
}
