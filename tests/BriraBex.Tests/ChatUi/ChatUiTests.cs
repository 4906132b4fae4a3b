using Ixrito;
using Ixrito.Chat;

namespace BriraBex.Tests.ChatUi;

[Collection("process environment")]
public sealed class ChatUiTests
{
    [Fact]
    public void An_agent_is_created_with_a_name_and_refused_without_one()
    {
        using var chat = new ChatHost();
        chat.Navigate("Agents");
        chat.Click(chat.Shell.Agents.NewAgentButtonForTest);
        var dialog = Assert.IsType<Dialog>(Assert.Single(chat.Scene.OpenDialogs));
        var editor = Assert.IsType<ChatAgentEditor>(dialog.Content);
        var save = dialog.Buttons.Single(b => b.Text == "Save");

        chat.Click(save);
        Assert.Single(chat.Scene.OpenDialogs);
        Assert.Contains(editor.Children.OfType<Label>(), l => l.Text == "An agent needs a name.");
        Assert.Empty(chat.Agents);

        chat.Type(editor.Name, "Yard planner");
        chat.Click(save);
        chat.Until(() => chat.Scene.OpenDialogs.Count == 0 && chat.Agents.Count == 1);
        Assert.Equal("Yard planner", chat.Agents[0].Name);
        chat.Until(() => chat.Shell.Agents.CardsForTest.Any(c => c.AgentNameForTest == "Yard planner"));
    }
}
