namespace Renlavan.AddOn.AttachmentManager.Common
{
    /// <summary>
    /// Stages of the event pipeline the plugin steps are registered on.
    /// </summary>
    public enum EnumPluginStage
    {
        PreOperation = 20,
        PostOperation = 40
    }

    /// <summary>
    /// Status reasons of an email.
    /// </summary>
    public enum EnumEmailStatuscode
    {
        Sent = 3
    }
}
