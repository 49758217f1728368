namespace CyneTix.Core.Events;

/// <summary>
/// One data field of an event — either named (<c>param1</c>, <c>InitiatedBy</c> …) or
/// positional (empty <see cref="Name"/>).
/// </summary>
/// <remarks>
/// Positional fields carry an empty name on purpose: a field cannot be assumed to belong
/// to a named block.
/// </remarks>
public sealed record EventField(string Name, string Value)
{
    /// <summary>True when the field has no name and is addressed by position only.</summary>
    public bool IsPositional => string.IsNullOrEmpty(Name);
}
