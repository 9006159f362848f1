/// <summary>
/// Holds a named resource address and a publish flag. The three-argument constructor stores a
/// regular and a sandbox URL, and Path returns the regular one; the two-argument form stores one
/// URL in both slots, and Path returns it. A null allowPublish counts as true, and a null or empty
/// name or URL throws ArgumentException.
/// </summary>
internal class ResourceLocation {

    private string _name;
    private string _url;
    private string _sandboxUrl;
    private bool _allowPublish;
    private bool _useSandbox;

    internal string Name {
        get { return _name; }
    }

    internal bool IsEnabled {
        get { return _allowPublish; }
    }

    internal string Path {
        get { return _useSandbox ? _sandboxUrl : _url; }
    }

    internal ResourceLocation(string name, string url, string sandboxUrl, bool? allowPublish = true) {
        Guard.ThrowIfNullOrEmpty(name, "Name");
        Guard.ThrowIfNullOrEmpty(url, "Path");
        Guard.ThrowIfNullOrEmpty(sandboxUrl, "Path");
        _name = name;
        _url = url;
        _sandboxUrl = sandboxUrl;
        _useSandbox = false;
        _allowPublish = allowPublish.HasValue ? allowPublish.Value : true;
    }

    internal ResourceLocation(string name, string sandboxUrl, bool? allowPublish = true) {
        Guard.ThrowIfNullOrEmpty(name, "Name");
        Guard.ThrowIfNullOrEmpty(sandboxUrl, "Path");
        _name = name;
        _url = _sandboxUrl = sandboxUrl;
        _useSandbox = true;
        _allowPublish = allowPublish.HasValue ? allowPublish.Value : true;
    }
}
