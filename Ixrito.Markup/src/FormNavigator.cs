namespace Ixrito.Markup;

/// <summary>
/// An <see cref="INavigator"/> over named form factories: register the forms an
/// app reaches by name, and a navigate action swaps the active scene's root to the
/// registered form. Navigating to the form already showing does not grow the back
/// stack.
/// </summary>
public sealed class FormNavigator : INavigator
{
    private readonly Action<UiElement> _mount;
    private readonly Dictionary<string, Func<UiElement>> _forms = new(StringComparer.OrdinalIgnoreCase);
    private readonly Stack<string> _back = new();
    private string? _current;

    /// <summary>A navigator whose active scene is <paramref name="scene"/> — uses
    /// its <see cref="UiScene.Root"/> as the mount, and assigns itself as the
    /// scene's navigator.</summary>
    public FormNavigator(UiScene scene)
        : this(scene, root => scene.Root = root)
    {
    }

    /// <summary>A navigator with an explicit mount, for hosts that wrap the UI;
    /// it assigns itself as the scene's navigator.</summary>
    public FormNavigator(UiScene scene, Action<UiElement> mount)
    {
        _mount = mount;
        // Building the navigator claims the scene; a second navigator on the same scene replaces
        // this one.
        scene.Navigator = this;
    }

    public FormNavigator Register(string name, Func<UiElement> rootFactory)
    {
        // Registering a name again replaces its factory. Registered names ignore case.
        _forms[name] = rootFactory;
        return this;
    }

    public void Navigate(string target)
    {
        // An unregistered target is ignored, and both the current form and the back history stay
        // as they are.
        if (!_forms.TryGetValue(target, out var factory))
        {
            return;
        }

        if (_current is not null && !string.Equals(_current, target, StringComparison.OrdinalIgnoreCase))
        {
            _back.Push(_current);
        }

        _current = target;
        // The factory runs on every visit, so going back builds a new tree and earlier screen
        // state is not kept.
        _mount(factory());
    }

    public void GoBack()
    {
        if (_back.Count == 0)
        {
            return;
        }

        _current = _back.Pop();
        // Popped names were registered when pushed. Nothing ever unregisters a name, so this
        // lookup does not fail.
        _mount(_forms[_current]());
    }

    public string? Current => _current;

    public bool CanGoBack => _back.Count > 0;
}
