/// <summary>
/// The kind of a stored licence (ValueRange): None is the trial, Assigned a licence name and key.
/// </summary>
internal enum RangeKind {
    None = 0,
    Assigned
}
