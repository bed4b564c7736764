namespace Wonderboom_FW_update
{
    /// <summary>
    /// Parameter of AboutCommand: Open shows the About page, the others open a link.
    /// </summary>
    public enum AboutCommandType
    {
        Open,
        Support,
        Eula,
        Policy,
        FAQ
    }
}
