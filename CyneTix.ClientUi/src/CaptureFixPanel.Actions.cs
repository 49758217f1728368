internal sealed partial class CaptureFixPanel
{
    /// <summary>Joins the panel's two buttons to what the form does for each.</summary>
    public void SetActions(Action primary, Action secondary)
    {
        m_primaryAction = primary;
        m_secondaryAction = secondary;
    }

    private void OnPrimaryClick(object? sender, EventArgs e) => m_primaryAction?.Invoke();

    private void OnSecondaryClick(object? sender, EventArgs e) => m_secondaryAction?.Invoke();
}
