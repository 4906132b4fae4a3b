namespace Ixrito.Drayage.Application;

/// <summary>
/// Which uniqueness rule a save collided with — the same zone code, or the
/// same from→to pair. The front end sees the validation fault (409); this is
/// how it tells the two apart without reading the server's prose, which it
/// only ever spells in English.
/// </summary>
public enum LaneConflict { Code, Route }
