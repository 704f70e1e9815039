using Selrelia.Core.Model;

namespace Selrelia.Core.Authoring;

public enum Severity { Error, Warning }
