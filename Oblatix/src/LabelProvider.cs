/// <summary>
/// Returns the fixed label "main" on every call and keeps no state.
/// </summary>
internal class LabelProvider
{
    public string GetLabel()
    {
        return "main";
    }
}
